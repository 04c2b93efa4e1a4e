/*
 * Contract for producing string tokens. It covers JWE tokens (eight JweToken overloads), JWS
 * tokens (three JwsToken overloads), type-3 tokens, claim encryption for a tenant and activation
 * tokens.
 */
using LandeRen.Foundation.Common;
using static LandeRen.Foundation.Crypto.JWT.KeyStore;
using LandeRen.Foundation.Security.Auth.JWT;

namespace LandeRen.Foundation.Security.JWT
{
    public interface IJWTGenerator
    {

        /// <summary>
        /// Takes a TenantId rather than an audience identity, unlike the token methods.
        /// </summary>
        string EncryptClaims(JWTClaims secretClaims, TenantId tenantId);

        /// <summary>
        /// These four overloads add secret claims, a validity period and a subject one step at a
        /// time.
        /// </summary>
        string JweToken(JWTIdentity audience);

        string JweToken(JWTClaims secretClaims, JWTIdentity audience);

        string JweToken(JWTClaims secretClaims, JWTIdentity audience, int validFor);

        string JweToken(JWTClaims secretClaims,
            JWTIdentity audience,
            JWTIdentity subject,
            int validFor);

        /// <summary>
        /// Type3Token and the string-requestId JweToken overloads start from a request id instead
        /// of a claims object.
        /// </summary>
        string Type3Token(string requestId, JWTIdentity audience);

        string Type3Token(string requestId,
                          JWTIdentity audience,
                          int validfor);

        /// <summary>
        /// These four overloads combine an optional opaqueAudience with an optional validFor, and
        /// each takes the useNullSaltProvider flag.
        /// </summary>
        string JweToken(string requestId, JWTIdentity audience, bool useNullSaltProvider);

        string JweToken(string requestId,
            JWTIdentity audience,
            int validFor, bool useNullSaltProvider);

        string JweToken(string requestId,
            JWTIdentity audience,
            JWTIdentity opaqueAudience, bool useNullSaltProvider);

        string JweToken(string requestId,
            JWTIdentity audience,
            JWTIdentity opaqueAudience,
            int validFor, bool useNullSaltProvider);

        /// <summary>
        /// The three JwsToken overloads add claims, then an explicit issuer.
        /// </summary>
        string JwsToken(JWTIdentity audience);

        string JwsToken(JWTClaims claims, JWTIdentity audience);

        string JwsToken(JWTClaims claims,
            JWTIdentity audience,
            JWTIdentity issuer);

        /// <summary>
        /// Takes the signing PrivateKeyEntry from the caller instead of from context.
        /// </summary>
        string ActivationToken(ServiceId serviceId, PrivateKeyEntry privateKeyEntry, JWTIdentity audience);
    }
}
