using System.Security.Cryptography;
using Microsoft.AspNetCore.DataProtection;

namespace LandeRen.Foundation.Security.DataProtect
{
    /// <summary>
    /// Foundation implementation of the Data Protection API, on ASP.NET Core Data Protection with
    /// its default persisted key ring, so that data protected in one run opens in the next.
    /// </summary>
    public class DataProtection : IDataProtection
    {
        private static readonly IDataProtector protector =
            DataProtectionProvider.Create("LandeRen.Foundation.Security").CreateProtector("LandeRen.Foundation.Security.DataProtect");

        public byte[] ProtectData(byte[] data)
        {
            return protector.Protect(data);
        }

        public byte[] UnprotectData(byte[] data)
        {
            try
            {
                return protector.Unprotect(data);
            }
            catch (CryptographicException)
            {
                return null;
            }
        }
    }
}
