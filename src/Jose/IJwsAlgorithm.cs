namespace Jose
{
    /// <summary>
    /// Represents how to sign and verify a JWT
    /// </summary>
    public interface IJwsAlgorithm
    {
        /// <summary>
        /// Sign data
        /// </summary>
        /// <param name="securedInput">Input for creating the signature</param>
        /// <param name="key">Representation of the key for creating the signature</param>
        /// <returns>Signature</returns>
        byte[] Sign(byte[] securedInput, object key);

        /// <summary>
        /// Verify signature for the data
        /// </summary>
        /// <param name="signature">The signature to verify</param>
        /// <param name="securedInput">Input used to create signature</param>
        /// <param name="key">Representation of the key for verifying the signature</param>
        /// <returns>True/False depending on whether the signature is valid</returns>
        bool Verify(byte[] signature, byte[] securedInput, object key);
    }
}
