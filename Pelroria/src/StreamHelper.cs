/*
 * Handles fixed-width byte fields on a stream, with one byte per character and zero bytes as
 * padding or terminator. ReadString consumes exactly count bytes, and the two write methods pad
 * their output with zeros up to index count.
 */
using System.IO;

namespace Pelroria
{
    internal static class StreamHelper
    {
        public static string ReadString(Stream stream, int count)
        {
            var chars = new char[count];
            // The index of the first zero byte marks the end of the string. Reading still
            // continues to count, so the stream always advances by the full field width.
            var index = -1;
            var i = 0;
            for (; i < count; i++)
            {
                chars[i] = (char) stream.ReadByte();
                if (chars[i] == 0 && index == -1)
                {
                    index = i;
                }
            }

            // If no zero byte is found, all count characters are returned. For example, bytes
            // 'A','B',0,'C' with count 4 give "AB".
            if (i == count && index == -1)
            {
                index = count;
            }
            else if (index == -1)
            {
                return null;
            }

            return new string(chars, 0, index);
        }

         public static void WriteString(Stream stream, string str, int offset, int count)
         {
              if (str == null)
              {
                  str = string.Empty;
              }

              var lastIndex = str.Length;
              var i = offset;

              // The index i runs from offset up to count in both the string and the field. With
              // "HI", offset 0 and count 4, the bytes written are 'H','I',0,0.
              for (; i < lastIndex && i < count; i++)
              {
                  stream.WriteByte((byte) str[i]);
              }

              for (; i < count; i++)
              {
                  stream.WriteByte(0);
              }
         }

          public static void WriteBytes(Stream stream, byte[] bytes, int offset, int count)
          {
              var lastIndex = bytes.Length;
              var i = offset;

              for (; i < lastIndex && i < count; i++)
              {
                  stream.WriteByte(bytes[i]);
              }

              for (; i < count; i++)
              {
                  stream.WriteByte(0);
              }
         }
    }
}
