/*
 * Wraps one NetworkInterface and reads its name, status, description, physical address, IPv4
 * address and mask on demand, so each read reflects the adapter's current state. Each reader
 * catches any exception and falls back to a default such as an empty string, Down or a zero
 * address, so callers get a value instead of an exception. IPAddress and Subnet both go through
 * Ipv4UniAddrInfo to choose the adapter's IPv4 entry. Equality and hashing use the formatted
 * hardware address, and Index is a position set by the caller that only ToString uses.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;

namespace Pelroria.Network
{
    public class AdapterInfo
    {
        NetworkInterface m_netInterface;
        /// <summary>
        /// Set by the caller; -1 means no position has been assigned yet.
        /// </summary>
        int m_index;

        /// <summary>
        /// Hold the result of the latest IPAddress or Subnet read; each get recomputes and
        /// overwrites them.
        /// </summary>
        System.Net.IPAddress m_ipAddress;
        System.Net.IPAddress m_subnetMask;

        public AdapterInfo(NetworkInterface ni)
        {
            m_netInterface = ni;
            m_index = -1;
        }

        public override bool Equals(object obj)
        {
            // Two adapters match when their formatted hardware addresses are equal, so adapters
            // whose address cannot be read both report the placeholder and compare equal.
            return ((AdapterInfo)obj).HardwareAddress == this.HardwareAddress;
        }

        public override int GetHashCode()
        {
            return this.HardwareAddress.GetHashCode();
        }

        public override string ToString()
        {
            // Produces "# " then the index, a colon, and the description, hardware address, IP and
            // mask separated by spaces; the index reads -1 until Index is set.
            return String.Format("# {0}: {1} {2} {3} {4}", this.m_index.ToString(), this.Description, this.HardwareAddress, this.IPAddress, Subnet);
        }

        #region Properties
        public NetworkInterface NetworkInterface
        {
            get { return m_netInterface; }
        }

        public string AdapterName
        {
            get 
            {
                // Any exception from the interface leaves the empty-string default in place.
                string adapName = String.Empty;

                try
                {
                    adapName = m_netInterface.Name;
                }
                catch
                {
                }

                return adapName;
            }
        }

        public OperationalStatus OperationalStatus
        {
            get
            {
                // Down is reported when the status can't be read, so a failed read looks like an
                // inactive adapter.
                OperationalStatus operStatus = OperationalStatus.Down;

                try
                {
                    operStatus = m_netInterface.OperationalStatus;
                }
                catch
                {
                }

                return operStatus;
            }
        }

        public string Description
        {
            get
            {
                string desc = String.Empty;

                try
                {
                    desc = m_netInterface.Description;
                }
                catch
                {
                }

                return desc;
            }
        }

        public string HardwareAddress
        {
            get
            {
                // Returned only if reading the address throws; it uses single zero digits, unlike
                // the two-digit form the formatting below produces.
                string hwAddress = "0-0-0-0-0-0";
                try
                {
                    var byteList = new List<byte>(m_netInterface.GetPhysicalAddress().GetAddressBytes());
                    // Each byte becomes two uppercase hex digits and the digits are joined with
                    // dashes, so bytes {0x0A, 0xFF} give "0A-FF".
                    var hexStringList = byteList.ConvertAll(ByteToHexString);         

                    hwAddress = string.Join("-", hexStringList.ToArray());
                }
                catch
                {
                }

                return hwAddress;
            }
        }

        private static string ByteToHexString(byte b)
        {
            // X02 pads to two uppercase digits, so 0x05 becomes "05".
            return string.Format("{0:X02}", b);
        }

        public IPAddress IPAddress
        {
            get
            {
                string strIP = "0.0.0.0";

                try
                {
                    strIP = this.Ipv4UniAddrInfo.Address.ToString();
                }
                catch
                {
                }

                // Parsed again on every get, so the value follows the adapter instead of being a
                // one-time snapshot.
                m_ipAddress = IPAddress.Parse(strIP);
                return m_ipAddress;
            }
        }

        public UnicastIPAddressInformation Ipv4UniAddrInfo
        {            
            get
            {                
                IPInterfaceProperties ipProp = m_netInterface.GetIPProperties();

                // Returns the first unicast entry whose text splits into four dot-separated parts,
                // which is IPv4 text; IPv6 text uses colons and is skipped.
                for (int addrInfo = 0; addrInfo < ipProp.UnicastAddresses.Count; addrInfo++)
                {
                    string[] ipParts = ipProp.UnicastAddresses[addrInfo].Address.ToString().Split(new char[] { '.' });
                    if (ipParts != null && ipParts.Length == 4)
                    {
                        return ipProp.UnicastAddresses[addrInfo];
                    }
                }
                // With no IPv4 entry this returns the first entry, which may be IPv6; with an
                // empty list the indexer throws, and IPAddress and Subnet catch that.
                return ipProp.UnicastAddresses[0];
            }
        }

        public int Index
        {
            get { return m_index; }
            set { this.m_index = value; }
        }

        public IPAddress Subnet
        {
            get
            {
                string strSubnet = "0.0.0.0";

                try
                {
                    strSubnet = this.Ipv4UniAddrInfo.IPv4Mask.ToString();
                }
                catch
                {

                }

                m_subnetMask = IPAddress.Parse(strSubnet);

                return m_subnetMask;
            }
        }
        #endregion
    }
}
