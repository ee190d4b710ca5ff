/*
 * Checks StreamConverter's output against Intel HEX records built by HexRecord, its copy with a
 * length limit, and the SubnetConverter conversions between masks and host bits.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using Pelroria;
using Xunit;

namespace Pelroria.Tests.WiFi
{
    public class ConverterTests
    {
        /// <summary>
        /// Builds one Intel HEX record: byte count, 16-bit address with the high byte first, record
        /// type, data, then a checksum that makes all the bytes sum to 0 mod 256. The end record {
        /// 0, 0, 0, 1 } sums to 1, so its checksum is 0x100 - 1 = 0xFF.
        /// </summary>
        private static string HexRecord(int address, byte recordType, byte[] data)
        {
            var bytes = new[] { (byte)data.Length, (byte)(address >> 8), (byte)address, recordType }.Concat(data).ToArray();
            // When the sum is already a multiple of 256, 0x100 - 0 gives 256, and the byte cast
            // turns that into 0.
            var checksum = (byte)(0x100 - bytes.Sum(b => b) % 0x100);
            return ":" + BitConverter.ToString(bytes).Replace("-", "") + checksum.ToString("X2");
        }

        [Fact]
        public void BinToHexWritesTheAddressRecordDataRecordsAndTheEndRecord()
        {
            var data = Enumerable.Range(0, 40).Select(i => (byte)(i * 37 + 5)).ToArray();
            var target = new MemoryStream();

            new StreamConverter().BinToHex(target, new MemoryStream(data), 0);

            // Records are joined by "\n", with none after the end record. The 40 bytes give a
            // 32-byte data record at address 0 and an 8-byte one at address 32, after a type 04
            // record that sets the upper address to 0.
            var expected = HexRecord(0, 0x04, new byte[] { 0, 0 }) + "\n"
                           + HexRecord(0, 0x00, data.Take(32).ToArray()) + "\n"
                           + HexRecord(32, 0x00, data.Skip(32).ToArray()) + "\n"
                           + HexRecord(0, 0x01, new byte[0]);
            Assert.Equal(expected, Encoding.ASCII.GetString(target.ToArray()));
        }

        [Fact]
        public void BinToHexGoesOnPastA64KBlockFromWhereTheLastLineEnded()
        {
            var data = Enumerable.Range(0, 65536 + 32).Select(i => (byte)(i * 7 + i / 256)).ToArray();
            var target = new MemoryStream();

            // The third argument offsets the start address, so data byte 0 goes to address 16.
            new StreamConverter().BinToHex(target, new MemoryStream(data), 16);

            // Data index 65504 sits at 0xFFF0, and its 32-byte record runs past 0xFFFF to 0x1000F.
            // The next data record follows a type 04 record for upper address 1 and starts at
            // 0x10010, low part 16, where the last line ended.
            Assert.Contains(HexRecord(0xFFF0, 0x00, data.Skip(65536 - 32).Take(32).ToArray()) + "\n"
                            + HexRecord(0, 0x04, new byte[] { 0, 1 }) + "\n"
                            + HexRecord(16, 0x00, data.Skip(65536).ToArray()) + "\n",
                            Encoding.ASCII.GetString(target.ToArray()));
        }

        [Fact]
        public void CopyWithALengthCopiesThatManyBytes()
        {
            var data = Enumerable.Range(0, 700).Select(i => (byte)i).ToArray();
            var target = new MemoryStream();

            // Only the first 300 of the 700 source bytes are copied.
            new StreamConverter().Copy(target, new MemoryStream(data), 300);

            Assert.Equal(data.Take(300), target.ToArray());
        }

        [Theory]
        [InlineData("255.255.255.0", 8)]
        [InlineData("255.255.0.0", 16)]
        public void HostBitsAndSubnetAddressAgree(string mask, int hostBits)
        {
            var address = new IPAddress(new byte[] { 172, 20, 30, 40 });

            Assert.Equal(hostBits, SubnetConverter.GetHostBits(address, IPAddress.Parse(mask)));
            Assert.Equal(IPAddress.Parse(mask), SubnetConverter.GetSubnetAddress(address, hostBits));
        }

        [Fact]
        public void NoHostBitsFallBackToTheAddressClass()
        {
            var classB = new IPAddress(new byte[] { 150, 1, 2, 3 });
            var classC = new IPAddress(new byte[] { 200, 1, 2, 3 });

            Assert.Equal(0, SubnetConverter.GetHostBits(classB, IPAddress.Any));
            Assert.Equal(IPAddress.Parse("255.255.0.0"), SubnetConverter.GetSubnetAddress(classB, 0));
            Assert.Equal(IPAddress.Parse("255.255.255.0"), SubnetConverter.GetSubnetAddress(classC, 0));
        }
    }
}
