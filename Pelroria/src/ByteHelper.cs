/*
 * Builds and checks a two's-complement checksum over byte commands, and reads zero-terminated
 * strings out of a byte buffer. AppendCheckSum puts in the last slot exactly the value
 * VerifyChecksum expects there, so the bytes of a valid frame sum to zero modulo 256.
 */
using System;

namespace Pelroria
{
    internal static class ByteHelper
    {
        public static void AppendCheckSum(ref byte[] cmd, int length)
        {
            Byte checksum = 0;
            for (int i = 0; i < length - 1; i++)
            {
                checksum = (Byte)(checksum + cmd[i]);
            }
            // Negating the byte sum: bytes 0x10 and 0x20 sum to 0x30, giving 0xD0, and 0x30 + 0xD0
            // wraps to 0.
            checksum = (Byte)(~checksum + 0x01);
            cmd[length - 1] = checksum;
        }

        public static bool VerifyChecksum(byte[] cmd, int numberOfBytes)
        {
            if (numberOfBytes <= 1)
            {
                return false;
            }
            Byte checksum = 0;
            for (int i = 0; i < numberOfBytes - 1; i++)
            {
                checksum = (Byte)(checksum + cmd[i]);
            }
            checksum = (Byte)(~checksum + 0x01);
            if (cmd[numberOfBytes - 1] == checksum)
            {
                return true;
            }
            return false;
        }

        public static string ConvertBytesToString(byte[] cmd, int startingIndex, int numberOfBytesInString)
        {
            // A range running past the buffer yields an empty string rather than an exception.
            if (cmd.Length < startingIndex + numberOfBytesInString)
            {
                return string.Empty;
            }

            string s = string.Empty;
            for (int i = 0; i < numberOfBytesInString; i++)
            {
                if (cmd[startingIndex + i] == '\0')
                {
                    break;
                }
                char c = Convert.ToChar(cmd[startingIndex + i]);
                s += c.ToString();
            }
            return s;
        }
    }
}
