/*
 * Holds a WiFi device's network and wireless settings and moves them between a discovery reply and
 * the device's binary setup records. Parse fills identity fields from the reply bytes. Each
 * LoadConfigurationN decodes one record stream, and for records 0, 3 and 8 it also keeps the raw
 * bytes so the matching SaveConfigurationN can copy them back and overwrite only the fields it
 * manages. The device name is split across records 0 and 3, so LoadConfiguration0 must run before
 * LoadConfiguration3, and each Save needs its Load first. SaveConfiguration9 builds its record
 * from scratch out of KeyType and EncryptionKey.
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
    /// WiFi Setings via UDP for devices built using Lantronix technology.
    /// </summary>
    public class LantronixSettings : IWiFiSettings
    {
        public LantronixSettings()
        {
            _actualIpAddress = new IPAddress(0);
            _configuredIpAddress = new IPAddress(0);
            _subnetMask = new IPAddress(0);
            _gatewayAddress = new IPAddress(0);
            _dnsServerAddress = new IPAddress(0);
            _onlineStatus = OnlineStatus.Unreachable;
            _encryptionKeySettingsChanged = false;
            _resetToDefaultSettings = false;
        }

        private IPAddress _actualIpAddress;
        private IPAddress _configuredIpAddress;
        private IPAddress _subnetMask;
        private IPAddress _gatewayAddress;
        private IPAddress _dnsServerAddress;
        private string _hardwareAddress;
        private OnlineStatus _onlineStatus;
        private AdapterInfo _adapterInfo;
        private string _extendedFirmwareVersion;
        private uint _oemid;
        private byte _countryCode;
        private byte _networkType;
        private byte _adhocChannel;
        private byte _securitySuite;
        private byte _authenticationMethod;
        private byte _pairwiseEncryptionMethod;
        private string _ssid;
        private byte _groupEncryptionMethod;
        private byte _keyType;
        private byte _wepTxKeyIndex;
        private string _encryptionKey;
        private string _deviceName;
        private string _firmwareType;
        private byte _firmwareVersionMajor;
        private byte _firmwareVersionMinor;
        private string _firmwareVersion;
        /// <summary>
        /// Raw copies of setup records 0, 3 and 8 as last loaded; the Save methods copy from them,
        /// so each Save depends on its Load having filled the array.
        /// </summary>
        private byte[] _setupRecord0;
        private byte[] _setupRecord3;
        private byte[] _setupRecord8;
        private bool _encryptionKeySettingsChanged;
        // should we reset back to default settings of the Lantronix device
        private bool _resetToDefaultSettings;

        #region IWiFiSettings Members

        /// <summary>
        /// The type of WiFi device.
        /// </summary>
        [Browsable(false)]
        [Description("The type of WiFi device.")]
        public WiFiDeviceType WiFiDeviceType
        {
            get { return WiFiDeviceType.Lantronix; }
        }

        [Browsable(false)]
        [Description("The actual network IP address of the device.")]
        public IPAddress IPAddress
        {
            get { return _actualIpAddress; }
            set { _actualIpAddress = value; }
        }

        [Browsable(false)]
        [Description("The configured network IP address of the device.")]
        [DefaultValue(0)]
        public IPAddress ConfiguredIpAddress
        {
            get { return _configuredIpAddress; }
            set { _configuredIpAddress = value; }
        }

        [Browsable(false)]
        [Description("The configured Gateway address of the device.")]
        [DefaultValue(0)]
        public IPAddress GatewayAddress
        {
            get { return _gatewayAddress; }
            set { _gatewayAddress = value; }
        }

        [Browsable(false)]
        public IPAddress Subnet
        {
            get { return _subnetMask; }
            set { _subnetMask = value; }
        }

        [Browsable(false)]
        [Description("The configured DNS Server address of the device.")]
        [DefaultValue(0)]
        public IPAddress DnsServerAddress
        {
            get { return _dnsServerAddress; }
            set { _dnsServerAddress = value; }
        }

        [Browsable(false)]
        [Description("The hardware address of the device. Also referred to as its Ethernet address or MAC address.")]
        public string HardwareAddress
        {
            // Null until Parse or the setter has assigned a value.
            get { return _hardwareAddress?.ToUpper(); }
            set { _hardwareAddress = value; }
        }
        /// <summary>
        /// A null or empty name is replaced by "Unknown" and that value is stored in the field, so
        /// a save that follows a read of this property writes "Unknown".
        /// </summary>
        public string DeviceName
        {
            get
            {
                if (string.IsNullOrEmpty(_deviceName))
                {
                    _deviceName = "Unknown";
                }
                return _deviceName;
            }
            set { _deviceName = value; }
        }
        public OnlineStatus OnlineStatus
        {
            get { return _onlineStatus; }
            set { _onlineStatus = value; }
        }
        /// <summary>
        /// Set only by LoadConfiguration4.
        /// </summary>
        public uint OEMID
        {
            get { return _oemid; }
        }
        /// <summary>
        /// Prefers the string from LoadConfigurationF4 and falls back to the major.minor string
        /// built by Parse.
        /// </summary>
        public string FirmwareVersion
        {
            get
            {
                if (string.IsNullOrEmpty(_extendedFirmwareVersion))
                {
                    return _firmwareVersion;
                }
                return _extendedFirmwareVersion;
            }
        }
        public byte Country
        {
            get { return _countryCode; }
        }
        public AdapterInfo AdapterInfo
        {
            get { return _adapterInfo; }
            set { _adapterInfo = value; }
        }

        public byte NetworkType
        {
            get { return _networkType; }
            set { _networkType = value; }
        }

        public byte AdhocChannel
        {
            get { return _adhocChannel; }
            set { _adhocChannel = value; }
        }

        public byte SecuritySuite
        {
            get { return _securitySuite; }
            set { _securitySuite = value; }
        }

        public byte AuthenticationMethod
        {
            get { return _authenticationMethod; }
            set { _authenticationMethod = value; }
        }

        public byte PairwiseEncryptionMethod
        {
            get { return _pairwiseEncryptionMethod; }
            set { _pairwiseEncryptionMethod = value; }
        }

        public String SSID
        {
            get { return _ssid; }
            set { _ssid = value; }
        }

        public byte GroupEncryptionMethod
        {
            get { return _groupEncryptionMethod; }
            set { _groupEncryptionMethod = value; }
        }

        public byte KeyType
        {
            get { return _keyType; }
            set { _keyType = value; }
        }

        public byte WepTxKeyIndex
        {
            get { return _wepTxKeyIndex; }
            set { _wepTxKeyIndex = value; }
        }

        public string EncryptionKey
        {
            get { return _encryptionKey; }
            set { _encryptionKey = value; }
        }

        public bool EncryptionKeySettingsChanged
        {
            get { return _encryptionKeySettingsChanged; }
            set { _encryptionKeySettingsChanged = value; }
        }

        public bool ResetToDefaultSettings
        {
            get { return _resetToDefaultSettings; }
            set { _resetToDefaultSettings = value; }
        }

        public void Parse(IPAddress ipaddr, byte[] initdata)
        {
            _adapterInfo = null;
            _actualIpAddress = ipaddr;
            _onlineStatus = OnlineStatus.Online;
            _configuredIpAddress = new IPAddress(0);
            _subnetMask = new IPAddress(0);
            _gatewayAddress = new IPAddress(0);
            _dnsServerAddress = new IPAddress(0);
            // Bytes 24 to 29 form the hardware address, e.g. 0A 1B 2C 3D 4E 5F becomes
            // "0A-1B-2C-3D-4E-5F".
            _hardwareAddress = string.Format("{0:X2}-{1:X2}-{2:X2}-{3:X2}-{4:X2}-{5:X2}", initdata[24], initdata[25], initdata[26], initdata[27], initdata[28], initdata[29]);
            _firmwareVersionMajor = initdata[7];
            _firmwareVersionMinor = initdata[6];
            // When the low nibble of the minor byte is zero the high nibble becomes the minor
            // number: 0x50 gives 5, so major 6 reads "6.5", while 0x53 stays 83.
            if ((_firmwareVersionMinor & 0x0f) == 0)
            {
                _firmwareVersionMinor = (byte)((_firmwareVersionMinor & 0xf0) >> 4);
            }
            _firmwareVersion = string.Format("{0}.{1}", _firmwareVersionMajor, _firmwareVersionMinor);
            _firmwareType = string.Format("{0}{1}", (char)initdata[8], (char)initdata[9]);
        }

        /// <summary>
        /// Reads up to 16 bytes of an ASCII string starting at offset 12 of the stream, stopping at
        /// the first zero byte.
        /// </summary>
        public void LoadConfigurationF4(Stream stream)
        {
            stream.Seek(0, SeekOrigin.Begin);
            // skip 12 bytes of unknown data
            stream.Position += 12;

            var tempBuffer = new byte[48];
            // read 16 bytes of a null terminated cstring
            int i = 0;
            for (; i < 16; i++)
            {
                tempBuffer[i] = (byte)stream.ReadByte();
                if (tempBuffer[i] == 00)
                {
                    break;
                }
            }

            // i counts the bytes before the terminator, so a leading zero gives an empty string
            // and 16 non-zero bytes give a 16-character string.
            if (i == 0)
            {
                _extendedFirmwareVersion = string.Empty;
            }
            else
            {
                _extendedFirmwareVersion = System.Text.Encoding.ASCII.GetString(tempBuffer, 0, i);
            }
        }

        /// <summary>
        /// After keeping a raw copy, rewinds and decodes by offset: the configured IP at 0, a
        /// netmask bit count at 6, the gateway at 12 and the first 8 name bytes at 112.
        /// </summary>
        public void LoadConfiguration0(Stream stream)
        {
            _setupRecord0 = new byte[stream.Length];
            BinaryReader reader = new BinaryReader(stream);
            reader.Read(_setupRecord0, 0, (int)stream.Length);

            stream.Seek(0, SeekOrigin.Begin);
            _configuredIpAddress = new IPAddress(reader.ReadUInt32());

            stream.Position += 2; // Channel (1), Connect Mode (1)	
            // Reserved(1), Netmask Bits(1): the byte is read as a netmask bit count and turned into
            // a mask together with the IP address.
            _subnetMask = SubnetConverter.GetSubnetAddress(_configuredIpAddress, reader.ReadByte());

            stream.Position += 5; // Reserved (1), Misc Options (1), TCP Keepalive (1), Flags(2)

            _gatewayAddress = new IPAddress(reader.ReadUInt32());

            stream.Position += 48;	// Telnet Password
            stream.Position += 48;	// Uport CLI Password

            _deviceName = StreamHelper.ReadString(stream, 8); // psu2 - The remaining bytes after 72
        }

        /// <summary>
        /// Writes the saved record 0 unchanged, then rewinds and overwrites only the IP, netmask
        /// byte, gateway and name at the offsets LoadConfiguration0 reads, so all skipped bytes
        /// keep their loaded values.
        /// </summary>
        public void SaveConfiguration0(Stream stream)
        {
            BinaryWriter writer = new BinaryWriter(stream);

            writer.Write(_setupRecord0, 0, _setupRecord0.Length);

            stream.Seek(0, SeekOrigin.Begin);
            // BitConverter packs the address bytes in machine order and BinaryWriter writes
            // little-endian, so on a little-endian host the bytes go out in their original order.
            writer.Write(BitConverter.ToUInt32(_configuredIpAddress.GetAddressBytes(), 0));

            stream.Position += 2;// Channel (1), Connect Mode (1)	
            // A missing mask is rebuilt from a zero bit count before its byte is written.
            if (_subnetMask == null)
            {
                _subnetMask = SubnetConverter.GetSubnetAddress(_configuredIpAddress, 0);
            }
            writer.Write(SubnetConverter.GetHostBits(_configuredIpAddress, _subnetMask));			// Reserved(1), Netmask Bits(1)

            stream.Position += 5; // Reserved (1), Misc Options (1), TCP Keepalive (1), Flags(2)

            // A null gateway is written as four zero bytes.
            if (_gatewayAddress == null)
            {
                writer.Write((uint)0);
            }
            else
            {
                writer.Write(BitConverter.ToUInt32(_gatewayAddress.GetAddressBytes(), 0));
            }

            stream.Position += 48;	// Telnet Password
            stream.Position += 48;	// Uport CLI Password

            // The name is split at 8 characters: this record takes the leading part, and
            // SaveConfiguration3 writes whatever follows index 8.
            StreamHelper.WriteString(stream, _deviceName, 0, 8); // psu2 - The remaining bytes after 72
        }

        /// <summary>
        /// Reads the DNS server at offset 88 and appends the 8 name bytes at offset 102 to the name
        /// already read from record 0.
        /// </summary>
        public void LoadConfiguration3(Stream stream)
        {
            _setupRecord3 = new byte[stream.Length];
            BinaryReader reader = new BinaryReader(stream);
            reader.Read(_setupRecord3, 0, (int)stream.Length);

            stream.Seek(0, SeekOrigin.Begin);

            stream.Position += 88; // bytes of 0
            _dnsServerAddress = new IPAddress(reader.ReadUInt32());
            stream.Position += 10; // bytes of 0	
            _deviceName = _deviceName + StreamHelper.ReadString(stream, 8); // psu2
            stream.Position += 25;	// bytes of 0
        }

        /// <summary>
        /// Mirrors LoadConfiguration3: copies the saved record, then patches the DNS address at 88
        /// and the name tail at 102.
        /// </summary>
        public void SaveConfiguration3(Stream stream)
        {
            stream.Write(_setupRecord3, 0, _setupRecord3.Length);

            stream.Seek(0, SeekOrigin.Begin);
            stream.Position += 88; // bytes of 0

            BinaryWriter writer = new BinaryWriter(stream);
            writer.Write(BitConverter.ToUInt32(_dnsServerAddress.GetAddressBytes(), 0));

            stream.Position += 10; // bytes of 0	
            string str = string.Empty;
            // Names of 8 characters or fewer write an empty tail; a 12-character name writes its
            // last 4 characters here.
            if (_deviceName.Length > 8)
            {
                str = _deviceName.Substring(8, _deviceName.Length - 8);
            }
            StreamHelper.WriteString(stream, str, 0, 8); // psu2

            // Leaves the stream positioned after the whole record rather than after the name
            // field.
            stream.Seek(0, SeekOrigin.End);
        }

        /// <summary>
        /// Reads from the current position without rewinding: a big-endian id from four bytes, e.g.
        /// 01 02 03 04 gives 0x01020304, then skips six bytes and takes the country code; no raw
        /// copy is kept.
        /// </summary>
        public void LoadConfiguration4(Stream stream)
        {
            BinaryReader binreader = new BinaryReader(stream);
            _oemid = (uint)binreader.ReadByte() << 24;
            _oemid |= (uint)binreader.ReadByte() << 16;
            _oemid |= (uint)binreader.ReadByte() << 8;
            _oemid |= binreader.ReadByte();

            stream.Position += 6;

            _countryCode = binreader.ReadByte();
        }

        /// <summary>
        /// Byte 1 holds the network type in bit 0 and the ad hoc channel in the high nibble; byte 2
        /// holds the security suite in bits 0-1, authentication in bits 2-4 and the pairwise cipher
        /// in bits 5-7.
        /// </summary>
        public void LoadConfiguration8(Stream stream)
        {
            _setupRecord8 = new byte[stream.Length];
            BinaryReader reader = new BinaryReader(stream);
            reader.Read(_setupRecord8, 0, (int)stream.Length);

            stream.Seek(0, SeekOrigin.Begin);
            stream.Position += 1;	// skip serverIP deprecation byte
            byte temp = reader.ReadByte();
            _networkType = (byte)(temp & 0x01);
            _adhocChannel = (byte)((temp & 0xF0) >> 4);
            // A channel nibble of 0 is read as channel 1.
            _adhocChannel = (_adhocChannel == 0) ? (byte)1 : _adhocChannel;
            temp = reader.ReadByte();
            _securitySuite = (byte)(temp & 3);
            // E.g. byte 0x6D (0110 1101) gives suite 1, authentication 3 and pairwise cipher 3.
            _authenticationMethod = (byte)((temp & 28) >> 2);
            _pairwiseEncryptionMethod = (byte)((temp & 224) >> 5);
            // The 33-byte SSID starts at offset 3; skipping the next 33 bytes puts the group
            // cipher at 69, a skipped byte at 70, the key type at 71 and the WEP key index at 72.
            _ssid = StreamHelper.ReadString(stream, 33);
            stream.Position += 33;
            _groupEncryptionMethod = reader.ReadByte();
            stream.Position += 1;
            _keyType = reader.ReadByte();
            _wepTxKeyIndex = reader.ReadByte();
        }

        /// <summary>
        /// Rebuilds record 8 from the current stream position in load order, taking the unmanaged
        /// bytes 0, 36-68, 70 and 74-125, plus bits 1-3 of byte 1, from the copy saved by
        /// LoadConfiguration8, which must hold at least 126 bytes.
        /// </summary>
        public void SaveConfiguration8(Stream stream)
        {
            stream.WriteByte(_setupRecord8[0]);	// serverIP deprecation byte
            // Network Types : Access Point (Infrastructure network) - 1, Adhoc - 0
            Byte byte1 = (byte)(_networkType & 0x01);

            // Preserve bits 1-3 of the original byte
            byte1 |= (byte)(_setupRecord8[1] & 0x0e);

            // Adhoc network only channels 1-11
            byte1 |= (byte)((_adhocChannel) << 4);

            // Pack Security Suite, Authenication Method, Pairwise Cipher
            Byte byte2 = (byte)(_securitySuite | (_authenticationMethod << 2) | (_pairwiseEncryptionMethod << 5));

            // E.g. network type 1, an original byte 1 of 0x06 and channel 6 give 0x01 | 0x06 |
            // 0x60 = 0x67.
            stream.WriteByte(byte1);
            stream.WriteByte(byte2);

            StreamHelper.WriteString(stream, _ssid, 0, 33);

            stream.Write(_setupRecord8, 36, 33);
            stream.WriteByte(_groupEncryptionMethod);
            stream.WriteByte(_setupRecord8[70]);
            stream.WriteByte(_keyType);
            stream.WriteByte(_wepTxKeyIndex);

            // Byte 73 is written as zero rather than copied from the saved record.
            stream.WriteByte(0);

            stream.Write(_setupRecord8, 74, 52);
        }

        /// <summary>
        /// Builds record 9 from scratch as 126 bytes of zeros, with the key field starting at
        /// offset 7 and up to 64 bytes long.
        /// </summary>
        public void SaveConfiguration9(Stream stream)
        {
            stream.SetLength(7 + 64 + 55);
            // Writes 126 zero bytes from the current position, clearing the whole record when the
            // stream starts at position 0.
            for (int i = 0; i < stream.Length; i++)
            {
                stream.WriteByte(0);
            }

            stream.Seek(0, SeekOrigin.Begin);
            stream.Position += 7;
            // Key type 1 stores the key as text; any other type passes it through
            // ConvertHexStringToBin and writes the resulting bytes.
            if (this.KeyType == 1)
            {
                StreamHelper.WriteString(stream, _encryptionKey, 0, 64);
            }
            else
            {
                // Hex string needs to be converted to binary
                // Note: single byte HEX string must be padded with "0"
                byte[] arr = StringHelper.ConvertHexStringToBin(_encryptionKey);
                StreamHelper.WriteBytes(stream, arr, 0, 64);
            }

            // Ends positioned after the 126-byte record.
            stream.Seek(0, SeekOrigin.End);
        }

        #endregion
    }
}
