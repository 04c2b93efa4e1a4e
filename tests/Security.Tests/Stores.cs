/*
 * Shared test helpers. The static members give one DataProtection, plus a root CA and a key issued
 * under it that are made once, on first use. Each Stores instance owns one temp root: Folder,
 * SecretFolder and TrustStore create folders under it, and Dispose deletes it. Lib turns folder
 * paths into URIs with a trailing slash and builds a JWTLib over the shared DataProtection.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using LandeRen.Foundation.Common;
using LandeRen.Foundation.Crypto.JWT;
using LandeRen.Foundation.Security.DataProtect;
using LandeRen.Foundation.Security.JWT;
using LandeRen.Foundation.Web;
using Xunit;

namespace LandeRen.Foundation.Security.Tests
{
    /// <summary>
    /// Temporary folders for the secret, key and trust stores, master-key files and one CA with a
    /// key issued under it, shared by the tests of a class.
    /// </summary>
    public sealed class Stores : IDisposable
    {
        /// <summary>
        /// One instance shared by all tests, so data protected in one test opens in another.
        /// </summary>
        public static readonly IDataProtection Dp = new DataProtection();

        private static readonly Lazy<KeyStore.PrivateKeyEntry> root =
            new Lazy<KeyStore.PrivateKeyEntry>(() => new RSAKeyPairGenerator(Dp).GenerateRSA(2048, "root", "tests", null));
        /// <summary>
        /// Issued under Root, so reading Issued first also creates Root.
        /// </summary>
        private static readonly Lazy<KeyStore.PrivateKeyEntry> issued =
            new Lazy<KeyStore.PrivateKeyEntry>(() => new RSAKeyPairGenerator(Dp).GenerateRSA(2048, "device", "tests", Root));

        public static KeyStore.PrivateKeyEntry Root => root.Value;
        public static KeyStore.PrivateKeyEntry Issued => issued.Value;

        /// <summary>
        /// Every folder goes under this root, so Dispose removes them all at once.
        /// </summary>
        private readonly string folder = Directory.CreateTempSubdirectory("security-tests-").FullName;

        public static JWTIdentity Id(string app, string service = "svc1", string tenant = "t1")
        {
            // A null service gives an identity without a service name.
            return JWTIdentity.GetIdentity(new App(app), new TenantId(tenant), service == null ? null : new ServiceId(service));
        }

        public static string MasterKey(string alias)
        {
            // A random 32-byte key gives each call a different master key with a valid KCV.
            return DeploymentSecretFileUtility.FormatWithKCV(alias, Convert.ToHexString(RandomNumberGenerator.GetBytes(32)));
        }

        /// <summary>A new folder holding each given file, the name before '=' and the text after.</summary>
        public string Folder(params string[] files)
        {
            // A new GUID in 32-digit form keeps folders from clashing.
            string path = Path.Combine(folder, Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(path);
            foreach (string file in files)
                File.WriteAllText(Path.Combine(path, file.Split('=')[0]), file.Substring(file.IndexOf('=') + 1));
            return path;
        }

        /// <summary>A secret folder holding a new master key MPK.01.</summary>
        public string SecretFolder()
        {
            return Folder("mpk=" + MasterKey("MPK.01"));
        }

        /// <summary>A trust-store folder holding the root certificate.</summary>
        public string TrustStore()
        {
            string path = Folder();
            // The root certificate is exported DER-encoded, without its private key.
            File.WriteAllBytes(Path.Combine(path, "root.cer"), Root.Certificate.Export(X509ContentType.Cert));
            return path;
        }

        public static JWTLib Lib(JWTIdentity identity, string secrets, string keyStore = null, string trustStore = null)
        {
            return Lib(new JWTContext(identity, Uri(secrets), Uri(keyStore), Uri(trustStore), false));
        }

        public static JWTLib Lib(JWTContext ctx)
        {
            return new JWTLib(ctx, Dp);
        }

        public static Uri Uri(string path)
        {
            // The trailing '/' keeps the last folder when a URI is resolved against this one, and
            // null passes through for an absent store.
            return path == null ? null : new Uri(path + "/");
        }

        public static void Fails(JWTHRESULT code, Action action)
        {
            Assert.Same(code, Assert.Throws<JWTException>(action).ErrorCode);
        }

        public void Dispose()
        {
            Directory.Delete(folder, true);
        }

        /// <summary>
        /// Gives each test identity its own application name.
        /// </summary>
        private class App : IServiceType
        {
            public App(string name) { AppName = name; }
            public string AppName { get; }
        }
    }
}
