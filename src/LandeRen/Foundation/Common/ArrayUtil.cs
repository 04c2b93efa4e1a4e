/*
 * Sets every byte of an array to one value, in place.
 */
namespace LandeRen.Foundation.Common
{
    public static class ArrayUtil
    {
        public static void FillArray(byte[] array, byte value)
        {
            System.Array.Fill(array, value);
        }
    }
}
