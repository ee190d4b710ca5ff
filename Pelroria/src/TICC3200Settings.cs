/*
 * Holds the Wi-Fi settings of a TI CC3200 device and converts them to and from two binary layouts.
 * Parse reads a short identity block (hardware address, firmware version, OEM id and device name)
 * and marks the device online. LoadConfiguration and SaveConfiguration read and write the full
 * configuration record, which TICC3200Rp1210Device passes to and from the adapter. All these
 * methods work on the same private fields, so a device name set by Parse goes out in the next
 * SaveConfiguration. The OEM id and firmware version are set only by Parse, and the domain name
 * only by LoadConfiguration.
 */
using System;
using System.ComponentModel;
using System.Drawing.Design;
using System.IO;
using System.Net;
using Pelroria.Network;

namespace Pelroria
{
    /// <summary>
    /// WiFi Setings for devices built using TI CC3200 technology.
    /// </summary>
    public class TICC3200Settings : IWiFiSettings
    {
        /// <summary>
        /// Only the non-string fields get values here. The device name, SSIDs, domain name,
        /// encryption keys, hardware address and adapter info stay null until Parse,
        /// LoadConfiguration or a setter fills them, and the device mode keeps its enum's zero
        /// value. The zero addresses make SaveConfiguration write four zero bytes for each IP.
        /// </summary>
        public TICC3200Settings()
        {
            this._actualIpAddress = new IPAddress(0);
            this._accessPointCountryCode = AccessPointRegion.US;
            this._accessPointChannel = 6;
            this._accessPointIpAddress = new IPAddress(0);
            this._accessPointDhcpStartIpAddress = new IPAddress(0);
            this._accessPointDhcpLastIpAddress = new IPAddress(0);
            // This is 86400 seconds, held as a 32-bit value; SaveConfiguration writes it
            // little-endian as 80 51 01 00.
            this._accessPointDhcpLeaseTime = 24 * 60 * 60;  // 1 day
            this._stationEnableDhcp = true;
            // SaveConfiguration copies these four raw bytes into the record as they stand.
            // LoadConfiguration replaces the array with the four bytes it reads, and no property
            // exposes it.
            this._stationConnectionPolicy = new byte[] { 0x1, 0x0, 0x0, 0x0 };
            this._stationIpAddress = new IPAddress(0);
            this._stationSubnetMask = new IPAddress(0);
            this._stationGatewayIpAddress = new IPAddress(0);
            this._stationDnsServerIpAddress = new IPAddress(0);
            this._onlineStatus = OnlineStatus.Unreachable;
            // The WEP key types are not set here and stay zero, so until they change,
            // SaveConfiguration treats both keys as hex strings rather than text.
            this._accessPointSecuritySuite = 0;
            this._stationSecuritySuite = 0;
            // Don't reset back to default settings when creating this struct.
            // we will only do this via a button on the GUI
            this._resetToDefaultSettings = false;
        }

        private string _deviceName;
        private IPAddress _actualIpAddress;
        private DeviceMode _deviceMode;
        private AccessPointRegion _accessPointCountryCode;
        private byte _accessPointChannel;
        private string _accessPointSsid;
        /// <summary>
        /// This field has no property. It only passes through: LoadConfiguration reads it and
        /// SaveConfiguration writes it back.
        /// </summary>
        private string _accessPointDomainName;
        private IPAddress _accessPointIpAddress;
        private IPAddress _accessPointDhcpStartIpAddress;
        private IPAddress _accessPointDhcpLastIpAddress;
        private uint _accessPointDhcpLeaseTime;
        private bool _stationEnableDhcp;
        private string _stationSsid;
        private byte[] _stationConnectionPolicy;
        private IPAddress _stationIpAddress;
        private IPAddress _stationSubnetMask;
        private IPAddress _stationGatewayIpAddress;
        private IPAddress _stationDnsServerIpAddress;
        private string _hardwareAddress;
        private OnlineStatus _onlineStatus;
        private AdapterInfo _adapterInfo;
        private uint _oemid;
        private byte _accessPointSecuritySuite;
        private byte _accessPointWepKeyType;
        private string _accessPointEncryptionKey;
        private byte _stationSecuritySuite;
        private byte _stationWepKeyType;
        private string _stationEncryptionKey;
        /// <summary>
        /// Set only by Parse, which also combines both bytes into _firmwareVersion.
        /// </summary>
        private byte _firmwareVersionMajor;
        private byte _firmwareVersionMinor;
        private string _firmwareVersion;
        // should we reset back to default settings of the device
        private bool _resetToDefaultSettings;

