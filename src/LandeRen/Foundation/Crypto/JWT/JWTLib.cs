/*
 * Issues and checks compact JOSE tokens: JWE tokens encrypted directly with A256GCM under keys
 * derived by an HMAC-SHA256 counter KDF from master secrets, and RS256 JWS tokens that carry their
 * certificate chain. The constructor sets up a key store and a trust store and calls Start. Start
 * loads secret files, key-store files and trust certificates from the context's directories, picks
 * the newest MPK, MAK and MEK aliases (deriving MAK and MEK from MPK when absent) and installs
 * file watchers that repeat the load. Issuing writes a kid naming the alias; validation parses
 * that kid back with KeyAlias to rederive the key, or builds an RSA key from x5c.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

using LandeRen.Foundation.Common;
using LandeRen.Foundation.Security.JWT;
using LandeRen.Foundation.Security.DataProtect;
using System.Diagnostics;
using System.Collections.Generic;
using Jose;

namespace LandeRen.Foundation.Crypto.JWT
{
    /// <summary>
    /// Shared mutable state is ks, ts and the MPK, MAK and MEK aliases; Start and every watcher
    /// callback rewrite them and every issue or validate call reads them, so an MPK alias must have
    /// been loaded before any DAT or AUT token is issued, since those paths dereference MPK.
    /// </summary>
    public class JWTLib : IJWTGenerator, IJWTValidator, IDisposable
    {
        /// <summary>
        /// Receives Verbose events for each derivation and secret load, and Error events with the
        /// full exception text when a watcher-triggered reload fails, since those failures are not
        /// rethrown.
        /// </summary>
        public static readonly TraceSource traceSource = new TraceSource("LandeRen.Foundation.Crypto.JWT.JWTLib");

        /// <summary>
        /// Used with direct key agreement everywhere here, so every content key in this class is
        /// derived at 256 bits (32 bytes), the key length A256GCM requires.
        /// </summary>
        public static readonly JweEncryption ENCRYPTION_METHOD = JweEncryption.A256GCM;
        public static readonly String CLAIM_VERSION = "ver";
        public static readonly String CLAIM_ACTIVATION = "edc_act";
        /// <summary>
        /// Written as ver into every header this class creates; SelectJWSKey treats a header
        /// without ver as the legacy layout whose certificate chain sits in the payload.
        /// </summary>
        public static readonly Int32 HEADER_VERSION = 100;
        public static readonly string RAW = "RAW";
        public static readonly string HmacSHA256 = "HmacSHA256";
        /// <summary>
        /// Prefixes searched for in the key store by Config_MPK_MAK; derived MAK and MEK aliases
        /// are made by replacing MPK in the MPK alias, so all three then share one version suffix.
        /// </summary>
        private static readonly string MPK_NAME = "MPK";
        private static readonly string MAK_NAME = "MAK";
        private static readonly string MEK_NAME = "MEK";

        /// <summary>
        ///  Internal member variables
        /// </summary>
        private Boolean disposed = false;

        /// <summary>
        /// JWT context
        /// </summary>
        private JWTContext ctx;

        /// <summary>
        /// JWT Key and Trust Store
        /// </summary>
        private KeyStore ks;
        /// <summary>
        /// Holds certificates keyed by thumbprint, filled by LoadTrustStore; VerifyChain recognizes
        /// a chain only when the thumbprint of one of its elements is found here.
        /// </summary>
        private KeyStore ts;

        /// <summary>
        /// File Watchers
        /// </summary>
        private readonly List<FileSystemWatcher> watchers = new List<FileSystemWatcher>();

        /// <summary>
        /// Default jose-jwt settings, passed to every Decode call here and to the inner signing in
        /// ActivationToken.
        /// </summary>
        private JwtSettings joseSettings = new JwtSettings();
        /// <summary>
        /// Foundation implementation of the Data Protection API
        /// </summary>
        private IDataProtection dataProtection;

        /// <summary>
        /// Master Key Version
        /// </summary>
        public KeyAlias MPK;

        /// <summary>
        /// Master Activation Key
        /// </summary>
        public KeyAlias MAK;

        /// <summary>
        /// Master Encryption Key
        /// </summary>
        public KeyAlias MEK;

        /// <summary>
        /// Parses and builds dot-separated aliases. A bare master alias has two parts, name and
        /// version, such as MPK.02; a derived-key alias puts a context prefix and a label in front,
        /// such as AUT.tenant1.MPK.02, which is what the Get...KeyAlias methods produce and what
        /// Parse reads back from a token's kid.
        /// </summary>
        public class KeyAlias
        {
            /// <summary>
            /// Three-letter context prefixes; the same strings are also fed in as KDF context
            /// bytes, so the prefix both names the key in the kid and changes the derived key.
            /// </summary>
            public static string PREFIX_DATA = "DAT";
            public static string PREFIX_AUTH = "AUT";
            public static string PREFIX_ACTIVATION = "ACT";
            public static string PREFIX_ENCRYPTION = "EYT";

            /// <summary>
            /// Base alias name
            /// </summary>
            private String name;

            /// <summary>
            /// Key Version
            /// </summary>
            private Int32 version;

            /// <summary>
            /// Master Key alias
            /// </summary>
            private String masterKeyAlias;

            /// <summary>
            /// Label
            /// </summary>
            private String label;

            /// <summary>
            /// Context
            /// </summary>
            private String context;

            /// <summary>
            /// Takes the last two parts as name and version whatever the count, and the first two
            /// as context and label only when there are more than two parts: AUT.t1.MPK.02 gives
            /// context AUT, label t1, name MPK, version 2. A label containing a dot adds parts, so
            /// only its first segment lands in label. A non-numeric last part makes Convert.ToInt32
            /// throw.
            /// </summary>
            private KeyAlias(String[] parts)
            {
                if (parts.Length > 2)
                {
                    context = parts[0];
                    label = parts[1];
                }
                name = parts[parts.Length - 2];
                version = Convert.ToInt32(parts[parts.Length - 1]);
                // Rebuilt from name and version, so the version is normalized: parsing MPK.2 gives
                // MPK.02. Lookups by MasterKeyAlias therefore only find store entries written with
                // at least two version digits.
                masterKeyAlias = this.FormatAlias(version);
            }

            public static KeyAlias Parse(String alias)
            {
                // A null alias throws in Split before construction; SelectJWEKey relies on
                // catching that for tokens without a kid.
                return new KeyAlias(alias.Split('.'));
            }

            /// <summary>
            /// Each builds prefix.label.masterKeyAlias; GetAuthKeyAlias("t1") on MPK.02 gives
            /// AUT.t1.MPK.02, which Parse later splits back into the same context, label and master
            /// alias.
            /// </summary>
            public String GetDataKeyAlias(String label) { return PREFIX_DATA + "." + label + "." + masterKeyAlias; }
            public String GetAuthKeyAlias(String label) { return PREFIX_AUTH + "." + label + "." + masterKeyAlias; }
            public String GetEncKeyAlias(String label) { return PREFIX_ENCRYPTION + "." + label + "." + masterKeyAlias; }
            public String GetActivationKeyAlias(String label) { return PREFIX_ACTIVATION + "." + label + "." + masterKeyAlias; }

            public String MasterKeyAlias { get { return masterKeyAlias; } }
            public String Context { get { return context; } }
            public String Label { get { return label; } }
            public String Name { get { return name; } }
            /// <summary>
            /// Setting Version changes only the number; MasterKeyAlias keeps the value computed at
            /// construction.
            /// </summary>
            public int Version { get { return version; } set { version = value; } }

            /// <summary>
            /// D2 pads to at least two digits: 3 becomes 03, 12 stays 12, 123 stays 123.
            /// </summary>
            private String FormatAlias(int version) { return String.Format("{0}.{1:D2}", name, version); }
        }

        /// <summary>
        /// A compact JWE with its protected header and empty encrypted-key part removed, prefixed
        /// by two one-letter markers, giving the string form source.type.iv.ciphertext.tag.
        /// RebuildTokenFromSmallToken regenerates the header from the markers and a key label.
        /// </summary>
        public class SmallToken
        {
            public readonly SmallTokenType smallTokenType;
            public readonly SmallTokenSource smallTokenSource;
            public readonly string jweParts;

            public enum SmallTokenSource
            {
                J,
                C
            }

            public enum SmallTokenType
            {
                W,
                O
            }

            /// <summary>
            /// Parses the five-part string form; Enum.Parse throws when the first or second part is
            /// not one of the enum member names, and parts 2 to 4 are kept as the JWE tail.
            /// </summary>
            public SmallToken(string smallTokenString)
            {
                //must have entire structure
                String[] parts = smallTokenString.Split('.');
                // Counts every dot, so a tail with an extra or missing part is rejected here
                // before any enum parsing.
                if (parts.Length != 5) { throw new FoundationException("Incorrect number of parts for small token"); }

                //the master token loc and type are not useful for rebuilding the large token, just
                //used for app server validation.
                this.smallTokenSource = (SmallTokenSource)Enum.Parse(typeof(SmallTokenSource), parts[0]);
                this.smallTokenType = (SmallTokenType)Enum.Parse(typeof(SmallTokenType), parts[1]);

                //everything else should be in order..no need for the rest of the token.
                this.jweParts = String.Join(".", parts[2], parts[3], parts[4]);
            }

            /// <summary>
            /// Always tags the source as C, the only source RebuildTokenFromSmallToken accepts.
            /// </summary>
            public SmallToken(SmallTokenType type, String jweParts)
                : this(SmallTokenSource.C, type, jweParts) { }

            /// <summary>
            /// Accepts either an already trimmed three-part tail or a full five-part compact JWE,
            /// of which parts 2 to 4 (IV, ciphertext, tag) are kept; the header and encrypted-key
            /// parts are dropped because they are regenerated when the token is rebuilt.
            /// </summary>
            public SmallToken(SmallTokenSource source, SmallTokenType type, String cryptoparts)
            {
                this.smallTokenSource = source;
                this.smallTokenType = type;

                String[] cParts = cryptoparts.Split('.');

                //if there are three assume without kid header so just use.
                if (cParts.Length == 3) { this.jweParts = cryptoparts; return; }

                if (cParts.Length == 5)
                { this.jweParts = String.Join(".", cParts[2], cParts[3], cParts[4]); return; }

                //any other throw exception.
                throw new ArgumentException("cryptoParts must be either 3 or 5 part period separated string", "cryptoParts");

            }

            public override String ToString()
            {
                // Enum values format as their member names, giving for example C.W followed by the
                // three JWE parts, the same layout the string constructor parses.
                return String.Join(".", this.smallTokenSource, this.smallTokenType, this.jweParts);

            }
        }

        /// <summary>
        /// Passes null stores, so the full constructor creates and loads empty key and trust
        /// stores.
        /// </summary>
        public JWTLib(JWTContext ctx, IDataProtection dataProtection) : this(ctx, null, null, dataProtection) { }


        public JWTLib(JWTContext ctx, KeyStore ks, KeyStore ts, IDataProtection dataProtection)
        {
            // Checked before anything is created, so a null context throws JWTException directly
            // rather than the wrapped exception below.
            this.ctx = ctx ?? throw new JWTException(JWTHRESULT.CTX_NULL);
            this.dataProtection = dataProtection;
            try
            {
                if (ks == null)
                {
                    // A store created here is loaded with null and then filled from files by
                    // Start.
                    this.ks = new KeyStore(dataProtection);
                    this.ks.Load(null);
                }
                else
                    this.ks = ks;

                if (ts == null)
                {
                    this.ts = new KeyStore(dataProtection);
                    this.ts.Load(null);
                }
                else
                    this.ts = ts;

                // Start needs SecretUri set; it loads files and registers watchers, and any
                // failure inside it lands in the catch below.
                Start();
            } catch (Exception e)
            {
                // Stops any watchers Start registered before failing, so no reload callbacks
                // outlive a constructor that threw.
                this.Dispose();
                throw new Exception("Unable to instantiate.", e);
            }
        }

        /// <summary>
        /// Chooses the current MPK, MAK and MEK from the key-store aliases and derives MAK and MEK
        /// from MPK when the store has none. It runs again after every load and reload; a field is
        /// only ever replaced, never cleared, so it keeps its previous value when no matching alias
        /// is found on a later run.
        /// </summary>
        private void Config_MPK_MAK()
        {
                // An empty store leaves all three aliases unchanged, so issuing tokens before any
                // secret file is loaded fails on a null MPK.
                if (this.ks.Aliases.Count == 0)
                    return;

                // Sorted copy taken before any derived entry is added; all three searches below
                // run against this snapshot.
                var keys = new SortedSet<String>(this.ks.Aliases);

                //Master Key
                String keyAlias = null;
                try {
                    // Picks the greatest alias sorting below MPK.99: with MPK.01 and MPK.02
                    // present it returns MPK.02, and MPK.99 itself is never chosen. Last throws
                    // when nothing sorts lower, which the catch turns into null.
                    keyAlias = keys.Last((alias) => alias.CompareTo(MPK_NAME + ".99") < 0);
                } catch { keyAlias = null;  }

                //If 'Master Key' exists in store
                if (keyAlias != null && keyAlias.StartsWith(MPK_NAME))
                    MPK = JWTLib.KeyAlias.Parse(keyAlias);

                keyAlias = null;
                //Master Activation Key
                try          {
                    keyAlias = keys.Last((alias) => alias.CompareTo(MAK_NAME + ".99") < 0);
                } catch { keyAlias = null;  }

                if (keyAlias != null && keyAlias.StartsWith(MAK_NAME))
                    MAK = JWTLib.KeyAlias.Parse(keyAlias);

                //If 'Master Activation Key' exists in store
                if (this.MAK == null && this.MPK != null)
                {
                    //Derive and set the MAK
                    byte[] rawKey = this.DeriveKey(MPK.MasterKeyAlias,
                        Encoding.ASCII.GetBytes(MPK.MasterKeyAlias),
                        Encoding.ASCII.GetBytes(KeyAlias.PREFIX_ACTIVATION), 128);

                    //Set the key in the store
                    KeyStore.PrivateKeyEntry maKeyEntry = new KeyStore.PrivateKeyEntry(this.dataProtection)
                    {
                        Key = rawKey
                    };

                    MAK = JWTLib.KeyAlias.Parse(MPK.MasterKeyAlias.Replace(MPK_NAME, MAK_NAME));
                    // With MPK.02 the entry is stored as MAK.02, the alias MAK now names, so later
                    // DeriveKey calls that look up MAK.MasterKeyAlias find it.
                    this.ks.SetKeyEntry(MAK.MasterKeyAlias, maKeyEntry, null, null);

                }

                keyAlias = null;

                try {
                    // Same newest-alias search, bounded by MEK.99.
                    keyAlias = keys.Last((alias) => alias.CompareTo(MEK_NAME + ".99") < 0);
                } catch { keyAlias = null;  }

                if (keyAlias != null && keyAlias.StartsWith(MEK_NAME))
                    MEK = JWTLib.KeyAlias.Parse(keyAlias);

                //If 'Master Encryption Key' exists in store
                if (this.MEK == null && this.MPK != null)
                {

                    //Derive and set the MEK --> exactly as MAK.
                    byte[] rawKey = DeriveKey(MPK.MasterKeyAlias,
                        Encoding.ASCII.GetBytes(MPK.MasterKeyAlias),
                        Encoding.ASCII.GetBytes(KeyAlias.PREFIX_ENCRYPTION), 256);
                    traceSource.TraceEvent(TraceEventType.Verbose, 0, "MEK key not found, deriving from MPK...");

                    //Set the key in the store
                    KeyStore.PrivateKeyEntry mekKeyEntry = new KeyStore.PrivateKeyEntry(this.dataProtection)
                    {
                        Key = rawKey
                    };

                    // Derived like MAK but at 256 bits with EYT as context; with MPK.02 the
                    // 32-byte entry is stored as MEK.02.
                    MEK = JWTLib.KeyAlias.Parse(MPK.MasterKeyAlias.Replace(MPK_NAME, MEK_NAME));
                    this.ks.SetKeyEntry(MEK.MasterKeyAlias, mekKeyEntry, null, null);
                }
            }

        /// <summary>
        /// Rederives the content key of a received JWE from the kid in its header, choosing the
        /// derivation by the kid's context prefix so that it reproduces what the issuing side
        /// computed. Any failure, including a missing kid, a kid with fewer than three parts (null
        /// Context) or a key absent from the store, is swallowed and null is returned, leaving the
        /// decode call to fail.
        /// </summary>
        private byte[] SelectJWEKey(String token, Boolean useNullSaltProvider)
        {
                try
                {
                    /**
                    * From the kid of the JWT, select the correct secret key
                    */
                    JWTLib.KeyAlias headerKid = JWTLib.KeyAlias.Parse(Jose.JWT.Headers<JWTHeader>(token).kid);

                    byte[] key;
                    // ACT tokens ignore the kid's own master alias and use the current MAK. The
                    // first step yields the same 16 bytes whose hex ActivationCode passes to
                    // FormatWithKCV for that service id; their 32-character uppercase hex text
                    // then serves as HMAC key for a 256-bit derivation with eight zero context
                    // bytes and the null salt provider.
                    if (headerKid.Context.Equals(KeyAlias.PREFIX_ACTIVATION))
                    {
                        key = DeriveKey(this.MAK.MasterKeyAlias, Encoding.ASCII.GetBytes(headerKid.Label), Encoding.ASCII.GetBytes(headerKid.Context), 128);
                        key = Encoding.ASCII.GetBytes(BitConverter.ToString(key).ToUpper().Replace("-", ""));
                        key = DeriveKey(key, Encoding.ASCII.GetBytes(headerKid.Label), new byte[8], true);
                    }
                    else if (headerKid.Context.Equals(KeyAlias.PREFIX_ENCRYPTION))
                    {
                        // EYT tokens also use the current MEK rather than the kid's master alias,
                        // with eight zero bytes as context and the caller's salt choice.
                        key = this.DeriveKey(this.MEK.MasterKeyAlias, Encoding.ASCII.GetBytes(headerKid.Label), new byte[8], 256, useNullSaltProvider);
                        traceSource.TraceEvent(TraceEventType.Verbose, 0, "Deriving Type3 encryption key from MEK for request "+ headerKid.Label + "[context:" + headerKid.Context + "]...");
                    }
                    else
                        key = DeriveKey(headerKid.MasterKeyAlias, Encoding.ASCII.GetBytes(headerKid.Label), Encoding.ASCII.GetBytes(headerKid.Context), useNullSaltProvider);
                    
                    // Other prefixes, such as AUT and DAT, are derived in the else branch above
                    // from the master alias named in the kid with the kid's own context bytes, so
                    // tokens issued under an older MPK still validate while that MPK stays in the
                    // key store.
                    return key;
                }
                catch (Exception) { /* don't worry */ }

                return null;
            }

        /// <summary>
        /// Finds the RSA public key for a signed token: a header with ver takes its chain from x5c
        /// (returning null when x5c is absent), a header without ver takes it from the payload's
        /// cnf.jwk chain. A present chain goes through VerifyChain with the trust-store check; only
        /// a legacy token without a chain falls back to the trust-store entry named by kid.
        /// </summary>
        private RSA SelectJWSKey(String token)
        {
            try
            {
                X509Certificate2Collection x5cChain = null;

                /**
                 * First check our Token Header for the x5c certificate chain.  Only present if token was used from CA. 
                 */
                JWTHeader jwtHeader = Jose.JWT.Headers<JWTHeader>(token);

                /** test for the ver field to see if we're working with modern style token */
                if (jwtHeader.ver == null)
                    x5cChain = Jose.JWT.Payload<JWTLegacyClaims>(token).cnf.jwk.x509CertificateChain;
                else
                {
                    if (jwtHeader.x5c == null) return null;
                    x5cChain = new X509Certificate2Collection();
                    foreach (string encodedCert in jwtHeader.x5c)
                    {
                        // Each x5c entry is standard base64 DER, the form JwsToken writes; a
                        // malformed entry throws and is reported as CERTIFICATE_ERROR.
                        x5cChain.Add(new X509Certificate2(Convert.FromBase64String(encodedCert)));
                    }
                }

                if (x5cChain != null)  /** if the certificate chain is present then use it. */
                    return this.VerifyChain(x5cChain, true);

                /**
                 * otherwise the chain is not part of the ttoken and it should be in our TrustStore.
                 */
                return ts.GetKey(jwtHeader.kid, null).Certificate.GetRSAPublicKey();
            }
            catch(JWTException e)
            {
                // JWTExceptions pass through with their own code; anything else becomes
                // CERTIFICATE_ERROR below.
                throw e;
            }
			catch (Exception e)
			{
				throw new JWTException(JWTHRESULT.CERTIFICATE_ERROR, e);
			}
		}

        /// <summary>
        /// Maps any failure of the KCV check, whatever exception DeploymentSecretFileUtility
        /// throws, to MK_KCV_MISMATCH.
        /// </summary>
        private void VerifyOrThrow(byte[] data)
        {
            try
            {
                DeploymentSecretFileUtility.VerifyKCV(data);
            }
            catch (Exception e)
            {
                throw new JWTException(JWTHRESULT.MK_KCV_MISMATCH, e);
            }
        }

        /// <summary>
        /// Loads one secret file into the key store. The file is expected to hold data protected by
        /// IDataProtection; if unprotecting yields null the content is taken as plain, checked, and
        /// written back in protected form, so the next read takes the first path. That write lands
        /// in a watched directory and can itself trigger a reload.
        /// </summary>
        private void LoadSecret(String fPath)
        {
            byte[] rawBytes = null;

            try
            {
                byte[] protectedBytes = File.ReadAllBytes(fPath);
                rawBytes = dataProtection.UnprotectData(protectedBytes);

                if (rawBytes == null)
                {
                    // Checked before rewriting, so a plain file that fails its KCV is never
                    // replaced with a protected copy.
                    VerifyOrThrow(protectedBytes);
                    rawBytes = protectedBytes;

                    byte[] cryptoBytes = dataProtection.ProtectData(protectedBytes);
                    using (FileStream fs = new FileStream(fPath, FileMode.Create))
                    {
                        fs.Write(cryptoBytes, 0, cryptoBytes.Length);
                    }
                }

                // Checked again on the unprotected bytes, so a protected file whose content fails
                // the check is rejected too.
                VerifyOrThrow(rawBytes);

                /**
                 * remove the digits representing the format from the Secret File content.
                 **/
                int kcvSeparator = Array.LastIndexOf(rawBytes, Convert.ToByte('-'));
                // Content has the layout secret-alias-kcv: the last '-' ends the alias and the '-'
                // before it ends the secret, so <secret>-MPK.01-<kcv> yields alias MPK.01. A dash
                // inside the secret survives because both searches run from the end; a dash inside
                // the alias does not. With no dash at all the start index here is -2 and the call
                // throws.
                int aliasSeparator = Array.LastIndexOf(rawBytes, Convert.ToByte('-'), kcvSeparator - 1);
                // ToArray copies the secret out, so the wipe in finally leaves the stored key
                // intact; the secret is kept as the bytes found in the file, not decoded.
                byte[] secret = rawBytes.Take(aliasSeparator).ToArray();
                String alias = Encoding.ASCII.GetString(rawBytes, aliasSeparator + 1, kcvSeparator - aliasSeparator - 1);

                /**
                 * Create the KeyStore entry.
                 **/
                KeyStore.PrivateKeyEntry mkEntry = new KeyStore.PrivateKeyEntry(this.dataProtection)
                {
                    Key = secret
                };

                traceSource.TraceEvent(TraceEventType.Verbose, 0, "Loading secret " + alias);


                /**
                 * Set the entry in the keystore.
                 **/
                ks.SetKeyEntry(alias, mkEntry, null, null);
                return;

            }

            catch (Exception e)
            {
                // Every failure, including a KCV mismatch, is rethrown as SECRETSTORE_ERROR with
                // the file path, which ends the LoadStore loop for that directory.
                throw new JWTException(JWTHRESULT.SECRETSTORE_ERROR, e).Set("path", fPath);
            }
            finally
            {
                // Overwrites the unprotected content with 0xCC whether loading succeeded or not;
                // for a plain file this is also the array read from disk.
                if (rawBytes != null)
                    ArrayUtil.FillArray(rawBytes, 0xCC);
            }
        }

        /// <summary>
        /// Loads one key-store file of certificates into ks, using the same unprotect, or
        /// protect-and-rewrite, step as LoadSecret but without a KCV check.
        /// </summary>
        private void LoadKeyStore(String fPath)
        {
            /** Password must be converted to bytes with no terminating NULL. */
            KeyStore.PasswordProtection passwordProtection =
                         new KeyStore.PasswordProtection(
                             Encoding.ASCII.GetBytes(string.Empty),
                             this.dataProtection);

            byte[] rawBytes = null;
            try
            {
                byte[] protectedBytes = File.ReadAllBytes(fPath);
                rawBytes = this.dataProtection.UnprotectData(protectedBytes);

                if (rawBytes == null)
                {
                    rawBytes = protectedBytes;

                    byte[] cryptoBytes = this.dataProtection.ProtectData(protectedBytes);
                    using (FileStream fs = new FileStream(fPath, FileMode.Create))
                    {
                        fs.Write(cryptoBytes, 0, cryptoBytes.Length);
                    }
                }

                X509Certificate2Collection collection = new X509Certificate2Collection();
                // Import reads every certificate the decoded bytes contain, in any format
                // X509Certificate2Collection accepts.
                collection.Import(rawBytes);

           
                foreach (X509Certificate2 cert in collection)
                {
                    string keyName = cert.GetNameInfo(X509NameType.SimpleName, false);
                    // Entries are keyed by the certificate's simple name, or by the segment after
                    // its first '@' when it has one, so svc@hostA becomes hostA. JwsToken looks
                    // signing keys up by issuer FQDN, so that is the name a signing certificate
                    // needs to resolve to.
                    if(!keyName.Contains('@'))
                        this.ks.SetCertificateEntry(keyName, cert);
                    else
                        this.ks.SetCertificateEntry(keyName.Split('@')[1], cert);

                }

                return;
            }

            catch (Exception e)
            {
                // Rethrown as KEYSTORE_ERROR with the path, stopping the rest of the directory
                // load.
                throw new JWTException(JWTHRESULT.KEYSTORE_ERROR, e).Set("path", fPath);
            }
            finally
            {
                if (rawBytes != null)
                    ArrayUtil.FillArray(rawBytes, 0xCC);
            }
        }

        /// <summary>
        /// Each trust-store file holds one certificate, read without data protection and stored
        /// under its thumbprint, the key VerifyChain looks up.
        /// </summary>
        private void LoadTrustStore(String fPath)
        {
            try
            {
                X509Certificate2 cert = new X509Certificate2(File.ReadAllBytes(fPath));
                this.ts.SetCertificateEntry(cert.Thumbprint, cert);
                return;
            }

            catch (Exception e)
            {
                throw new JWTException(JWTHRESULT.TRUSTSTORE_ERROR, e).Set("path", fPath);
            }
        }

        /// <summary>
        /// Load/Refresh the JWTLoader
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public JWTLib Start()
        {

            // Synchronized on this instance, so concurrent Start calls run one at a time. Secrets
            // load first so Config_MPK_MAK can see the master aliases; each directory is watched
            // only after its first full load, and every call adds a further watcher per directory,
            // all of which Dispose stops.
            this.LoadStore(ctx.SecretUri.AbsolutePath, this.LoadSecret);
            Config_MPK_MAK();
            this.WatchPath(ctx.SecretUri.AbsolutePath, this.LoadSecret);

            // KeyStoreUri and TrustStoreUri are optional; SecretUri is not checked and must be
            // set.
            if (ctx.KeyStoreUri != null)
            {
                this.LoadStore(ctx.KeyStoreUri.AbsolutePath, this.LoadKeyStore);
                // Run again after the second directory has been added to ks.
                Config_MPK_MAK();
                this.WatchPath(ctx.KeyStoreUri.AbsolutePath, this.LoadKeyStore);
            }

            if (ctx.TrustStoreUri != null)
            {
                // Config_MPK_MAK is not rerun for this directory since trust certificates go to
                // ts, which it does not read.
                this.LoadStore(ctx.TrustStoreUri.AbsolutePath, this.LoadTrustStore);
                this.WatchPath(ctx.TrustStoreUri.AbsolutePath, this.LoadTrustStore);
            }

            return this;
        }

        /// <summary>
        ///  Load Key Store of JWTContext
        /// </summary>
        /// <param name="path">path to directory</param>
        /// <param name="loader">loader for each file</param>
        private void LoadStore(String path, Action<String> loader)
        {
            /** Load Key and Trust stores */
            foreach (String file in Directory.GetFiles(path, "*.*", SearchOption.AllDirectories))
                loader(file);
        }

        /// <summary>
        /// Watch path for changes
        /// </summary>
        /// <param name="path">path to directory</param>
        /// <param name="loader">loader for each file</param>
        private void WatchPath(String path, Action<String> loader)
        {
            /** Watch Key and Trust stores */
            FileSystemWatcher watcher = new FileSystemWatcher(path);

            // Kept in watchers so Dispose can stop it. IncludeSubdirectories is left false, so
            // only the top-level directory is watched, while LoadStore also reads subdirectories.
            this.watchers.Add(watcher);
            watcher.Filter = "*.*";
            watcher.NotifyFilter = NotifyFilters.FileName | NotifyFilters.LastWrite;
            // Any change or deletion reloads every file in the directory and reruns
            // Config_MPK_MAK; entries from deleted files stay, because the loaders only add or
            // overwrite. Errors are traced rather than thrown, since an exception escaping a
            // watcher callback would be unhandled.
            FileSystemEventHandler onChange = (s, e) =>
            {
                try
                {
                    this.LoadStore(path, loader);
                    this.Config_MPK_MAK();
                }
                catch (Exception ex) { traceSource.TraceEvent(TraceEventType.Error, 0, ex.ToString()); }
            };

            watcher.EnableRaisingEvents = true;
            // Only Changed and Deleted are handled; Created and Renamed are not subscribed.
            watcher.Changed += onChange;
            watcher.Deleted += onChange;
        }

        /// <summary>
        /// Builds an X509 chain from the supplied certificates, the first being the signing leaf,
        /// and returns the leaf's RSA public key. Revocation is not checked and an unknown root is
        /// allowed, so building only shows the certificates link up; recognition comes from the
        /// trust-store step when checkTrustStore is true.
        /// </summary>
        private RSA VerifyChain(X509Certificate2Collection x5c, Boolean checkTrustStore = false)
        {
            // Thrown before the try, so an empty chain reaches the caller as
            // CERTIFICATE_CHAIN_EMPTY instead of being wrapped.
            if (x5c == null || x5c.Count == 0)
                throw new JWTException(JWTHRESULT.CERTIFICATE_CHAIN_EMPTY);

            try
            {
                X509Chain chain = new X509Chain();

                /* Build up anticipated chain */
                foreach (X509Certificate2 cert in x5c)
                    chain.ChainPolicy.ExtraStore.Add(cert);

                /* Configuration used when verifying chains */
                chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
                chain.ChainPolicy.VerificationFlags = X509VerificationFlags.AllowUnknownCertificateAuthority;

#pragma warning disable
                X509Certificate2 subjectCert = new X509Certificate2(x5c[0]);
#pragma warning restore

                /* Verify the Certificate Chain */
                if (!chain.Build(subjectCert))
                    throw new JWTException(JWTHRESULT.CERTIFICATE_ERROR)
                        .Set("ChainStatus", chain.ChainStatus[0].StatusInformation);

                /**
                 * We should check our local store to see if we recognize the CA chain.
                 * This method is called by both JWE and JWS decryption contexts.
                 * The check should only occur in the case of JWS due to JWE deriving the 
                 * key knowing the ui context which is derived using the claims context from
                 * the authorization server.  This in turn validates AS.
                 */
                
                if (checkTrustStore)
                {
                    // Passes when any element of the built chain, whether leaf, intermediate or
                    // root, has its thumbprint in ts; otherwise the error names the last chain
                    // element.
                    Boolean recognized = false;
                    foreach (X509ChainElement element in chain.ChainElements)
                    {
                        if (this.ts.GetCertificate(element.Certificate.Thumbprint) != null)
                        {
                            recognized = true;
                            break;
                        }
                    }

                    if (!recognized)
                    {
                        X509Certificate2 top = chain.ChainElements[chain.ChainElements.Count - 1].Certificate;
                        throw new JWTException(JWTHRESULT.CERTIFICATE_NOT_FOUND)
                            .Set("thumbprint", top.Thumbprint)
                            .Set("DN", top.IssuerName);
                    }
                }
                
                /**
                 * The certificate and the CA exist so, return the RSA public key from the subject x509
                 * certificate.
                 */
                return x5c[0].GetRSAPublicKey();
            }
            catch (Exception e)
            {
                // Every exception in the try, including the two JWTExceptions thrown above, is
                // wrapped again as CERTIFICATE_ERROR, so their specific code is only found as the
                // inner exception.
                throw new JWTException(JWTHRESULT.CERTIFICATE_ERROR, e);
            }
        }

        public KeyStore KeyStore { get { return this.ks; } }
        public KeyStore TrustStore{ get{ return this.ts; } }

        /// <summary>
        /// Blob-encrypts the claims under a key labelled with the tenant id; the result is a typ
        /// blob token, which Validate returns without claim checks.
        /// </summary>
        public String EncryptClaims(JWTClaims secretClaims, TenantId tenantId) { return this.EncryptData(tenantId.Value, secretClaims); }
        /// <summary>
        /// The overloads fill what the caller omits from the context: subject and issuer default to
        /// ctx.Identity and lifetime to ctx.ValidForSeconds.
        /// </summary>
        public String JweToken(JWTIdentity audience) { return this.JweToken(new JWTClaims(), audience, ctx.Identity, ctx.Identity, ctx.ValidForSeconds); }
        public String JweToken(JWTClaims secretClaims, JWTIdentity audience) { return this.JweToken(secretClaims, audience, ctx.Identity, ctx.Identity, ctx.ValidForSeconds); }
        public String JweToken(JWTClaims secretClaims, JWTIdentity audience, Int32 validFor) { return this.JweToken(secretClaims, audience, ctx.Identity, ctx.Identity, validFor); }
        public String JweToken(JWTClaims secretClaims, JWTIdentity audience, JWTIdentity subject) { return this.JweToken(secretClaims, audience, subject, ctx.Identity, ctx.ValidForSeconds); }
        public String JweToken(JWTClaims secretClaims, JWTIdentity audience, JWTIdentity subject, Int32 validFor) { return this.JweToken(secretClaims, audience, subject, ctx.Identity, validFor); }
        public String JweToken(JWTIdentity audience, JWTIdentity subject) { return this.JweToken(new JWTClaims(), audience, subject, ctx.Identity, ctx.ValidForSeconds); }

        /// <summary>
        /// Stores the given token in edc_jwe and uses issuer as both subject and issuer, so the
        /// encryption label is the issuer's tenant id.
        /// </summary>
        public String JweToken(JWTClaims secretClaims, string encryptedJWT, JWTIdentity audience, JWTIdentity issuer) { secretClaims.edc_jwe = encryptedJWT;  return JweToken(secretClaims, audience, issuer, issuer, ctx.ValidForSeconds); }

        public String JweToken(JWTClaims secretClaims, string encryptedJWT, JWTIdentity audience, JWTIdentity issuer, Int32 validFor) { secretClaims.edc_jwe = encryptedJWT; return JweToken(secretClaims, audience, issuer, issuer, validFor); }

        private String JweToken(JWTClaims secretClaims, JWTIdentity audience, JWTIdentity subject, JWTIdentity issuer, Int32 validFor)
        {
            // CreateCommon fills the common claims from the identities and lifetime; the key label
            // is the subject's tenant id, which ends up in the kid so the receiver can rederive
            // the key.
            secretClaims = secretClaims.CreateCommon(audience, subject, issuer, validFor);
            return this.EncryptToken(subject.TenantId.Value, secretClaims);
        }

        /// <summary>
        /// Encrypts claims directly under a 256-bit key derived from the current MPK with label and
        /// DAT as context; the kid, such as DAT.&lt;label&gt;.MPK.02, lets SelectJWEKey rederive
        /// the same key with the context's salt provider. Null claims are left out of the payload.
        /// </summary>
        private String EncryptData(String label, JWTClaims secretClaims)
        {

            String alias = this.MPK.GetDataKeyAlias(label);

            byte[] keyMaterial = DeriveKey(
                this.MPK.MasterKeyAlias,
                Encoding.ASCII.GetBytes(label),
                Encoding.ASCII.GetBytes(KeyAlias.PREFIX_DATA)
            );

            /** narrowed version */
            JWTHeader header = new JWTHeader
            {
                kid = alias,
                ver = JWTLib.HEADER_VERSION,
                typ = "blob"
            };

            // typ blob makes Validate return these claims without issuer, subject, audience or
            // time checks.
            String encToken = Jose.JWT.Encode(secretClaims.ToDictionaryNoNulls(), keyMaterial,
                JweAlgorithm.DIR,
                JWTLib.ENCRYPTION_METHOD,
                JweCompression.DEF,
                header.CreateHeader());

            // Key bytes are overwritten once the token is built, as at every derivation site here.
            ArrayUtil.FillArray(keyMaterial, 0xCC);

            return encToken;
        }

        /// <summary>
        /// Like EncryptData but with AUT as context and no typ, so Validate applies the full
        /// issuer, subject, audience and time checks.
        /// </summary>
        private String EncryptToken(String label, JWTClaims secretClaims)
        {
            /**
             * Callers should not need to know the version of the master key, the context will handle
             * the latest.
             */
            String alias = this.MPK.GetAuthKeyAlias(label);

            byte[] keyMaterial = DeriveKey(
                this.MPK.MasterKeyAlias,
                Encoding.ASCII.GetBytes(label),
                Encoding.ASCII.GetBytes(KeyAlias.PREFIX_AUTH));


            /** narrowed version */
            JWTHeader header = new JWTHeader
            {
                kid = alias,
                ver = JWTLib.HEADER_VERSION
            };

            String encToken = Jose.JWT.Encode(secretClaims, keyMaterial,
                JweAlgorithm.DIR,
                JWTLib.ENCRYPTION_METHOD,
                JweCompression.DEF,
                header.CreateHeader());

            ArrayUtil.FillArray(keyMaterial, 0xCC);

            return encToken;
        }

        public String JwsToken(JWTIdentity audience) { return this.JwsToken(new JWTClaims(), audience, ctx.Identity); }
        public String JwsToken(JWTClaims claims, JWTIdentity audience) { return this.JwsToken(claims, audience, ctx.Identity); }
        /// <summary>
        /// Signs claims with RS256 using the key-store entry whose alias is the issuer's FQDN, and
        /// puts that entry's certificate chain in x5c with ver set, so SelectJWSKey on the
        /// receiving side verifies the chain and checks it against its trust store. The issuer
        /// serves as both subject and issuer of the claims.
        /// </summary>
        public String JwsToken(JWTClaims claims, JWTIdentity audience, JWTIdentity issuer)
        {
            /**
             * Callers do not need to know the Master Key version for signing.  They should
             * not supply this.. We're intending to simplify JWT key selection for work
             * groups.
             */
            String alias = issuer.FQDN;

            /**
             * Load our private key credentials
             */
            KeyStore.PrivateKeyEntry privateKeys;
            X509Certificate2[] chain;
            try
            {
                privateKeys = ks.GetKey(alias, null);

            }
            catch (Exception e)
            {
                throw new JWTException(JWTHRESULT.KEY_ERROR, e).Set("kid", alias);
            }
            // A lookup that returns null and one that throws are reported with different codes,
            // KEY_NOT_FOUND and KEY_ERROR, both carrying the kid.
            if (privateKeys == null)
            {
                throw new JWTException(JWTHRESULT.KEY_NOT_FOUND).Set("kid", alias);
            }

            try
            {
                chain = ks.GetCertificateChain(alias);
            }
            catch (Exception e)
            {
                throw new JWTException(JWTHRESULT.CERTIFICATE_ERROR, e).Set("kid", alias);
            }
            if (chain == null)
            {
                throw new JWTException(JWTHRESULT.CERTIFICATE_NOT_FOUND).Set("kid", alias);
            }

            /**
            * Create our certificate chain for inclusion in Token Header
            */
            List<string> x5cList = new List<string>();
            try
            {
                foreach (var cert in chain)
                {
                    // Each certificate is exported as DER and base64-encoded, the form
                    // SelectJWSKey decodes; the chain order is kept, so its first entry must be
                    // the signing certificate VerifyChain treats as leaf.
                    x5cList.Add(Convert.ToBase64String(cert.Export(X509ContentType.Cert)));
                }
            }
            catch (Exception e)
            {
                throw new JWTException(JWTHRESULT.CERTIFICATE_ERROR, e).Set("kid", alias);
            }

            try
            {
                JWTHeader header = new JWTHeader
                {
                    ver = JWTLib.HEADER_VERSION,
                    kid = alias,
                    x5c = x5cList
                };
                // Lifetime is always ctx.ValidForSeconds for signed tokens; none of the overloads
                // takes another value.
                claims = claims.CreateCommon(audience, issuer, issuer, ctx.ValidForSeconds);

                RSA rsaPvtKey = privateKeys.Certificate.GetRSAPrivateKey();
                return Jose.JWT.Encode(claims, rsaPvtKey, JwsAlgorithm.RS256, header.CreateHeader());
            }
			catch (Exception e)
			{
				throw new JWTException(JWTHRESULT.SIGNING_ERROR, e);
			}
		}

        /// <summary>
        /// These overloads default the opaque audience to audience and the lifetime to
        /// ctx.ValidForSeconds; the opaque audience only appears in trace output.
        /// </summary>
        public String JweToken(string requestId, JWTIdentity audience, Boolean useNullSaltProvider = false)
        {
            return JweToken(requestId, audience, audience, useNullSaltProvider);
        }

        public String JweToken(string requestId, JWTIdentity audience, Int32 validFor, Boolean useNullSaltProvider = false)
        {
            return JweToken(requestId, audience, audience, validFor, useNullSaltProvider);
        }

        public String JweToken(string requestId, JWTIdentity audience, JWTIdentity opaqueAudience, Boolean useNullSaltProvider = false)
        {
            return JweToken(requestId, audience, opaqueAudience, ctx.ValidForSeconds, useNullSaltProvider);
        }

        /// <summary>
        /// Encrypts rid and exp as a blob keyed by the request id itself, then strips it to a small
        /// token of type O. Since the kid is not kept, RebuildTokenFromSmallToken must get the same
        /// request id as key label. A lifetime of 300 at unix time 1000 gives exp 1300.
        /// </summary>
        public SmallToken BuildOpaqueToken(string requestId, int validForSeconds)
        {
            //set the token duration
            JWTClaims encCode = new JWTClaims
            {
                rid = requestId,
                exp = DateTimeOffset.Now.AddSeconds(validForSeconds).ToUnixTimeSeconds()
            };
            return new SmallToken(SmallToken.SmallTokenType.O, this.EncryptData(requestId, encCode));
        }


        public string Type3Token(string requestId, JWTIdentity audience, int validfor)
        {
            // Passes true for the null salt provider and null for the opaque audience;
            // ValidateSmallToken likewise selects the null salt provider for type W.
            return new SmallToken(SmallToken.SmallTokenType.W, this.JweToken(requestId, audience, null, validfor, true)).ToString();
        }

        public string Type3Token(string requestId, JWTIdentity audience)
        {
            return this.Type3Token(requestId, audience, ctx.ValidForSeconds);
        }

        /// <summary>
        /// Builds the encrypted request token: claims rid, exp and ot, where ot is the string form
        /// of an opaque small token for the same request and lifetime, encrypted directly under a
        /// key derived in two steps from the current MEK, with kid EYT.&lt;serviceId&gt;.MEK.xx.
        /// </summary>
        public String JweToken(string requestId, JWTIdentity audience, JWTIdentity opaqueAudience, Int32 validFor, Boolean useNullSaltProvider=false)
        {
            //set the token duration
            JWTClaims encCode = new JWTClaims
            {
                rid = requestId,
                ot = this.BuildOpaqueToken(requestId, validFor).ToString(),
                exp = DateTimeOffset.Now.AddSeconds(validFor).ToUnixTimeSeconds()
            };


            // MEK is dereferenced here, before the try, so a missing MEK surfaces as
            // NullReferenceException rather than ENCRYPTION_ERROR.
            String alias = MEK.GetEncKeyAlias(audience.ServiceId.Value);

            /** narrowed version */
            JWTHeader header = new JWTHeader
            {
                kid = alias,
                ver = JWTLib.HEADER_VERSION
            };

            try
            {
                byte[] labelBytes = Encoding.ASCII.GetBytes(audience.ServiceId.Value);
                byte[] contextBytes = Encoding.ASCII.GetBytes(KeyAlias.PREFIX_ENCRYPTION);
                // First step: a 256-bit key from MEK with the service id as label and EYT as
                // context, the same bytes whose hex EncryptionCode formats for that service id.
                byte[] keyMaterial = DeriveKey(MEK.MasterKeyAlias, labelBytes, contextBytes);
                traceSource.TraceEvent(TraceEventType.Verbose, 0, string.Format("Deriving ecryption code for request {0}[context:{1}, audience:{2}, opaque audience:{3}, duration:{4}]...", requestId, KeyAlias.PREFIX_ENCRYPTION, audience, opaqueAudience, validFor));

                //this is protected in DP so the endian has changed, so we need to follow that path.
                string derEnc = BitConverter.ToString(keyMaterial).Replace("-", "");
                // Second step: the 64-character uppercase hex of the first key is the HMAC key,
                // with the service id again as label, eight zero bytes as context and the chosen
                // salt provider.
                byte[] newKeyMaterial = this.DeriveKey(Encoding.ASCII.GetBytes(derEnc), labelBytes, new byte[8], useNullSaltProvider);
                traceSource.TraceEvent(TraceEventType.Verbose, 0, string.Format("Deriving Type3 encryption key from MEK for request {0}[context:{1}, audience:{2}, opaque audience:{3}, duration:{4}]...", requestId, KeyAlias.PREFIX_ENCRYPTION, audience, opaqueAudience, validFor));

                String encToken = Jose.JWT.Encode(encCode, newKeyMaterial,
                    JweAlgorithm.DIR,
                    JWTLib.ENCRYPTION_METHOD,
                    JweCompression.DEF,
                    header.CreateHeader());

                // Both the intermediate and the final key are overwritten before returning.
                ArrayUtil.FillArray(keyMaterial, 0xCC);
                ArrayUtil.FillArray(newKeyMaterial, 0xCC);

                return encToken;
            }

            catch (Exception e)
			{
				throw new JWTException(JWTHRESULT.ENCRYPTION_ERROR, e);
			}
		}

        /// <summary>
        /// Restores a full compact JWE from a small token: a protected header is regenerated from
        /// the token type and keyLabel, then joined with an empty encrypted-key part and the kept
        /// IV, ciphertext and tag. JWE uses the encoded protected header as AES-GCM additional
        /// data, so it must equal the original byte for byte; a token issued under an earlier MPK
        /// or MEK fails after rotation, because the current alias is put in kid.
        /// </summary>
        public string RebuildTokenFromSmallToken(string keyLabel, SmallToken smallToken)
        {
            if (smallToken.smallTokenSource == SmallToken.SmallTokenSource.J)
                throw new FoundationException(".net lib cannot rebuild token from java lib at this time. Very sorry.");

            JWTHeader header = new JWTHeader
            {
                ver = JWTLib.HEADER_VERSION
            }; 

            // Type O matches BuildOpaqueToken (DAT kid, typ blob); type W matches the EYT token
            // made by JweToken.
            if (smallToken.smallTokenType == SmallToken.SmallTokenType.O)
            {
                /** for opaque token we derive from mpk*/
                header.kid = this.MPK.GetDataKeyAlias(keyLabel);
                header.typ = "blob";

            }
            else if (smallToken.smallTokenType == SmallToken.SmallTokenType.W)
            {
                header.kid = MEK.GetEncKeyAlias(keyLabel);
            }

            IDictionary<String, Object> headerDic = new Dictionary<String, Object>(){
                { "alg", Headers.Jwa(JweAlgorithm.DIR) },//we need direct because integrity check is unncessary
                { "enc", Headers.Jwe(ENCRYPTION_METHOD) }, //always encrypt the serialized form.
            }; 

            Dictionaries.Append(headerDic, header.CreateHeader());
            // zip is set after the extra headers; a different order or value changes the header
            // bytes and the decryption check fails.
            headerDic["zip"] = Headers.Zip(JweCompression.DEF);//we want this token to be as small as possible, compress.
            return(Compact.Serialize(Encoding.UTF8.GetBytes(Jose.JWT.DefaultSettings.JsonMapper.Serialize(headerDic))) + ".." + smallToken.jweParts);
        }

        public String ActivationToken(ServiceId serviceId, KeyStore.PrivateKeyEntry privateKeyEntry) { return this.ActivationToken(serviceId, privateKeyEntry, ctx.Identity); }
        /// <summary>
        /// Produces a nested token: an RS256 JWS with edc_act set, signed with the given entry's
        /// certificate and carrying its chain in x5c, becomes the payload of a JWE with typ jwt and
        /// kid ACT.&lt;serviceId&gt;.MAK.xx. Validate treats typ jwt as nested and validates the
        /// decrypted inner token recursively.
        /// </summary>
        public String ActivationToken(ServiceId serviceId, KeyStore.PrivateKeyEntry privateKeyEntry, JWTIdentity audience)
        {
            try
            {
                List<String> x5c = new List<String>();
                /**
                * In order to validate the authenticity of our ota service, we must send along our
                * certificate generated in advanced for our person.
                */
                foreach (X509Certificate2 cert in privateKeyEntry.Chain)
                {
                    // RawData is the DER encoding, giving the same base64 form JwsToken writes.
                    x5c.Add(Convert.ToBase64String(cert.RawData));
                }

                JWTHeader header = new JWTHeader
                {
                    kid = ctx.Identity.FQDN.ToLower(),
                    x5c = x5c,
                    ver = JWTLib.HEADER_VERSION
                };

				JWTClaims claims = new JWTClaims
				{
					edc_act = true
				};

				claims.CreateCommon(audience, ctx.Identity, ctx.Identity, ctx.ValidForSeconds);

				/**
                 * The first signed token...
                 */
                String cryptoToken = Jose.JWT.Encode(claims,
                    privateKeyEntry.Certificate.GetRSAPrivateKey(), JwsAlgorithm.RS256,
                    header.CreateHeader(), joseSettings);

                /**
                 * we want to fetch the proper humped key alias.
                 **/
                String alias = this.MAK.GetActivationKeyAlias(serviceId.Value);

                /** narrowed version */
                JWTHeader encHeader = new JWTHeader
                {
                    kid = alias,
                    ver = JWTLib.HEADER_VERSION,
                    tid = ctx.Identity.TenantId.Value,
                    typ = "jwt"
                };

                // The content key comes directly from the current MAK with the service id as
                // label, eight zero context bytes and the null salt provider, at the default 256
                // bits.
                byte[] keyMaterial = this.DeriveKey(
                    this.MAK.MasterKeyAlias,
                    Encoding.ASCII.GetBytes(serviceId.Value),
                    new byte[8], true);

                String encToken = Jose.JWT.Encode(cryptoToken, keyMaterial,
                    JweAlgorithm.DIR,
                    JWTLib.ENCRYPTION_METHOD,
                    JweCompression.DEF,
                    encHeader.CreateHeader());

                ArrayUtil.FillArray(keyMaterial, 0xCC);

                return encToken;
            }
            catch (Exception e)
			{
				throw new JWTException(JWTHRESULT.ENCRYPTION_ERROR, e);
			}
		}

		/// <summary>
		/// Rebuilds the full token with keyLabel, rederives the key through SelectJWEKey (null salt
		/// provider for type W, the context's provider for type O), decrypts, and checks expiry
		/// only; issuer, subject and audience are not checked.
		/// </summary>
		public T ValidateSmallToken<T>(String keyLabel, SmallToken smallToken) where T : JWTClaims
        {
            //get the combined string
            string fullTkn = this.RebuildTokenFromSmallToken(keyLabel,smallToken);

            //get the header for single-lib implementation for java, we wont need to special-case the type and can use the single validate method.
            JWTHeader jwtHeader = Jose.JWT.Headers<JWTHeader>(fullTkn);

            //get the validation keys
            byte[] rawKey = this.SelectJWEKey(fullTkn, smallToken.smallTokenType == SmallToken.SmallTokenType.W);

            //now complete payload
            T rtnClaims = Jose.JWT.Decode<T>(fullTkn, rawKey, joseSettings);

            if (rtnClaims.exp == null)
                throw new JWTException(JWTHRESULT.EXPIRED_JWT_EXCEPTION);

            // Expiry allows ctx.MaxClockScew seconds of slack: with exp 1000 and a skew of 30 the
            // token passes at 1030 and fails at 1031.
            Int64 now = DateTimeOffset.Now.ToUnixTimeSeconds();
            Int64 exp = (Int64)rtnClaims.exp;
            if (now > exp + ctx.MaxClockScew)
                throw new JWTException(JWTHRESULT.EXPIRED_JWT_EXCEPTION);

            return rtnClaims;
        }

        /// <summary>
        /// Decrypts or verifies a compact token, then checks its claims. The alg header picks the
        /// path: none is rejected, any JweAlgorithm name leads to key rederivation, any
        /// JwsAlgorithm name to RSA verification, and an alg matching neither leaves claims null,
        /// reported as JWT_MISSING_CLAIMS.
        /// </summary>
        public T Validate<T>(String jwt, Boolean trustStoreCheck = false, Boolean useNullSaltProvider = false) where T : JWTClaims
        {
            /** reference the header for the relative key material */
            JWTHeader jwtHeader = Jose.JWT.Headers<JWTHeader>(jwt);

            /** If the Type is "none" then the token is rejected. */
            T claims = null;

            // alg is compared after ToLower or ToUpper, so case does not matter; Enum.IsDefined
            // only matches enum member names such as DIR or RS256.
            if (jwtHeader.alg.ToLower().Equals("none"))
            {
                throw new JWTException(JWTHRESULT.NOT_SUPPORTED);
            }
            else if (Enum.IsDefined(typeof(JweAlgorithm), jwtHeader.alg.ToUpper()))
            {
                byte[] rawKey = this.SelectJWEKey(jwt, useNullSaltProvider);

                /**
                 * If the type is jwt then validate the serialized jwt by recursion.
                 */
                if (jwtHeader.typ?.ToLower().Equals("jwt") != true)
                {
                    claims = Jose.JWT.Decode<T>(jwt, rawKey, joseSettings);
                }
                else
                {
                    // typ jwt means the payload is itself a token: it is decrypted as plain text
                    // and validated recursively with default flags, and only the inner token's
                    // claims are checked and returned.
                    String serialized = Jose.JWT.Decode(jwt, rawKey, joseSettings);
                    T claimsSerialized = this.Validate<T>(serialized);
                    ArrayUtil.FillArray(rawKey, 0xCC);
                    return claimsSerialized;
                }
                ArrayUtil.FillArray(rawKey, 0xCC);

            }
            else if (Enum.IsDefined(typeof(JwsAlgorithm), jwtHeader.alg.ToUpper()))
            {
                RSA rsaPubKey = this.SelectJWSKey(jwt);
                claims = Jose.JWT.Decode<T>(jwt, rsaPubKey, joseSettings);
            }

            if (claims == null)
                throw new JWTException(JWTHRESULT.JWT_MISSING_CLAIMS);

            /**
             * If the type is explicitly "blob" then we return the claims; the issuer will be missing
             * from this type of JWS.  It's raw content however such as power codes or data encryption
             * blobs.
             **/
            if (jwtHeader.typ != null && jwtHeader.typ == "blob")
            {
                // Blob tokens skip every later check, including exp and nbf.
                return claims;
            }

            /**
             * Check on some claims, depending on the message.
             **/
            if (claims.iss == null || claims.sub == null)
                throw new JWTException(JWTHRESULT.JWT_MISSING_CLAIMS)
                    .Set("iss", claims.iss)
                    .Set("sub", claims.sub);

            /**
             * Testing for audience: one or many of claimed audiences must match
             * one or many of our authorized audiences.
             */
            Boolean matched = true;
            // Without an aud claim the audience check passes. Otherwise some claimed audience must
            // exactly equal the FQDN of some authorized audience, so an empty authorized list
            // rejects every token that has an aud.
            if (claims.aud != null)
            {
                matched = false;
                foreach (String claimedAud in claims.AudienceList)
                    ctx.AuthorizedAudience.ToList().ForEach(
                        (validAud) => { matched = matched || claimedAud == validAud.FQDN; });
            }
            if (!matched)
                throw new JWTException(JWTHRESULT.JWT_INVALID_CLAIM)
                    .Set("aud", claims.aud);

            /**
             * Check the subject if no subjects are included in the JWTContext, go ahead
             * and expect the subject will be from the remote client
             */
            if (ctx.AuthorizedSubject != null && ctx.AuthorizedSubject.Count > 0)
            {
                // Subject and issuer compare only the text after the last '@': user@hostA matches
                // FQDN hostA, and a value without '@' is compared whole. Each check is skipped
                // when its authorized list is null or empty.
                matched = false;
                ctx.AuthorizedSubject.ToList().ForEach(
                    (validSub) => { matched = matched || (claims.sub != null && claims.sub.Substring(claims.sub.LastIndexOf('@') + 1) == validSub.FQDN); }
                );
                if (!matched)
                    throw new JWTException(JWTHRESULT.JWT_INVALID_CLAIM)
                        .Set("sub", claims.sub);
            }


            /**
             * Check the issuer exists in the token must be in from the approved list, If the token is able to be 
             * decrypted...
             */
            if (ctx.AuthorizedIssuer != null && ctx.AuthorizedIssuer.Count > 0)
            {
                matched = false;
                ctx.AuthorizedIssuer.ToList().ForEach(
                    (validIss) => { matched = matched || (claims.iss != null && claims.iss.Substring(claims.iss.LastIndexOf('@') + 1) == validIss.FQDN); }
                );
                if (!matched)
                    throw new JWTException(JWTHRESULT.JWT_INVALID_CLAIM)
                        .Set("iss", claims.iss);
            }

            /**
             * Check for expired and boundaries.
             **/
            if (claims.exp == null)
                throw new JWTException(JWTHRESULT.EXPIRED_JWT_EXCEPTION);

            // exp and nbf are both required; a missing one is also reported as
            // EXPIRED_JWT_EXCEPTION.
            Int64 now = DateTimeOffset.Now.ToUnixTimeSeconds();
            Int64 exp = (Int64)claims.exp;
            if (now > exp + ctx.MaxClockScew)
                throw new JWTException(JWTHRESULT.EXPIRED_JWT_EXCEPTION);

            if (claims.nbf == null)
                throw new JWTException(JWTHRESULT.EXPIRED_JWT_EXCEPTION);

            Int64 nbf = (Int64)claims.nbf;
            // Not-before allows the same slack: with nbf 1000 and skew 30 the token fails at 970
            // and passes at 971.
            if (now <= nbf - ctx.MaxClockScew)
                throw new JWTException(JWTHRESULT.EXPIRED_JWT_EXCEPTION);
            return claims;
        }

        /// <summary>
        /// Formats a per-service secret: the key derived from keyAlias with the service id as label
        /// and the three-letter context, as uppercase hex, is passed with keyAlias to
        /// FormatWithKCV. HMAC-SHA256 yields 32 bytes, so keySize 128 gives 32 hex characters, 256
        /// gives 64, and larger multiples of 128 still give 64.
        /// </summary>
        protected String SecretCode(ServiceId serviceId, String keyAlias, String context, Int32 keySize)
        {
            if (context.Length != 3)
                throw new ArgumentException("context must be 3 characters");

            if (keySize % 128 != 0)
                throw new ArgumentException("key size must be 128");

            byte[] keyMaterial = this.DeriveKey(
                keyAlias,
                Encoding.ASCII.GetBytes(serviceId.Value),
                Encoding.ASCII.GetBytes(context),
                keySize);

            traceSource.TraceEvent(TraceEventType.Verbose,0 , "Generating secret code `"+keyAlias+"`["+ context
                + "] for service `"+ serviceId.Value +"`...");

            string hexKey = BitConverter.ToString(keyMaterial).ToUpper().Replace("-", "");
            return DeploymentSecretFileUtility.FormatWithKCV(keyAlias, hexKey);
        }

        /// <summary>
        /// EncryptionCode's key equals the first step of the EYT derivation in JweToken, and
        /// ActivationCode's key equals the first step of the ACT branch in SelectJWEKey.
        /// </summary>
        public String EncryptionCode(ServiceId serviceId) { return this.SecretCode(serviceId, MEK.MasterKeyAlias, KeyAlias.PREFIX_ENCRYPTION, 256); }
        public String ActivationCode(ServiceId serviceId) { return this.SecretCode(serviceId, MAK.MasterKeyAlias, KeyAlias.PREFIX_ACTIVATION, 128); }
        /// <summary>
        /// Changes once per window: the context is the unix time divided by validForSeconds, as
        /// eight bytes reversed from BitConverter order (big-endian on little-endian hosts). At
        /// time 1000 with windows of 300 the step is 3 until time 1200. A validForSeconds of 0
        /// throws DivideByZeroException.
        /// </summary>
        public String ActivationCodeTOTP(ServiceId serviceId, Int64 validForSeconds)
        {
            byte[] duration = BitConverter.GetBytes(DateTimeOffset.Now.ToUnixTimeSeconds() / validForSeconds).Reverse().ToArray();
            byte[] keyMaterial = this.DeriveKey(this.MAK.MasterKeyAlias, Encoding.ASCII.GetBytes(serviceId.Value), duration);
            String hexEncodedKey = BitConverter.ToString(keyMaterial).ToUpper().Replace("-", "");

            ArrayUtil.FillArray(keyMaterial, 0xCC);
            return DeploymentSecretFileUtility.FormatWithKCV(MAK.MasterKeyAlias, hexEncodedKey);
        }



        /**
        * Non-Parallel implementation of kdf_counter_mode_hmac per SP800-108
        * Algorithm 2 of the NIST KDF Specification.
        * i = 1 per the NIST KDF Specification
        * r = 0x10 per the NIST KDF Specification
        *
        * @param key      secret number such as HMAC key, Block Cipher key
        * @param label    string identifying the purpose of the derived key
        * @param context  data used to derive the key
        * @param length   length of output in BITS.
        * @return byte[]
        * @throws Exception
        */
        private byte[] DeriveKey(String kid, Byte[] label, Byte[] context, Boolean useNullSaltProvider = false) { return DeriveKey(kid, label, context, 256, useNullSaltProvider); }
        /// <summary>
        /// Looks the master key up by alias; a missing entry throws KEY_NOT_FOUND with the kid,
        /// outside the DERIVATION_ERROR wrapping of the byte-level overload.
        /// </summary>
        private byte[] DeriveKey(String kid, Byte[] label, Byte[] context, Int32 keySize, Boolean useNullSaltProvider = false)
        {
            KeyStore.PrivateKeyEntry privateKey = this.ks.GetKey(kid, null);
            if (privateKey == null)
            {
                throw new JWTException(JWTHRESULT.KEY_NOT_FOUND)
                    .Set("kid", kid);
            }
            return DeriveKey(privateKey.Key, label, context, keySize, useNullSaltProvider);

        }

        private byte[] DeriveKey(byte[] key, byte[] label, byte[] context, Boolean useNullSaltProvider= false) { return DeriveKey(key, label, context, 256, useNullSaltProvider); }

		/// <summary>
		/// Computes one HMAC-SHA256 block over 00 01, label, 00, context, eight salt bytes and the
		/// key size in bits as two big-endian bytes, then truncates it to keySize/8 bytes. For 256
		/// the size bytes are 01 00 and all 32 bytes are returned; for 128 they are 00 80 and 16
		/// are returned.
		/// </summary>
		private byte[] DeriveKey(byte[] key, byte[] label, byte[] context, Int32 keySize, Boolean useNullSaltProvider = false)
        {
            try
            {
                // The salt provider gets the context and a length of 8; issuer and validator must
                // make the same provider choice or the keys differ. Fewer than eight salt bytes
                // make the salt Write below throw.
                byte[] salt = (useNullSaltProvider ? new NullSaltProvider() : this.ctx.SaltProvider).GetSalt(context, 8);

                using (var crypt = new HMACSHA256())
                {
                    // The key bytes are copied into a fresh array before being set on the HMAC.
                    byte[] hmacKey = new byte[key.Length];
                    key.CopyTo(hmacKey, 0);
                    crypt.Key = hmacKey;
                    using (MemoryStream keyBuilder = new MemoryStream())
                    {
                        keyBuilder.WriteByte(0);       //first two bytes are counter, which the
                        keyBuilder.WriteByte(1);       //hmac algorithm handles under the hood

                        /*
                            Label, and context string
                        */
                        keyBuilder.Write(label, 0, label.Length);
                        keyBuilder.WriteByte(0);
                        keyBuilder.Write(context, 0, context.Length);

                        /* append the salt */
                        keyBuilder.Write(salt, 0, 8);
                        // A keySize of 65536 or more overflows Convert.ToByte and is reported as
                        // DERIVATION_ERROR.
                        keyBuilder.WriteByte(Convert.ToByte(keySize >> 8));
                        keyBuilder.WriteByte(Convert.ToByte(keySize & 0xFF));

                        //return the length requestes of the generated hmac
                        return crypt.ComputeHash(keyBuilder.ToArray()).Take(keySize/8).ToArray();

                    }
                }

            }
            catch (Exception e)
            {
                throw new JWTException(JWTHRESULT.DERIVATION_ERROR, e);
            }
        }


            /// <summary>
            /// Stops and releases all file watchers and suppresses finalization.
            /// </summary>
            public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Watchers are managed objects, so they are only touched when disposing is true; the
        /// finalizer path just sets the flag, and a second call does nothing.
        /// </summary>
        protected virtual void Dispose(Boolean disposing)
        {
            // Check to see if Dispose has already been called.
            if (!this.disposed)
            {
                if (disposing)
                {
                    foreach (FileSystemWatcher watcher in this.watchers)
                    {
                        watcher.EnableRaisingEvents = false;
                        watcher.Dispose();
                    }
                    this.watchers.Clear();
                }
            }
            this.disposed = true;
        }

        ~JWTLib()
        {
            Dispose(false);
        }
    }
}
