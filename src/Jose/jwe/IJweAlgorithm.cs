namespace Jose.jwe
{
    //CEK = Content Encryption Key
    /// <summary>
    /// Represents CEK encryption and decryption
    /// </summary>
    public interface IJweAlgorithm
    {
        /// <summary>
        /// Encrypt Payload using a CEK that may be encrypted again with some algorithm
        /// </summary>
        /// <returns>Encrypted CEK [0] and Init Vector [1]</returns>
        /// <param name="aad">Additional authentication data</param>
        /// <param name="plainText">Payload to encrypt</param>
        /// <param name="cek">Content encryption key to encrypt payload with</param>
        byte[][] Encrypt(byte[] aad, byte[] plainText, byte[] cek);

        /// <summary>
        /// Decrypt encrypted payload using the CEK
        /// </summary>
        /// <param name="aad">Additional authentication data</param>
        /// <param name="cek">CEK that encrypted the payload</param>
        /// <param name="iv">Init Vector</param>
        /// <param name="cipherText">Cipher text to decrypt</param>
        /// <param name="authTag">Authentication tag</param>
        /// <returns>Decrypted cipher text</returns>
        byte[] Decrypt(byte[] aad, byte[] cek, byte[] iv, byte[] cipherText, byte[] authTag);

        /// <summary>
        /// Gets the key size that the CEK should be
        /// </summary>
        int KeySize { get; }
    }
}
