/*
 * Unit checks for the JWT model types: identity naming and equality, context defaults, common
 * claims and their dictionary without nulls, audience parsing, header building, certificate chains
 * read from a JWK, and salt providers. Each test builds its values in place and uses Stores only
 * for identities and the test certificates.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LandeRen.Foundation.Security.JWT;
using Xunit;

namespace LandeRen.Foundation.Security.Tests
{
    public class ModelTests
    {
        private readonly JWTIdentity service = Stores.Id("app");

        [Fact]
        public void JWTIdentity_NamesAndEquality()
        {
            // FQDN is app.tenant; UPN puts service@ in front, and with no service the UPN is just
            // the FQDN.
            Assert.Equal("app.t1", service.FQDN);
            Assert.Equal("svc1@app.t1", service.UPN);
            Assert.Equal("app.t1", Stores.Id("app", null).UPN);
            // Equality is not by UPN: svc2 differs, yet an identity with a null service equals the
            // one with svc1.
            Assert.NotEqual(service, Stores.Id("app", "svc2"));
            Assert.Equal(service, Stores.Id("app", null));
            Assert.NotEqual(service, Stores.Id("other"));
            // With only the service type, the UPN is the bare app name, with no tenant label.
            Assert.Equal("app", JWTIdentity.GetIdentity(service.ServiceType).UPN);
        }

        [Fact]
        public void JWTContext_TrustsItsOwnIdentityAsAudience()
        {
            var ctx = new JWTContext(service, null, null, null, false);
            // With no sets given, the context's own identity is the only authorized audience, and
            // the issuer and subject lists stay null.
            Assert.Equal(new[] { service }, ctx.AuthorizedAudience);
            Assert.Null(ctx.AuthorizedIssuer);
            Assert.Null(ctx.AuthorizedSubject);
            // The defaults are 30 seconds of validity and 30 seconds of allowed clock skew.
            Assert.Equal((30, 30), (ctx.ValidForSeconds, ctx.MaxClockScew));
            Assert.IsType<SaltProvider>(ctx.SaltProvider);
        }

        [Fact]
        public void JWTClaims_CreateCommonAndToDictionaryNoNulls()
        {
            // The argument order of CreateCommon is audience, subject, issuer and then lifetime,
            // as the names landing in aud, sub and iss show.
            var claims = new JWTClaims { tid = "t1" }.CreateCommon(Stores.Id("aud"), Stores.Id("sub", "user1"), service, 45);
            Assert.Equal(("svc1@app.t1", "user1@sub.t1", "aud.t1"), (claims.iss, claims.sub, claims.aud));
            Assert.Equal(claims.iat, claims.nbf);
            // With a lifetime of 45, nbf equals iat and exp is iat + 45.
            Assert.Equal(claims.iat + 45, claims.exp);

            var dictionary = claims.ToDictionaryNoNulls();
            // Keys come back sorted, and unset claims such as rid are dropped, leaving the seven
            // that were set.
            Assert.Equal(new[] { "aud", "exp", "iat", "iss", "nbf", "sub", "tid" }, dictionary.Keys);
        }

        [Theory]
        [InlineData("[\"a.t1\",\"b.t1\"]", new[] { "a.t1", "b.t1" })]
        [InlineData("a.t1", new[] { "a.t1" })]
        [InlineData("42", new[] { "42" })]
        [InlineData(null, new string[] { null })]
        public void JWTClaims_AudienceListTakesAnArrayOrAPlainName(string aud, string[] expected)
        {
            // aud may hold JSON array text or a plain name; "42" is valid JSON but not an array
            // and still comes back as one name, and null gives a list with one null.
            Assert.Equal(expected, new JWTClaims { aud = aud }.AudienceList);
        }

        [Fact]
        public void JWTHeader_CreateHeaderWritesOnlyItsSetFieldsSorted()
        {
            var x5c = new List<string> { "c" };
            var header = new JWTHeader { typ = "jwt", kid = "k", ver = 100, x5c = x5c, edc_act = true }.CreateHeader();
            // Only the set fields appear, in sorted order, and x5c keeps the same list instance
            // rather than a copy.
            Assert.Equal(new[] { "edc_act", "kid", "typ", "ver", "x5c" }, header.Keys);
            Assert.Same(x5c, header["x5c"]);
        }

        [Fact]
        public void Jwk_BuildsTheChainFromBase64()
        {
            var jwk = new Jwk { x5c = Stores.Issued.Chain.Select(c => Convert.ToBase64String(c.RawData)).ToList() };
            Assert.Equal(Stores.Issued.Chain.Select(c => c.Thumbprint), jwk.x509CertificateChain.Select(c => c.Thumbprint));
            Assert.Throws<NullReferenceException>(() => new Jwk().x509CertificateChain);
        }

        [Fact]
        public void SaltProviders_XorTheContextWithTheirPrngCyclically()
        {
            byte[] context = { 1, 2 };
            // The default and null providers return the context repeated to the requested length,
            // so 3 bytes from {1,2} give {1,2,1}.
            Assert.Equal(new byte[] { 1, 2, 1 }, new SaltProvider().GetSalt(context, 3));
            Assert.Equal(new byte[] { 1, 2, 1 }, new NullSaltProvider().GetSalt(context, 3));
            // Byte i is context[i % 2] XOR PRNG[i % 8], so with 9 bytes the ninth wraps back to 1
            // ^ 0x10.
            Assert.Equal(new byte[] { 1 ^ 0x10, 2 ^ 0x20, 1 ^ 0x30, 2 ^ 0x40, 1 ^ 0x50, 2 ^ 0x60, 1 ^ 0x70, 2 ^ 0x80, 1 ^ 0x10 },
                new HostingSalt().GetSalt(context, 9));
        }

        /// <summary>A hosting salt, as a caller's JWTContext.SaltProvider may hold one.</summary>
        private class HostingSalt : JWTSaltProvider
        {
            /// <summary>
            /// Eight distinct PRNG bytes make the cyclic XOR visible in the output.
            /// </summary>
            public HostingSalt() { PRNG = new byte[] { 0x10, 0x20, 0x30, 0x40, 0x50, 0x60, 0x70, 0x80 }; }
        }
    }
}
