/*
 * Holds private key and certificate entries in memory, keyed by the upper-cased alias, so aliases
 * that differ only in case share one entry. Key bytes and passwords inside entries are kept only
 * as returned by IDataProtection.ProtectData and are unprotected on each read. Callers build a
 * PrivateKeyEntry and register it with SetKeyEntry or SetEntry, or add certificates with
 * SetCertificateEntry. They read entries back through GetKey, GetCertificateChain and
 * GetCertificate.
 */
using System.Collections.Generic;
using System.Linq;
using System;
using System.Security.Cryptography.X509Certificates;
using LandeRen.Foundation.Security.DataProtect;
using LandeRen.Foundation.Common;

namespace LandeRen.Foundation.Crypto.JWT
{
    public class KeyStore
    {
        /// <summary>
        /// Copies the array so the buffer handed to ProtectData is separate from the caller's,
        /// which the caller may then clear or reuse.
        /// </summary>
        private static byte[] CloneByteArray(byte[] toClone)
        {
            byte[] newArray = new byte[toClone.Length];
            toClone.CopyTo(newArray, 0);
            return newArray;
        }

        /// <summary>
        /// Secret Keys in KeyStore need to be encrypted.  Note: this prevents these keys from residing in pagefile/swap or in memory dump.  Unfortunately, this does not prevent
        /// the key from being read using debugger directly from memory.  Remove key as soon as it is done being used.
        /// </summary>
        public class PrivateKeyEntry
        {
            private readonly IDataProtection dp;

            /// <summary>
            /// This dp both protects and unprotects Key, so the same instance must be able to read
            /// back what it wrote.
            /// </summary>
            public PrivateKeyEntry(IDataProtection dp)
            {
                this.dp = dp;
            }

            public String Alias { get; set; }

            public PasswordProtection Password { get; set; } = null;

            public X509Certificate2 Certificate { get; set; }

            public X509Certificate2[] Chain { get; set; }

            byte[] encryptedKey;
            public byte[] Key
            {
                get
                {
                    // Unprotects on every read, so each call hands back plaintext produced by dp
                    // rather than a stored field.
                    return dp.UnprotectData(encryptedKey);
                }
                set
                {
                    // Assigning null overwrites the old protected bytes with a fixed filler byte
                    // before dropping the reference, instead of leaving them intact in memory.
                    if (value != null) this.encryptedKey = dp.ProtectData(CloneByteArray(value));
                    else
                    {
                        if (encryptedKey != null) ArrayUtil.FillArray(encryptedKey, 0xCC);
                        encryptedKey = null;
                    }
                }
            }
        }

        public class PasswordProtection
        {
            private readonly IDataProtection dp;

            public PasswordProtection(byte[] password, IDataProtection dp)
            {
                // dp must be set before Password, because the setter calls dp.ProtectData. With dp
                // still null, a non-null password would throw NullReferenceException.
                this.dp = dp;
                this.Password = password;
            }

            private byte[] encryptedPassword;
            public byte[] Password
            {
                get
                {
                    return dp.UnprotectData(encryptedPassword);
                }
                set
                {
                    if (value != null) this.encryptedPassword = dp.ProtectData(CloneByteArray(value));
                    else
                    {
                        if (encryptedPassword != null) ArrayUtil.FillArray(encryptedPassword, 0xCC);
                        encryptedPassword = null;
                    }
                }
            }
        }

        private readonly IDataProtection dp;

        /// <summary>
        /// Keys are always alias.ToUpper(), so Aliases returns the upper-cased form, not the casing
        /// the caller supplied.
        /// </summary>
        private Dictionary<string, PrivateKeyEntry> store = new Dictionary<string, PrivateKeyEntry>();

        public KeyStore(IDataProtection dp)
        {
            this.dp = dp;
        }

        public void Load(object p)
        {
            this.Load(p, new byte[0]);
        }

        public void Load(object p, byte[] password)
        {
        }

        public void SetKeyEntry(string alias, PrivateKeyEntry secretKey, PasswordProtection password, X509Certificate2[] chain = null)
        {
            // This mutates the caller's entry: its Password is replaced and its Chain overwritten,
            // so omitting chain clears any chain it already had. Any entry already stored under
            // the alias is replaced whole.
            secretKey.Password = password;
            secretKey.Chain = chain;
            this.store[alias.ToUpper()] = secretKey;
        }

        public void SetEntry(string alias, PrivateKeyEntry privateKeyEntry, PasswordProtection password)
        {
            // Unlike SetKeyEntry, this leaves the entry's Chain and Certificate as they are.
            privateKeyEntry.Password = password;
            this.store[alias.ToUpper()] = privateKeyEntry;
        }

        public void SetCertificateEntry(string alias, X509Certificate2 cert)
        {
            PrivateKeyEntry entry = new PrivateKeyEntry(dp);
            // Reuses an existing entry so its key, password and chain survive; otherwise a new
            // entry is made with the store's dp. Only Alias and Certificate change.
            if (this.store.ContainsKey(alias.ToUpper()))
            {
                entry = this.store[alias.ToUpper()];
            }
            entry.Alias = alias;
            entry.Certificate = cert;
            this.store[alias.ToUpper()] = entry;
        }

        public PrivateKeyEntry GetKey(string alias, PasswordProtection password)
        {
            if (!this.store.ContainsKey(alias.ToUpper()))
            {
                return null;
            }

            PrivateKeyEntry entry = this.store[alias.ToUpper()];

            if (entry == null)
            {
                return null;
            }

            // An entry with no password is returned whatever password is given, even null.
            if (entry.Password == null)
            {
                return entry;
            }

            if (password == null)
            {
                return null;
            }

            // Compares the unprotected bytes of both passwords. A mismatch returns null just as a
            // missing alias does, so callers cannot tell the two apart.
            if (!entry.Password.Password.SequenceEqual(password.Password))
            {
                return null;
            }

            return entry;
        }

        public X509Certificate2[] GetCertificateChain(String alias)
        {
            if (!this.store.ContainsKey(alias.ToUpper()))
            {
                return null;
            }

            PrivateKeyEntry entry = this.store[alias.ToUpper()];
            if (entry == null)
            {
                return null;
            }
            else if (entry.Chain != null)
            {
                // A stored chain wins over Certificate. With no chain, the single certificate is
                // wrapped in a one-element array, so an entry made only by SetCertificateEntry
                // yields [cert].
                return entry.Chain;
            }
            else if (entry.Certificate != null)
            {
                return new X509Certificate2[] { entry.Certificate };
            }
            else
            {
                return null;
            }
        }

        public X509Certificate2 GetCertificate(String alias)
        {
            if (!this.store.ContainsKey(alias.ToUpper()))
            {
                return null;
            }

            PrivateKeyEntry entry = this.store[alias.ToUpper()];
            if (entry == null)
            {
                return null;
            }
            else return entry.Certificate;
        }

        public List<String> Aliases
        {
            get
            {
                // Returns a new list each time, so changing the list does not change the store.
                return this.store.Keys.ToList();
            }
        }

        public void RemoveKey(String alias)
        {
            // Removing an unknown alias does nothing. The removed entry's protected key is not
            // overwritten here.
            this.store.Remove(alias.ToUpper());
        }
    }
}
