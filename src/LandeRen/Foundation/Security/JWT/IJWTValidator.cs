/*
 * Validates a token and returns claims as the requested JWTClaims subtype.
 */
namespace LandeRen.Foundation.Security.JWT
{
    public interface IJWTValidator
    {
        T Validate<T>(string jwt, bool trustStoreCheck, bool useNullSaltProvider) where T : JWTClaims;
    }
}
