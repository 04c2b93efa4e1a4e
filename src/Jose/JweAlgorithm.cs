namespace Jose
{
    /// <summary>
    /// Algorithms to encrypt content encryption keys (CEK) with
    /// </summary>
    public enum JweAlgorithm
    {
           

        // https://tools.ietf.org/html/rfc7518#section-4.1
        RSA1_5,
        /// <summary>
        /// Values are implicit and start at 0 in declaration order, so RSA1_5 is 0 and RSA_OAEP is
        /// 1. Inserting or reordering members changes every stored numeric value.
        /// </summary>
        RSA_OAEP,
        RSA_OAEP_256,

        /// <summary>
        /// Does not encrypt the CEK at all, instead it uses the CEK as the direct key.
        /// </summary>
        DIR,

        // https://tools.ietf.org/html/rfc7518#section-4.4
        A128KW,
        A192KW,
        A256KW,

        // https://tools.ietf.org/html/rfc7518#section-4.6
        ECDH_ES,
        ECDH_ES_A128KW,
        ECDH_ES_A192KW,
        ECDH_ES_A256KW,

        // https://tools.ietf.org/html/rfc7518#section-4.8
        PBES2_HS256_A128KW,
        PBES2_HS384_A192KW,
        PBES2_HS512_A256KW,

        // https://tools.ietf.org/html/rfc7518#section-4.7
        A128GCMKW,
        A192GCMKW,
        A256GCMKW
    }
}
