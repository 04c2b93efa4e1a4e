using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace LandeRen.Foundation.Common
{
    /// <summary>
    /// Secret files hold "hexKey-alias-KCV": the check value is the first 2 bytes of SHA-256 over
    /// all that stands before the last '-', as 4 upper-case hex digits.
    /// </summary>
    public static class DeploymentSecretFileUtility
    {
        public static string FormatWithKCV(string alias, string hexKey)
        {
            string content = hexKey + "-" + alias;
            return content + "-" + KCV(Encoding.ASCII.GetBytes(content));
        }

        public static void VerifyKCV(byte[] data)
        {
            int last = Array.LastIndexOf(data, (byte)'-');
            if (last < 0 || Encoding.ASCII.GetString(data, last + 1, data.Length - last - 1) != KCV(data.Take(last).ToArray()))
                throw new FoundationException("Key check value mismatch");
        }

        private static string KCV(byte[] content)
        {
            return Convert.ToHexString(SHA256.HashData(content), 0, 2);
        }
    }
}