        #region IWiFiSettings Members

        /// <summary>
        /// The type of WiFi device.
        /// </summary>
        [Browsable(false)]
        [Description("The type of WiFi device.")]
        public WiFiDeviceType WiFiDeviceType
        {
            get { return WiFiDeviceType.TICC3200; }
        }

        public string DeviceName
        {
            get
            {
                // An empty or null name is replaced in the field itself. After any read the field
                // holds "Unknown", and SaveConfiguration, which writes the field, sends that text.
                if (string.IsNullOrEmpty(_deviceName))
                {
                    _deviceName = "Unknown";
                }
                return _deviceName;
            }
            // The setter does no check; an empty value shows as "Unknown" on the next read.
            set { this._deviceName = value; }
        }

        [Browsable(false)]
        [Description("The actual network IP address of the device.")]
        public IPAddress IPAddress
        {
            get { return this._actualIpAddress; }
            set { this._actualIpAddress = value; }
        }

        [Browsable(false)]
        [Description("The current device mode. Can be Access Point = 2 or Station Mode = 0")]
        public DeviceMode DeviceMode
        {
            get { return this._deviceMode; }
            set { this._deviceMode = value; }
        }
        public byte AccessPointChannel
        {
            get { return this._accessPointChannel; }
            set { this._accessPointChannel = value; }
        }
        public AccessPointRegion AccessPointCountryCode
        {
            get { return this._accessPointCountryCode; }
            set { this._accessPointCountryCode = value; }
        }
        public string AccessPointSSID
        {
            get { return this._accessPointSsid; }
            set { this._accessPointSsid = value; }
        }

        [Browsable(false)]
        [Description("The configured Access Point IP address.")]
        [DefaultValue(0)]
        public IPAddress AccessPointIpAddress
        {
            get { return this._accessPointIpAddress; }
            set { this._accessPointIpAddress = value; }
        }

        [Browsable(false)]
        [Description("The configured Access Point DHCP Start IP address.")]
        [DefaultValue(0)]
        public IPAddress AccessPointDhcpStartAddress
        {
            get { return this._accessPointDhcpStartIpAddress; }
            set { this._accessPointDhcpStartIpAddress = value; }
        }

        [Browsable(false)]
        [Description("The configured Access Point DHCP Last IP address.")]
        [DefaultValue(0)]
        public IPAddress AccessPointDhcpLastAddress
        {
            get { return this._accessPointDhcpLastIpAddress; }
            set { this._accessPointDhcpLastIpAddress = value; }
        }

        [Browsable(false)]
        [Description("The configured Access Point DHCP Lease Time in seconds.")]
        [DefaultValue(0)]
        public UInt32 AccessPointDhcpLeaseTime
        {
            get { return this._accessPointDhcpLeaseTime; }
            set { this._accessPointDhcpLeaseTime = value; }
        }

        public string StationSSID
        {
            get { return this._stationSsid; }
            set { this._stationSsid = value; }
        }

        public bool StationEnableDhcp
        {
            get { return this._stationEnableDhcp; }
            set { this._stationEnableDhcp = value; }
        }

        [Browsable(false)]
        [Description("The configured Station static IP address.")]
        [DefaultValue(0)]
        public IPAddress StationIpAddress
        {
            get { return this._stationIpAddress; }
            set { this._stationIpAddress = value; }
        }

        [Browsable(false)]
        public IPAddress StationSubnetMask
        {
            get { return this._stationSubnetMask; }
            set { this._stationSubnetMask = value; }
        }

        [Browsable(false)]
        [Description("The configured Station Gateway address.")]
        [DefaultValue(0)]
        public IPAddress StationGatewayIpAddress
        {
            get { return this._stationGatewayIpAddress; }
            set { this._stationGatewayIpAddress = value; }
        }

        [Browsable(false)]
        [Description("The configured Station DNS Server address.")]
        [DefaultValue(0)]
        public IPAddress StationDnsServerIpAddress
        {
            get { return this._stationDnsServerIpAddress; }
            set { this._stationDnsServerIpAddress = value; }
        }

