/*
 * Converts between byte arrays and uppercase hexadecimal text, two characters per byte.
 */
using System;

namespace McfSdkLib.Session.Helpers
{
    internal class ByteArrayHelper
    {
        private const string hexAlphabet = "0123456789ABCDEF";

        internal static byte[] FromHexString(string hexString)
        {
            // Integer division halves the length, so an odd-length string loses its last
            // character; each pair is parsed in base 16, so lowercase digits parse too.
            byte[] raw = new byte[hexString.Length / 2];
            for (int i = 0; i < raw.Length; i++)
            {
                raw[i] = Convert.ToByte(hexString.Substring(i * 2, 2), 16);
            }
            return raw;
        }

        internal static string ToHexString(byte[] bytes)
        {
            char[] hexChars = hexAlphabet.ToCharArray();
            if (bytes == null)
                return "";

            char[] c = new char[bytes.Length * 2];
            int hexChar;
            for (int j = 0; j < bytes.Length; j++)
            {
                // The high nibble picks the first character and the low nibble the second, e.g.
                // 0xAF gives 'A' then 'F'.
                hexChar = bytes[j] & 0xff;
                c[j * 2] = hexChars[hexChar >> 4];
                c[j * 2 + 1] = hexChars[hexChar & 0x0f];
            }
            return new String(c);
        }
    }
}
