/*
 * Exercises encrypted JWT tokens between an issuer library and a validator library that read the
 * same secret folder, and so the same MPK.01 master key. Validator builds a context for the
 * audience identity with exactly one authorized issuer, one subject and one audience, so a test
 * can swap any one of them for a stranger. The tests cover claim round trips, refused claims,
 * expiry, the none algorithm, a token from a different master key and EncryptClaims.
 */
using System.Collections.Generic;
using LandeRen.Foundation.Common;
using LandeRen.Foundation.Crypto.JWT;
using LandeRen.Foundation.Security.JWT;
using Xunit;

namespace LandeRen.Foundation.Security.Tests
{
    public class JweTests : IClassFixture<Stores>
    {
        private readonly Stores stores;
        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets its own secret folder,
        /// while the Stores fixture and its temp root are shared by the class.
        /// </summary>
        private readonly string secrets;
        private readonly JWTIdentity issuer = Stores.Id("issuer");
        private readonly JWTIdentity audience = Stores.Id("audience");
        private readonly JWTIdentity subject = Stores.Id("subject", "user1");

        public JweTests(Stores stores)
        {
            this.stores = stores;
            secrets = stores.SecretFolder();
        }

        /// <summary>
        /// The audience is the context's own identity, and the three sets replace the default
        /// lists; without them ModelTests shows that only the context identity is trusted as
        /// audience and that the issuer and subject lists are null.
        /// </summary>
        private JWTLib Validator(JWTIdentity issuers, JWTIdentity subjects, JWTIdentity audiences)
        {
            return Stores.Lib(new JWTContext(audience, Stores.Uri(secrets), null, null, false,
                new HashSet<JWTIdentity> { issuers }, new HashSet<JWTIdentity> { subjects }, new HashSet<JWTIdentity> { audiences }));
        }

        [Fact]
        public void JweToken_ValidatesWithTheCallersClaims()
        {
            using (var lib = Stores.Lib(issuer, secrets))
            using (var validator = Validator(issuer, subject, audience))
            {
                // 60 is the validity in seconds. iss is asserted to be the library's own identity,
                // not anything taken from the claims passed in.
                string token = lib.JweToken(new JWTClaims { tid = "t1", rid = "r1" }, audience, subject, 60);
                var claims = validator.Validate<JWTClaims>(token);
                Assert.Equal(issuer.UPN, claims.iss);
                Assert.Equal(subject.UPN, claims.sub);
                // aud carries the FQDN while iss and sub carry UPNs, so the audience's service
                // name never shows in the token.
                Assert.Equal(audience.FQDN, claims.aud);
                Assert.Equal("t1", claims.tid);
                Assert.Equal("r1", claims.rid);
            }
        }

        [Theory]
        [InlineData("iss")]
        [InlineData("sub")]
        [InlineData("aud")]
        public void Validate_RefusesAClaimOutsideTheContextsLists(string claim)
        {
            var stranger = Stores.Id("stranger");
            using (var lib = Stores.Lib(issuer, secrets))
            using (var validator = Validator(claim == "iss" ? stranger : issuer, claim == "sub" ? stranger : subject, claim == "aud" ? stranger : audience))
            {
                string token = lib.JweToken(new JWTClaims(), audience, subject);
                var error = Assert.Throws<JWTException>(() => validator.Validate<JWTClaims>(token));
                Assert.Same(JWTHRESULT.JWT_INVALID_CLAIM, error.ErrorCode);
                // The error stores the refused claim under the claim's own name as a property.
                Assert.NotNull(error.Get<string>(claim));
            }
        }

        [Theory]
        [InlineData("iss")]
        [InlineData("sub")]
        [InlineData("aud")]
        public void Validate_RefusesANameThatOnlyContainsAnAuthorizedOne(string claim)
        {
            using (var lib = Stores.Lib(claim == "iss" ? Stores.Id("xissuer") : issuer, secrets))
            using (var validator = Validator(issuer, subject, audience))
            {
                string token = lib.JweToken(new JWTClaims(), claim == "aud" ? Stores.Id("xaudience") : audience, claim == "sub" ? Stores.Id("xsubject", "user1") : subject);
                Stores.Fails(JWTHRESULT.JWT_INVALID_CLAIM, () => validator.Validate<JWTClaims>(token));
            }
        }

        [Fact]
        public void Validate_RefusesExpiredNoneAndForeignTokens()
        {
            using (var lib = Stores.Lib(issuer, secrets))
            using (var other = Stores.Lib(issuer, stores.SecretFolder()))
            {
                // A validity of -100 seconds makes the token expired when it is made, which is
                // past the default 30 seconds of clock skew.
                Stores.Fails(JWTHRESULT.EXPIRED_JWT_EXCEPTION, () => lib.Validate<JWTClaims>(lib.JweToken(new JWTClaims(), issuer, -100)));
                // Built directly with jose-jwt and alg none, so the token is neither signed nor
                // encrypted and must be refused as unsupported.
                string none = Jose.JWT.Encode(new JWTClaims().CreateCommon(issuer, issuer, issuer, 60), null, Jose.JwsAlgorithm.none);
                Stores.Fails(JWTHRESULT.NOT_SUPPORTED, () => lib.Validate<JWTClaims>(none));
                // other has its own folder with a different random MPK.01, so it cannot open lib's
                // token; any exception type passes.
                Assert.ThrowsAny<System.Exception>(() => other.Validate<JWTClaims>(lib.JweToken(issuer)));
            }
        }

        [Fact]
        public void EncryptClaims_ReturnsTheBlobWithNoIssuer()
        {
            using (var lib = Stores.Lib(issuer, secrets))
            {
                // EncryptClaims output still passes Validate, and it carries no issuer, so iss
                // comes back null.
                var claims = lib.Validate<JWTClaims>(lib.EncryptClaims(new JWTClaims { tid = "t1", rsid = "r1" }, new TenantId("t1")));
                Assert.Equal("t1", claims.tid);
                Assert.Equal("r1", claims.rsid);
                Assert.Null(claims.iss);
            }
        }
    }
}
