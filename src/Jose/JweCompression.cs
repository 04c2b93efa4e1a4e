namespace Jose
{
    /// <summary>
    /// Algorithms to compress the content with
    /// </summary>
    public enum JweCompression
    {
        /// <summary>
        /// DEF is the only member and has value 0, so default(JweCompression) equals DEF.
        /// </summary>
        DEF
    }
}
