/*
 * For each kind of secret code, checks the hex key length (64 hex digits for 32 bytes, 32 for 16),
 * the master key alias and a valid KCV. It also checks that a second call with the same input
 * gives the same code, and that swapping the alias makes the KCV fail.
 */
using System;
using System.Text;
using LandeRen.Foundation.Common;
using LandeRen.Foundation.Crypto.JWT;
using Xunit;

namespace LandeRen.Foundation.Security.Tests
{
    public class SecretCodeTests : IClassFixture<Stores>
    {
        private readonly Stores stores;

        public SecretCodeTests(Stores stores) { this.stores = stores; }

        [Theory]
        [InlineData("encryption", 64, "MEK.01")]
        [InlineData("activation", 32, "MAK.01")]
        [InlineData("totp", 64, "MAK.01")]
        public void SecretCodes_HoldAHexKeyTheMasterAliasAndAKcv(string kind, int hexLength, string alias)
        {
            using (var lib = Stores.Lib(Stores.Id("issuer"), stores.SecretFolder()))
            {
                Func<string> make = () => kind == "encryption" ? lib.EncryptionCode(new ServiceId("svc2"))
                    : kind == "activation" ? lib.ActivationCode(new ServiceId("svc2"))
                    : lib.ActivationCodeTOTP(new ServiceId("svc2"), 1_000_000_000);
                string code = make();
                string[] parts = code.Split('-');
                Assert.Equal(hexLength, parts[0].Length);
                Convert.FromHexString(parts[0]);
                Assert.Equal(alias, parts[1]);
                DeploymentSecretFileUtility.VerifyKCV(Encoding.ASCII.GetBytes(code));
                // Same service and master key give the same code, so codes come from them rather
                // than from fresh randomness.
                Assert.Equal(code, make());
                // A new alias changes the text the KCV covers, so verification must throw.
                Assert.Throws<FoundationException>(() => DeploymentSecretFileUtility.VerifyKCV(Encoding.ASCII.GetBytes(code.Replace(alias, "MPK.01"))));
            }
        }
    }
}
