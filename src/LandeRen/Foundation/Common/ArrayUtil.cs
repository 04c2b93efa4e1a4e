namespace LandeRen.Foundation.Common
{
    public static class ArrayUtil
    {
        public static void FillArray(byte[] array, byte value)
        {
            for (int i = 0; i < array.Length; i++)
            {
                array[i] = value;
            }
        }
    }
}
