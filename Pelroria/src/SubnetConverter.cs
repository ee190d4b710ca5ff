/*
 * Converts between a subnet mask and its count of host bits. GetHostBits counts the zero bits in a
 * mask. GetSubnetAddress builds a mask from such a count, or falls back to a classful default
 * taken from the address's first octet.
 */
using System.Net;
using System.Collections;
using System.Windows.Forms;
using System.Runtime.InteropServices;

namespace Pelroria
{
    [ComVisibleAttribute(false)]
    public class SubnetConverter
    {

        public static byte GetHostBits(IPAddress ipAddress, IPAddress subnet)
        {
            byte hostBits = 0;
            BitArray subnetBits = new BitArray(subnet.GetAddressBytes());
            for (int cnt = 0; cnt < subnetBits.Count; cnt++)
            {
                if (subnetBits[cnt] == false)
                    hostBits++;
            }

            // An all-zero mask counts 32, which is reported as 0, and GetSubnetAddress then
            // chooses the classful default.
            if (hostBits == 32)
                hostBits = 0;
            return hostBits;
        }

        public static IPAddress GetSubnetAddress(IPAddress ipAddress, int subnetBits)
        {
            long subnetMask;

            if (subnetBits > 0 && subnetBits < 32)
            {
                // fill subnet mask with all high bits
                subnetMask = 0xFFFFFFFF;

                for (int nBit = 0; nBit < subnetBits; nBit++)
                {
                    // Clears host bits from the last octet backward; IPAddress(long) takes the
                    // lowest byte as the first octet, so byte index 3 is the fourth octet. With 12
                    // host bits, all of octet four and the low four bits of octet three are
                    // cleared, giving 255.255.240.0.
                    int byteIndex = (31 - nBit) / 8;

                    // calculate bit position within byte 0 - 7
                    int bitIndex = nBit & 0x7;

                    // calculate bit position within long
                    int bitPos = 8 * byteIndex + bitIndex;

                    subnetMask &= ~(1 << bitPos);
                }
            }
            else
            {
                byte[] ipAddr = ipAddress.GetAddressBytes();
                if ((ipAddr[0] & 0xC0) == 0xC0)
                    subnetMask = 0x00FFFFFF;
                else
                    if ((ipAddr[0] & 0x80) == 0x80)
                        subnetMask = 0x0000FFFF;
                    else
                        subnetMask = 0x000000FF;
            }

            return new IPAddress(subnetMask);
        }

    }
}
