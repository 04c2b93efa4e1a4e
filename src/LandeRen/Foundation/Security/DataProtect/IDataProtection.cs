namespace LandeRen.Foundation.Security.DataProtect
{
    public interface IDataProtection
    {
        byte[] ProtectData(byte[] data);

        /// <summary>
        /// Returns null for bytes that are not data this protection made.
        /// </summary>
        byte[] UnprotectData(byte[] data);
    }
}
