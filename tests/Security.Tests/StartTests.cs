/*
 * Tests how a JWTLib starts. It loads the master key from the secret folder and gets the MAK and
 * MEK aliases with the same number, and afterwards the plain key no longer shows in the key file.
 * It imports a PKCS#12 key store and a trust store, refuses a bad KCV or a null context, and picks
 * up a key file written after start.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using LandeRen.Foundation.Crypto.JWT;
using LandeRen.Foundation.Security.JWT;
using Xunit;

namespace LandeRen.Foundation.Security.Tests
{
    public class StartTests : IClassFixture<Stores>
    {
        private readonly Stores stores;

        public StartTests(Stores stores) { this.stores = stores; }

        [Fact]
        public void Start_LoadsSecretKeyAndTrustStores()
        {
            string plain = Stores.MasterKey("MPK.01");
            string secrets = stores.Folder("mpk=" + plain);
            string keyStore = stores.Folder();
            var device = new RSAKeyPairGenerator(Stores.Dp).GenerateRSA(2048, "svc1@issuer.t1", "tests", Stores.Root);
            File.WriteAllBytes(Path.Combine(keyStore, "keys.p12"),
                new X509Certificate2Collection(new[] { device.Certificate, Stores.Root.Certificate }).Export(X509ContentType.Pkcs12));

            using (var lib = Stores.Lib(Stores.Id("issuer"), secrets, keyStore, stores.TrustStore()))
            {
                Assert.Equal("MPK.01", lib.MPK.MasterKeyAlias);
                Assert.Equal("MAK.01", lib.MAK.MasterKeyAlias);
                Assert.Equal("MEK.01", lib.MEK.MasterKeyAlias);
                // After start, the mpk file no longer holds the plain key text.
                Assert.DoesNotContain(plain, File.ReadAllText(Path.Combine(secrets, "mpk")));
                // The imported device certificate is found under issuer.t1, and the root under
                // "root".
                Assert.Equal(device.Certificate.Thumbprint, lib.KeyStore.GetCertificate("issuer.t1").Thumbprint);
                Assert.Equal(Stores.Root.Certificate.Thumbprint, lib.KeyStore.GetCertificate("root").Thumbprint);
                Assert.NotNull(lib.TrustStore.GetCertificate(Stores.Root.Certificate.Thumbprint));
            }
            // MPK.10 gives MEK.10, so the alias keeps both digits of the number.
            using (var tenth = Stores.Lib(Stores.Id("issuer"), stores.Folder("mpk=" + Stores.MasterKey("MPK.10"))))
                Assert.Equal("MEK.10", tenth.MEK.MasterKeyAlias);
        }

        [Fact]
        public void Start_RefusesAWrongKcvAndANullContext()
        {
            // Dropping the first hex digit and adding '0' after the KCV makes the check value
            // mismatch.
            string secrets = stores.Folder("mpk=" + Stores.MasterKey("MPK.01").Remove(0, 1) + "0");
            // Start wraps the failure in a plain Exception around a SECRETSTORE_ERROR, whose inner
            // error is MK_KCV_MISMATCH.
            var error = Assert.Throws<Exception>(() => Stores.Lib(Stores.Id("issuer"), secrets));
            var store = Assert.IsType<JWTException>(error.InnerException);
            Assert.Same(JWTHRESULT.SECRETSTORE_ERROR, store.ErrorCode);
            Assert.Same(JWTHRESULT.MK_KCV_MISMATCH, ((JWTException)store.InnerException).ErrorCode);

            Stores.Fails(JWTHRESULT.CTX_NULL, () => new JWTLib(null, Stores.Dp));
        }

        [Fact]
        public void Reload_TakesInASecretWrittenAfterStart()
        {
            // Named mpk1 so that a second file, mpk2, can be added beside it.
            string secrets = stores.Folder("mpk1=" + Stores.MasterKey("MPK.01"));
            using (var lib = Stores.Lib(Stores.Id("issuer"), secrets))
            {
                // The watcher first sees the file half-written; the reload after the second write takes it in.
                string key = Stores.MasterKey("MPK.02");
                File.WriteAllText(Path.Combine(secrets, "mpk2"), key.Substring(0, 10));
                Thread.Sleep(500);
                File.WriteAllText(Path.Combine(secrets, "mpk2"), key);
                var clock = Stopwatch.StartNew();
                // Polls every 50 ms for up to 20 seconds, since the reload follows the file change
                // asynchronously.
                while (lib.MPK.MasterKeyAlias != "MPK.02" && clock.Elapsed < TimeSpan.FromSeconds(20))
                    Thread.Sleep(50);
                Assert.Equal("MPK.02", lib.MPK.MasterKeyAlias);
            }
        }
    }
}
