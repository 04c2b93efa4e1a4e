/*
 * Checks that protecting changes the bytes and that unprotecting restores them. Unprotecting bytes
 * that were never protected must give null rather than throw.
 */
using Xunit;

namespace LandeRen.Foundation.Security.Tests
{
    public class DataProtectionTests
    {
        [Fact]
        public void DataProtection_RoundTripsAndRefusesPlainBytes()
        {
            byte[] data = { 1, 2, 3, 4 };
            byte[] protectedData = Stores.Dp.ProtectData(data);
            Assert.NotEqual(data, protectedData);
            Assert.Equal(data, Stores.Dp.UnprotectData(protectedData));
            Assert.Null(Stores.Dp.UnprotectData(data));
        }
    }
}
