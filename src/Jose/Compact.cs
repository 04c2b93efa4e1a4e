/*
 * Joins byte arrays into a dot-separated string of base64url segments and splits such a string
 * back, decoding each segment with Base64Url.
 */
using System;
using System.Text;

namespace Jose {
    public class Compact {
        public static string Serialize(params byte[][] parts) {
            var sb = new StringBuilder();
            foreach (var part in parts) {
                sb.Append(Base64Url.Encode(part)).Append(".");
            }
            // Drops the dot appended after the last segment.
            sb.Remove(sb.Length - 1, 1);
            return sb.ToString();
        }

        public static byte[][] Parse(string token) {
            var strParts = token.Split(new[] { '.' });
            var parts = new byte[strParts.Length][];
            for (var i = 0; i < strParts.Length; i++) {
                // An empty segment, as between two adjacent dots, decodes to an empty array.
                parts[i] = Base64Url.Decode(strParts[i]);
            }
            return parts;
        }
    }
}
