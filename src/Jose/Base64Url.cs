/*
 * Converts between bytes and the URL-safe base64 alphabet without padding, the form used for the
 * segments of compact tokens.
 */
using System;

namespace Jose {
    public static class Base64Url {
        public static string Encode(byte[] input) {
            // Everything from the first '=' on is cut off, then '+' and '/' become '-' and '_'.
            return Convert.ToBase64String(input).Split('=')[0].Replace('+', '-').Replace('/', '_');
        }
        public static byte[] Decode(string input) {
            string str = input;
            str = str.Replace('-', '+');
            str = str.Replace('_', '/');
            // Restores the padding; a remainder of 1 can't come from encoding any byte count, so
            // it is rejected.
            switch (str.Length % 4) {
                case 0:
                    break;
                case 2:
                    str += "==";
                    break;
                case 3:
                    str += "=";
                    break;
                default:
                    throw new ArgumentOutOfRangeException(nameof(input), "Illegal base64url string!");
            }
            return Convert.FromBase64String(str);
        }

    }
}
