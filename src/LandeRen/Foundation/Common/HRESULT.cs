namespace LandeRen.Foundation.Common
{
    /// <summary>
    /// An error code packed as a Windows-style HRESULT: failure flag, facility and code.
    /// </summary>
    public abstract class HRESULT
    {
        public abstract int ErrorCode { get; }

        public abstract int Facility { get; }

        public abstract string Name { get; }

        /// <summary>
        /// Failure flag in bit 31, facility in bits 16 to 26, code in bits 0 to 15.
        /// </summary>
        protected static int buildHResult(ushort facility, ushort code, bool failure)
        {
            return (failure ? unchecked((int)0x80000000) : 0) | ((facility & 0x7FF) << 16) | code;
        }
    }
}
