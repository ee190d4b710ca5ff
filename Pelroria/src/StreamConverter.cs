using System;
using System.IO;
using System.Runtime.InteropServices;

namespace Pelroria
{
   /// <summary>Provides the ability to convert streams from binary to Intel Hex format.</summary>
   [ComVisible(false)]
   public class StreamConverter
   {
      public void BinToHex(Stream target, Stream source, int offset)
      {
         int starting_record = 0;
         int starting_offset = offset;

         int bytes_read = 32;

         // The whole source is converted from the start, whatever its current position.
         source.Position = 0;

         // Conversion stops at the first read that returns fewer than 32 bytes, including a short
         // read before end of stream.
         while (bytes_read == 32)
         {
            // Each 64 KB block opens with an extended linear address record. Record 1 maps to
            // address 0x10000, for example.
            WriteHexLineELAR (target, starting_record);

            // Lines are 32 bytes each. With a nonzero offset, a line can run past 0xFFFF before
            // the block rolls over.
            while (bytes_read == 32 && starting_offset < 65536)
            {
               var buffer = new byte[32];

               bytes_read = source.Read (buffer, 0, 32);

               // A final read of 0 bytes still writes an empty data record.
               WriteHexLine (target, starting_offset, 0, buffer, bytes_read, true);

               starting_offset += bytes_read;
            }

            // After the wrap, the offset goes on from the amount of overflow.
            if (starting_offset >= 65536)
            {
               starting_offset -= 65536;
               starting_record++;
            }
         }

         WriteHexLineEOF (target);

      }
      /// <summary>
      /// Stops on the first read shorter than 256 bytes, so a stream that returns short reads early
      /// is copied only in part.
      /// </summary>
      public void Copy(Stream target, Stream source)
      {
         int nCount = 256;
         var buffer = new byte[256];

         while (nCount == 256)
         {
            nCount =  source.Read (buffer, 0, 256);
            if ( nCount > 0 )
            {
               target.Write (buffer, 0, nCount);
            }
         }
      }

      public void Copy(Stream target, Stream source, int length)
      {
         var nTotalBytesCopied = 0;
         var nCount = 256;
         var nRequest = 256;
         var buffer = new byte[256];

         // Stops when length bytes have been copied or when the source returns 0. Example: length
         // 600 is read as 256, 256, then 88.
         while (nCount != 0 && nTotalBytesCopied < length )
         {
            // Only request what is left.
            if ((length - nTotalBytesCopied) < 256)
            {
               nRequest = length - nTotalBytesCopied;
            }
              
            nCount =  source.Read (buffer, 0, nRequest);
            if ( nCount > 0 )
            {
                nTotalBytesCopied += nCount;
                target.Write (buffer, 0, nCount);
            }
         }
      }

      /// <summary>
      /// Writes a hex record line to .hex file.
      /// </summary>
      /// <param name="target">The target.</param>
      /// <param name="offset">The address.</param>
      /// <param name="recordType">Type of the record.</param>
      /// <param name="data">The data.</param>
      /// <param name="dataLength">Length of the data.</param>
      /// <param name="bIncludeLineFeed">Whether to end the line with a line feed.</param>
       private void WriteHexLine(Stream target, int offset, byte recordType, byte[] data, int dataLength, bool bIncludeLineFeed)
       {
           target.WriteByte((byte)':');

           // The offset is written as 4 hex digits, so values above 0xFFFF would widen the address
           // field.
           var line = $"{dataLength:X2}{offset:X4}{recordType:X2}";

           // calculate checksum
           var ubCheckSum  = (byte)dataLength;
           var ubHighBits  = (byte)(0xFF & (offset >> 8));
           var ubLowBits   = (byte)(0xFF & (offset >> 0));
           ubCheckSum += ubHighBits;
           ubCheckSum += ubLowBits;
           ubCheckSum += recordType;

           for(var i = 0; i < dataLength; i++)
           {
               line += $"{data[i]:X2}";

               ubCheckSum += data[i];
           }

           // Save hex file compatible with VDIAGS
           if (bIncludeLineFeed)
           {
               // Only a '\n' ends the line, with no '\r'.
               line += $"{(byte)(256 - ubCheckSum):X2}" + '\n';
           }
           else
           {
               line += $"{(byte)(256 - ubCheckSum):X2}";
           }

           for (int i = 0; i < line.Length; i++)
           {
               target.WriteByte((byte)line[i]);
           }
       }


      private void WriteHexLineELAR(Stream target, int record)
      {
         var data = new byte[2];
         // Only the low 16 bits of record are written as the upper address word, big-endian.
         data[0] = (byte) ( 0xFF & (record >> 8) );
         data[1] = (byte) ( 0xFF & record );

         WriteHexLine (target, 0, 0x04, data, data.Length, true);
      }


      private void WriteHexLineEOF(Stream target)
      {
         // The end-of-file record has no trailing line feed.
         WriteHexLine (target, 0, 0x01, null, 0, false);
      }
   }
}
