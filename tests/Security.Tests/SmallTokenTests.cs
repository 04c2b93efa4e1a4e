/*
 * Tests small tokens between a master-key holder and an audience. The audience's secret folder
 * holds, as mek, the holder's encryption code for service aud1, so the audience can open tokens
 * the holder makes for it without holding the master key. The class disposes both libraries
 * itself, since xUnit calls Dispose after each test.
 */
using System;
using LandeRen.Foundation.Common;
using LandeRen.Foundation.Crypto.JWT;
using LandeRen.Foundation.Security.JWT;
using Xunit;

namespace LandeRen.Foundation.Security.Tests
{
    public class SmallTokenTests : IClassFixture<Stores>, IDisposable
    {
        private readonly JWTIdentity audience = Stores.Id("audience", "aud1");
        private readonly JWTLib holder;
        private readonly JWTLib audienceLib;

        public SmallTokenTests(Stores stores)
        {
            holder = Stores.Lib(Stores.Id("issuer"), stores.SecretFolder());
            audienceLib = Stores.Lib(audience, stores.Folder("mek=" + holder.EncryptionCode(new ServiceId("aud1"))));
        }

        public void Dispose()
        {
            holder.Dispose();
            audienceLib.Dispose();
        }

        [Fact]
        public void SmallTokens_ValidateAtTheAudienceAndTheMasterKeyHolder()
        {
            // A Type3 token opens at the audience, and its ot claim is an opaque token that the
            // holder then validates for req1.
            var claims = audienceLib.ValidateSmallToken<JWTClaims>("aud1", new JWTLib.SmallToken(holder.Type3Token("req1", audience)));
            Assert.Equal("req1", claims.rid);
            Assert.Equal("req1", holder.ValidateSmallToken<JWTClaims>("req1", new JWTLib.SmallToken(claims.ot)).rid);
            Assert.Equal("req2", holder.ValidateSmallToken<JWTClaims>("req2", holder.BuildOpaqueToken("req2", 60)).rid);

            // A full JWE wrapped as type W also validates at the audience.
            var wrapped = new JWTLib.SmallToken(JWTLib.SmallToken.SmallTokenType.W, holder.JweToken("req3", audience));
            Assert.Equal("req3", audienceLib.ValidateSmallToken<JWTClaims>("aud1", wrapped).rid);
        }

        [Fact]
        public void SmallTokens_RefuseJavaSourceWrongPartsAndExpiry()
        {
            string token = holder.Type3Token("req1", audience);
            // With the first character changed to 'J', the audience refuses the token with
            // FoundationException.
            Assert.Throws<FoundationException>(() => audienceLib.ValidateSmallToken<JWTClaims>("aud1", new JWTLib.SmallToken("J" + token.Substring(1))));
            // Dropping the first dot-separated part leaves a token the constructor refuses.
            Assert.Throws<FoundationException>(() => new JWTLib.SmallToken(token.Substring(token.IndexOf('.') + 1)));
            // A type W body with four dot-separated parts is refused when the token is built.
            Assert.Throws<ArgumentException>(() => new JWTLib.SmallToken(JWTLib.SmallToken.SmallTokenType.W, "a.b.c.d"));
            // A validity of -100 seconds puts expiry past the 30-second skew.
            Stores.Fails(JWTHRESULT.EXPIRED_JWT_EXCEPTION,
                () => audienceLib.ValidateSmallToken<JWTClaims>("aud1", new JWTLib.SmallToken(holder.Type3Token("req1", audience, -100))));
        }
    }
}
