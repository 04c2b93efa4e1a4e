/*
 * Token kinds, and a generator contract that says which kinds it can produce.
 */
using LandeRen.Foundation.Security.JWT;

namespace LandeRen.Foundation.Security.Auth.JWT
{
    public enum JwtTokenType
    {
        INTERNAL_JWE = 1,
        EXTERNAL_JWS = 2,
        WRAPPED_JWE = 3
    }

    public interface ITokenGenerator
    {
        string Generate();

        bool Supports(JwtTokenType type);
    }
}