        [Browsable(false)]
        [Description("The hardware address of the device. Also referred to as its Ethernet address or MAC address.")]
        public string HardwareAddress
        {
            // Upper-cases on every read without changing the stored text, and a null address stays
            // null through the null-conditional call. Text from Parse is already uppercase because
            // of the X2 format.
            get { return this._hardwareAddress?.ToUpper(); }
            set { this._hardwareAddress = value; }
        }
        /// <summary>
        /// Starts as Unreachable and becomes Online only in Parse.
        /// </summary>
        public OnlineStatus OnlineStatus
        {
            get { return this._onlineStatus; }
            set { this._onlineStatus = value; }
        }
        /// <summary>
        /// Parse resets this to null each time it reads an identity block.
        /// </summary>
        public AdapterInfo AdapterInfo
        {
            get { return this._adapterInfo; }
            set { this._adapterInfo = value; }
        }
        public UInt32 OEMID
        {
            get { return this._oemid; }
        }

        public byte AccessPointSecuritySuite
        {
            get { return _accessPointSecuritySuite; }
            set { this._accessPointSecuritySuite = value; }
        }

        public byte AccessPointWepKeyType
        {
            get { return this._accessPointWepKeyType; }
            set { this._accessPointWepKeyType = value; }
        }

        public string AccessPointEncryptionKey
        {
            get { return this._accessPointEncryptionKey; }
            set { this._accessPointEncryptionKey = value; }
        }

        public byte StationSecuritySuite
        {
            get { return this._stationSecuritySuite; }
            set { this._stationSecuritySuite = value; }
        }

        public byte StationWepKeyType
        {
            get { return this._stationWepKeyType; }
            set { this._stationWepKeyType = value; }
        }

        public string StationEncryptionKey
        {
            get { return this._stationEncryptionKey; }
            set { this._stationEncryptionKey = value; }
        }

        public string FirmwareVersion
        {
            get { return this._firmwareVersion; }
        }

        /// <summary>
        /// When true, TICC3200Rp1210Device.SetConfiguration sends the factory-default command
        /// instead of writing the record, and SaveConfiguration is not called.
        /// </summary>
        public bool ResetToDefaultSettings
        {
            get { return this._resetToDefaultSettings; }
            set { this._resetToDefaultSettings = value; }
        }

        /// <summary>
        /// Reads the block as two skipped bytes, six hardware-address bytes, the firmware major and
        /// minor bytes, a four-byte OEM id and a 33-byte device name. The reads are sequential, so
        /// a block that ends before byte 14 throws EndOfStreamException from the reader. Apart from
        /// these fields, only the IP address, online status and adapter info change.
        /// </summary>
        public void Parse(IPAddress ipaddr, Byte[] initdata)
        {
            this._adapterInfo = null;
            this._actualIpAddress = ipaddr;
            this._onlineStatus = OnlineStatus.Online;

            using (var reader = new BinaryReader(new System.IO.MemoryStream(initdata)))
            {
                reader.BaseStream.Position += 2; // skip unknown preamble bytes
                // Example: bytes 0A 1B 2C 3D 4E 5F give "0A-1B-2C-3D-4E-5F". The X2 format pads
                // each byte to two uppercase digits.
                this._hardwareAddress = string.Format("{0:X2}-{1:X2}-{2:X2}-{3:X2}-{4:X2}-{5:X2}", reader.ReadByte(), reader.ReadByte(), reader.ReadByte(), reader.ReadByte(), reader.ReadByte(), reader.ReadByte());
                this._firmwareVersionMajor = reader.ReadByte();  // index 8
                this._firmwareVersionMinor = reader.ReadByte();  // index 9
                // Example: major 1 and minor 12 give "1.12". The bytes print as decimal numbers
                // with no padding.
                this._firmwareVersion = string.Format("{0}.{1}", this._firmwareVersionMajor, this._firmwareVersionMinor);
                // BinaryReader reads the four bytes little-endian, so bytes 01 00 00 00 give an
                // OEM id of 1.
                this._oemid = reader.ReadUInt32();   // indes 10-13
                // The device name starts right after the OEM id, 33 bytes at offsets 14-46.
                this._deviceName = StreamHelper.ReadString(reader.BaseStream, 33 );  // index 14-47
            }
        }

