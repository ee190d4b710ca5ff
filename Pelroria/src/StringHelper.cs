/*
 * Converts between hex text and characters or bytes, two hex digits per value. Input is
 * upper-cased first, so lowercase digits work. An odd trailing digit is taken as the high nibble
 * with a zero low nibble.
 */
using System.Text;

namespace Pelroria
{
    internal static class StringHelper
    {
        public static string ConvertHexToString(string str)
        {
            StringBuilder result = new StringBuilder();
            char[] hexChars = str.ToUpper().ToCharArray();

            for (int pos = 0; pos < hexChars.Length; pos += 2)
            {
                byte high = HexCharToValue((byte)hexChars[pos]);
                // With odd length the last digit is paired with '0', so "414" yields 'A' (0x41)
                // and then '@' (0x40).
                byte low = HexCharToValue(pos == hexChars.Length - 1 ? (byte)'0' : (byte)hexChars[pos + 1]);

                result.Append((char)(high << 4 | low));
            }

            return result.ToString();
        }

        public static byte[] ConvertHexStringToBin(string str)
        {
            char[] hexChars = str.ToUpper().ToCharArray();
            // Rounds up for odd length, so 3 digits give 2 bytes.
            byte[] data = new byte[(hexChars.Length + 1) / 2];
            int dataIndex = 0;

            for (int pos = 0; pos < hexChars.Length; pos += 2)
            {
                byte high = HexCharToValue((byte)hexChars[pos]);
                byte low = HexCharToValue(pos == hexChars.Length - 1 ? (byte)'0' : (byte)hexChars[pos + 1]);

                data[dataIndex++] = (byte)(high << 4 | low);
            }

            return data;
        }

        public static string ConvertStringToHex(string str)
        {
            StringBuilder result = new StringBuilder();

            foreach (char ch in str.ToCharArray())
            {
                // Splits the character code into two nibbles, so 'A' (0x41) becomes "41"; only
                // codes up to 0xFF fit in two digits.
                byte high = (byte)(ch >> 4);
                byte low = (byte)(ch & 0x0F);

                result.Append(ValueToHexChar(high));
                result.Append(ValueToHexChar(low));
            }

            return result.ToString();
        }

        private static byte HexCharToValue(byte hexChar)
        {
            // Codes below 'A' are read as digits, so '7' gives 7, and the rest as letters, so 'C'
            // gives 12.
            return hexChar < 'A' ? (byte)(hexChar - '0') : (byte)(hexChar - ('A' - 10));
        }

        private static char ValueToHexChar(byte value)
        {
            return (char)(value < 10 ? value + '0' : value + ('A' - 10));
        }
    }
}
