/*
 * Tests signed tokens with RSA certificates, using the shared root CA from Stores and the key
 * issued under it. Server builds a library for the server identity and stores the issued key with
 * its chain under the server's FQDN. The trust-store folder passed to Server decides whether a
 * chain verifies. The tests also cover a legacy token with its chain in the payload, activation
 * tokens and the text of JWTException.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using LandeRen.Foundation.Common;
using LandeRen.Foundation.Crypto.JWT;
using LandeRen.Foundation.Security.JWT;
using Xunit;

namespace LandeRen.Foundation.Security.Tests
{
    public class SignedTests : IClassFixture<Stores>
    {
        private readonly Stores stores;
        private readonly JWTIdentity server = Stores.Id("server");

        public SignedTests(Stores stores) { this.stores = stores; }

        private JWTLib Server(string trustStore)
        {
            var lib = Stores.Lib(server, stores.SecretFolder(), null, trustStore);
            // Stored with a null password and the full chain under the FQDN; the kid nokey.t1 in
            // the KEY_NOT_FOUND error shows that keys are looked up by an identity's FQDN.
            lib.KeyStore.SetKeyEntry(server.FQDN, Stores.Issued, null, Stores.Issued.Chain);
            return lib;
        }

        [Fact]
        public void GenerateRSA_MakesARootAndIssuesUnderIt()
        {
            var root = Stores.Root;
            // The root is a CA, and its chain is the root alone.
            Assert.True(root.Certificate.Extensions.OfType<X509BasicConstraintsExtension>().Single().CertificateAuthority);
            Assert.Equal(new[] { root.Certificate }, root.Chain);

            var issued = Stores.Issued;
            Assert.Equal(root.Certificate.Subject, issued.Certificate.Issuer);
            Assert.Equal(new[] { issued.Certificate, root.Certificate }, issued.Chain);
            Assert.True(issued.Certificate.HasPrivateKey);
            var chain = new X509Chain();
            // No revocation check and an allowed unknown root let the chain build offline, with
            // the self-made root only in ExtraStore.
            chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
            chain.ChainPolicy.VerificationFlags = X509VerificationFlags.AllowUnknownCertificateAuthority;
            chain.ChainPolicy.ExtraStore.Add(root.Certificate);
            Assert.True(chain.Build(issued.Certificate));
            // Element 1 is the issuer of element 0, so the chain runs from leaf to root.
            Assert.Equal(root.Certificate.Thumbprint, chain.ChainElements[1].Certificate.Thumbprint);
        }

        [Fact]
        public void JwsToken_ValidatesAgainstTheTrustStore()
        {
            using (var lib = Server(stores.TrustStore()))
            {
                var claims = lib.Validate<JWTClaims>(lib.JwsToken(new JWTClaims { tid = "t1" }, server));
                Assert.Equal(server.UPN, claims.iss);
                Assert.Equal("t1", claims.tid);
            }
        }

        [Fact]
        public void JwsToken_RefusesNoKeyAndAnUnknownChain()
        {
            // The trust-store folder is empty, so a token can be signed but its chain cannot be
            // verified.
            using (var lib = Server(stores.Folder()))
            {
                Stores.Fails(JWTHRESULT.KEY_NOT_FOUND, () => lib.JwsToken(new JWTClaims(), server, Stores.Id("nokey")));
                Stores.Fails(JWTHRESULT.CERTIFICATE_ERROR, () => lib.Validate<JWTClaims>(lib.JwsToken(server)));
            }
        }

        [Fact]
        public void Validate_AcceptsALegacyJwsWithItsChainInThePayload()
        {
            // A hand-built payload holds the chain as base64 in cnf.jwk.x5c and sets nothing extra
            // in the header, so validation must find the certificates in the payload; aud is the
            // server FQDN, so the server accepts it.
            var now = DateTimeOffset.Now.ToUnixTimeSeconds();
            var payload = new Dictionary<string, object>
            {
                { "iss", "device@legacy.t1" }, { "sub", "device@legacy.t1" }, { "aud", server.FQDN },
                { "nbf", now }, { "exp", now + 60 },
                { "cnf", new { jwk = new { x5c = Stores.Issued.Chain.Select(c => Convert.ToBase64String(c.RawData)) } } }
            };
            // Signed with RS256 using the issued certificate's private key.
            string token = Jose.JWT.Encode(payload, Stores.Issued.Certificate.GetRSAPrivateKey(), Jose.JwsAlgorithm.RS256);
            using (var lib = Server(stores.TrustStore()))
                Assert.Equal("device@legacy.t1", lib.Validate<JWTClaims>(token).iss);
        }

        [Fact]
        public void ActivationToken_ValidatesOnTheServer()
        {
            var device = Stores.Id("device", "dev1");
            using (var lib = Server(stores.TrustStore()))
            {
                string code = lib.ActivationCode(new ServiceId("dev1"));
                // The server's activation code for dev1 becomes the device's act secret, so device
                // and server hold the same code.
                using (var deviceLib = Stores.Lib(device, stores.Folder("act=" + code)))
                {
                    // The device signs with the issued key for the server; the server validates
                    // the token and sees edc_act set.
                    var claims = lib.Validate<JWTClaims>(deviceLib.ActivationToken(new ServiceId("dev1"), Stores.Issued, server));
                    Assert.True(claims.edc_act);
                    Assert.Equal(device.UPN, claims.iss);
                }
            }
        }

        [Fact]
        public void JWTException_ShowsCodeNameAndProperties()
        {
            using (var lib = Server(stores.Folder()))
            {
                var error = Assert.Throws<JWTException>(() => lib.JwsToken(new JWTClaims(), server, Stores.Id("nokey")));
                // By the HRESULT layout, 0x8001000D has the failure bit set, facility 1 and code
                // 13.
                Assert.StartsWith("JWTException 0x8001000D KEY_NOT_FOUND ", error.ToString());
                // Properties print as name=value, each followed by ", ", inside braces.
                Assert.EndsWith("{ kid=nokey.t1,  }", error.ToString());
                Assert.Equal("nokey.t1", error.Get<string>("kid"));
                // A property that is already set cannot be set again.
                Assert.Throws<ArgumentException>(() => error.Set("kid", "again"));
            }
        }
    }
}