        /// <summary>
        /// Reads a record from offset 0, with each field directly after the last, so the order of
        /// the reads is the layout.
        /// </summary>
        public void LoadConfiguration(Stream stream)
        {
            // The reader and the StreamHelper calls read from the same stream, so each field
            // starts where the previous read stopped. The reader is never disposed, which leaves
            // the stream open for the caller.
            BinaryReader reader = new BinaryReader(stream);
            // Seeking makes the read start at the record's first byte whatever position the caller
            // left. A stream just written by SaveConfiguration, which ends at the stream's end,
            // can be loaded without rewinding.
            stream.Seek(0, System.IO.SeekOrigin.Begin);
            byte deviceMode = reader.ReadByte();
            // Values at or above DeviceMode.Reserved fall back to AccessPoint.
            this._deviceMode = (DeviceMode)(deviceMode >= (byte)DeviceMode.Reserved ? (byte)DeviceMode.AccessPoint : deviceMode);
            this._deviceName = StreamHelper.ReadString( stream, 33 );  // index 14-47
            this._accessPointSsid = StreamHelper.ReadString( stream, 33 );  // 48-80
            byte countryCode = reader.ReadByte();
            // Country codes at or above AccessPointRegion.Invalid fall back to US.
            this._accessPointCountryCode = (AccessPointRegion)(countryCode >= (byte)AccessPointRegion.Invalid ? (byte)AccessPointRegion.US : countryCode);
            this._accessPointChannel = reader.ReadByte();
            this._accessPointSecuritySuite = reader.ReadByte();
            this._accessPointWepKeyType = reader.ReadByte();
            // For key type 1 the key is read as text and its length byte is skipped. Otherwise the
            // stored length says how many of the 65 bytes make up the key, shown as uppercase hex.
            if (this._accessPointWepKeyType == 1)
            {
                this._accessPointEncryptionKey = StreamHelper.ReadString( stream, 65 );  // 88-153
                stream.Position += 1;
            }
            else
            {
                var keyBytes = reader.ReadBytes(65);	// 88-153
                var len = reader.ReadByte();
                // Example: bytes 0x0A 0x1B with length 2 give "0A1B". A length over 65 throws.
                this._accessPointEncryptionKey = System.BitConverter.ToString(keyBytes, 0, len).Replace("-", "").ToUpper();  // no dash
            }

            this._accessPointIpAddress = new IPAddress(reader.ReadUInt32());  // 154 -157
            this._accessPointDomainName = StreamHelper.ReadString( stream, 25 );  // 158 - 182
            this._accessPointDhcpStartIpAddress = new IPAddress(reader.ReadUInt32());    // 183 - 186
            this._accessPointDhcpLastIpAddress = new IPAddress(reader.ReadUInt32());     // 187 - 190
            this._accessPointDhcpLeaseTime = reader.ReadUInt32();   // 191 - 194

            // Station Mode Configuration
            this._stationConnectionPolicy = reader.ReadBytes(4);    // 195 - 198
            // ReadBoolean treats any nonzero byte as true; SaveConfiguration writes 1 or 0.
            this._stationEnableDhcp = reader.ReadBoolean();     // 199

            // The station block runs address, gateway, DNS server, then subnet mask, which differs
            // from the order of the properties. SaveConfiguration writes the same order so the
            // record round-trips.
            this._stationIpAddress = new System.Net.IPAddress(reader.ReadUInt32()); // 200 - 203
            this._stationGatewayIpAddress = new System.Net.IPAddress(reader.ReadUInt32());  // 204 - 207
            this._stationDnsServerIpAddress = new System.Net.IPAddress(reader.ReadUInt32());
            this._stationSubnetMask = new System.Net.IPAddress(reader.ReadUInt32());    // 212-216, hack this is not in the spec doc, but seems to be where the netmask is.., before it was at 222 - 226
            this._stationSsid = StreamHelper.ReadString( stream, 33 );   // 217 - 249
            this._stationSecuritySuite = reader.ReadByte(); // 250
            this._stationWepKeyType = reader.ReadByte();    // 251
            if (_stationWepKeyType == 1)
            {
                this._stationEncryptionKey = StreamHelper.ReadString( stream, 65 );  // 252-316
                stream.Position += 1;
            }
            else
            {
                var keyBytes = reader.ReadBytes(65);	// 252-316
                var len = reader.ReadByte();
                // A length byte above 65 makes BitConverter throw here. By then every field read
                // so far has already been replaced.
                this._stationEncryptionKey = System.BitConverter.ToString(keyBytes, 0, len).Replace("-", "").ToUpper();  // no dash
            }
        }

