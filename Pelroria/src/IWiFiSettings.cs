/*
 * Defines the Wi-Fi device kinds, the byte-valued mode and region codes, and the settings each
 * found device exposes, some writable and some read-only.
 */
using System.Net;

namespace Pelroria
{
    public enum WiFiDeviceType
    {
        Lantronix,
        TICC3200,
    };

    /// <summary>
    /// Backed by a byte, so a mode casts directly to or from one byte; the value 0x01 has no name
    /// here.
    /// </summary>
    public enum DeviceMode : byte
    {
        Station = 0x00,
        AccessPoint = 0x02,
        Reserved = 0x03,
    }

    public enum AccessPointRegion : byte
    {
        US = 0x00,
        JP = 0x01,
        EU = 0x02,
        Invalid = 0x03,
    }

    public interface IWiFiSettings
    {
        WiFiDeviceType WiFiDeviceType { get; }

        string DeviceName { get; set; }
        IPAddress IPAddress { get; set; }
        string HardwareAddress { get; set; }
        string FirmwareVersion { get; }
        uint OEMID { get; }
        OnlineStatus OnlineStatus { get; set; }
    }
}
