namespace Jose
{
    /// <summary>
    /// Compress and Decompress data.
    /// </summary>
    public interface ICompression
    {
        /// <summary>
        /// Compress plain text
        /// </summary>
        /// <param name="plainText">Plain text to compress</param>
        /// <returns>Compressed input</returns>
        byte[] Compress(byte[] plainText);

        /// <summary>
        /// Decompress compressed text
        /// </summary>
        /// <param name="compressedText">Comperessed text to decompress</param>
        /// <returns>Decompressed input</returns>
        byte[] Decompress(byte[] compressedText);
    }
}
