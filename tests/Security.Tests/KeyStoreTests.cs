/*
 * Checks the key store's rules. Aliases match in any case and are stored upper-cased, an entry
 * opens only with the password it was stored with, and the entry's key is copied when set. A key
 * entry's chain comes from a chain given with it or, failing that, from a certificate stored under
 * the same alias.
 */
using LandeRen.Foundation.Crypto.JWT;
using Xunit;

namespace LandeRen.Foundation.Security.Tests
{
    public class KeyStoreTests
    {
        private readonly KeyStore ks = new KeyStore(Stores.Dp);

        private KeyStore.PasswordProtection Password(string text)
        {
            return new KeyStore.PasswordProtection(System.Text.Encoding.ASCII.GetBytes(text), Stores.Dp);
        }

        [Fact]
        public void GetKey_FindsAnyCaseAndChecksThePassword()
        {
            byte[] key = { 1, 2, 3 };
            var entry = new KeyStore.PrivateKeyEntry(Stores.Dp) { Key = key };
            // Changed after assignment, yet the entry still holds {1,2,3} at the end, so the Key
            // setter copies the array.
            key[0] = 9;
            ks.SetKeyEntry("Alias.01", entry, Password("secret"));

            Assert.Same(entry, ks.GetKey("ALIAS.01", Password("secret")));
            Assert.Null(ks.GetKey("alias.01", Password("wrong")));
            // A null password does not open an entry stored with a password.
            Assert.Null(ks.GetKey("alias.01", null));
            Assert.Null(ks.GetKey("other", null));
            Assert.Equal(new byte[] { 1, 2, 3 }, entry.Key);
            Assert.Equal(new[] { "ALIAS.01" }, ks.Aliases);

            ks.RemoveKey("alias.01");
            Assert.Empty(ks.Aliases);
        }

        [Fact]
        public void Certificates_KeepTheKeyAndGiveChainOrCertificate()
        {
            var entry = new KeyStore.PrivateKeyEntry(Stores.Dp) { Key = new byte[] { 7 } };
            ks.SetKeyEntry("leaf", entry, null);
            // A key entry alone, with no certificate set, gives no chain.
            Assert.Null(ks.GetCertificateChain("leaf"));

            ks.SetCertificateEntry("LEAF", Stores.Issued.Certificate);
            Assert.Equal(new byte[] { 7 }, ks.GetKey("leaf", null).Key);
            // With no chain given, the chain is the single certificate set under "LEAF", found
            // from "leaf".
            Assert.Equal(new[] { Stores.Issued.Certificate }, ks.GetCertificateChain("leaf"));

            ks.SetKeyEntry("leaf", entry, null, Stores.Issued.Chain);
            Assert.Equal(Stores.Issued.Chain, ks.GetCertificateChain("leaf"));
            Assert.Null(ks.GetCertificate("none"));
        }
    }
}
