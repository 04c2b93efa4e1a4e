namespace Jose
{
    /// <summary>
    /// An enum for choosing how to encrypt the content
    /// </summary>
    public enum JweEncryption
    {
        // https://tools.ietf.org/html/rfc7518#section-5.2.3
        A128CBC_HS256,
        /// <summary>
        /// Implicit values start at 0 in this order, so A128CBC_HS256 is 0 and A256GCM is 5.
        /// </summary>
        A192CBC_HS384,
        A256CBC_HS512,

        // https://tools.ietf.org/html/rfc7518#section-5.3
        A128GCM,
        A192GCM,
        A256GCM
    }
}