        /// <summary>
        /// Writes the record in the same field order that LoadConfiguration reads. Any existing
        /// content from the current position is zeroed first.
        /// </summary>
        public void SaveConfiguration(Stream stream)
        {
            // The writer and the StreamHelper calls share the stream's position, so the write
            // order fixes the layout. SetConfiguration passes a new, empty MemoryStream: there the
            // zeroing loop does nothing and the stream grows to the record's size.
            BinaryWriter writer = new System.IO.BinaryWriter(stream);
            // Zeroes from the current position to the end; the writes stay inside the stream, so
            // its length does not change.
            for (long i = stream.Position; i < stream.Length; i++)
            {
                stream.WriteByte(0);
            }
            // Writing restarts at byte 0, though the zeroing began at the caller's position. Bytes
            // before that position are overwritten by the record but not zeroed first.
            stream.Seek(0, System.IO.SeekOrigin.Begin);

            // Each enum is cast to one byte, matching the single ReadByte in LoadConfiguration.
            writer.Write((byte)this._deviceMode);
            StreamHelper.WriteString( stream, this._deviceName, 0, 33 );  // index 14-47
            StreamHelper.WriteString( stream, this._accessPointSsid, 0, 33 );   // 48-80

            writer.Write((byte)this._accessPointCountryCode);
            writer.Write(this._accessPointChannel);
            writer.Write(this._accessPointSecuritySuite);
            writer.Write(this._accessPointWepKeyType);
            if (this._accessPointWepKeyType == 1)
            {
                StreamHelper.WriteString( stream, this._accessPointEncryptionKey, 0, 65 );	// 110-174
                // The length byte is the text length, not counting the zero padding. A null key
                // throws here.
                writer.Write((byte)this._accessPointEncryptionKey.Length);
            }
            else
            {
                // Hex string needs to be converted to binary
                // Note: single byte HEX string must be padded with "0".
                byte[] arr = StringHelper.ConvertHexStringToBin(this._accessPointEncryptionKey);
                StreamHelper.WriteBytes( stream, arr, 0, 65 );	// 110-174
                // The length byte counts the key bytes, half the hex digits. Example: "0A1B" gives
                // 2.
                writer.Write((byte)arr.Length);
            }

            writer.Write(BitConverter.ToUInt32(this._accessPointIpAddress.GetAddressBytes(), 0)); // 154 -157
            StreamHelper.WriteString( stream, this._accessPointDomainName, 0, 25 );	// 158 - 182
            writer.Write(BitConverter.ToUInt32(this._accessPointDhcpStartIpAddress.GetAddressBytes(), 0));	// 183 - 186
            writer.Write(BitConverter.ToUInt32(this._accessPointDhcpLastIpAddress.GetAddressBytes(), 0));	// 187 - 190
            writer.Write(this._accessPointDhcpLeaseTime);		// 191 - 194

            // Station Mode Configuration
            writer.Write(_stationConnectionPolicy);	// 195 - 198
            // A bool goes out as one byte, 1 or 0.
            writer.Write(this._stationEnableDhcp);	// 199

            writer.Write(BitConverter.ToUInt32(this._stationIpAddress.GetAddressBytes(), 0));	// 200 - 204
            writer.Write(BitConverter.ToUInt32(this._stationGatewayIpAddress.GetAddressBytes(), 0));	// 204 - 207
            writer.Write(BitConverter.ToUInt32(this._stationDnsServerIpAddress.GetAddressBytes(), 0));	// 208 - 211

            writer.Write(BitConverter.ToUInt32(this._stationSubnetMask.GetAddressBytes(), 0));	// 212-216, hack this netmask is not in the spec doc, but prevents csc 10.X from crashing!!! , before it was at 222 - 226
            StreamHelper.WriteString( stream, this._stationSsid, 0, 33 );	// 217 - 249
            writer.Write(this._stationSecuritySuite);	// 250
            writer.Write(this._stationWepKeyType);	// 251

            if (this._stationWepKeyType == 1)
            {
                StreamHelper.WriteString( stream, this._stationEncryptionKey, 0, 65 );	// 252-316
                writer.Write((byte)this._stationEncryptionKey.Length);
            }
            else
            {
                // Hex string needs to be converted to binary
                // Note: single byte HEX string must be padded with "0"
                byte[] arr = StringHelper.ConvertHexStringToBin(this._stationEncryptionKey);
                StreamHelper.WriteBytes( stream, arr, 0, 65 );	// 252-316
                // The length byte counts the converted key bytes, so "0A1B2C" writes 3.
                writer.Write((byte)arr.Length);
            }

            // Leaves the position at the end of the stream, not the end of the record; with a
            // longer stream, the zeroed tail lies between them. SetConfiguration rewinds before
            // copying the bytes out.
            stream.Seek(0, System.IO.SeekOrigin.End);
        }
        #endregion
    }
}
