namespace Jose
{
    /// <summary>
    /// An enum for choosing how to sign the JWT
    /// </summary>
    public enum JwsAlgorithm
    {
        /// <summary>
        /// No digital signature or MAC value included - Makes the signature empty.
        /// </summary>
        none,
        /// <summary>
        /// none has value 0, so a default JwsAlgorithm means no signature.
        /// </summary>
        HS256,
        HS384,
        HS512,
        RS256,
        RS384,
        RS512,
        PS256,
        PS384,
        PS512,
        ES256,
        ES384,
        ES512
    }
}
