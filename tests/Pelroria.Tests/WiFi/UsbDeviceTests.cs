/*
 * Exercises module detection for the ADAPTER and ADAPTERTI vendor names, the read, edit, write and
 * read-back cycle for each module, and a repeat save of the ADAPTERTI settings record. The two
 * read helpers build a device with empty settings and call GetConfiguration to fill them. Each
 * write test edits those settings, hands them to a new device for SetConfiguration, reads again to
 * compare, then resets the module to its defaults.
 */
using System.ComponentModel;
using System.IO;
using System.Net;
using Xunit;

namespace Pelroria.Tests.WiFi
{
    /// <summary>
    /// The WiFi modules inside the adapter stand-in (stubs/rp1210): a Lantronix module behind
    /// ADAPTER.DLL, a TI CC3200 behind ADAPTERTI.DLL, each starting from its factory defaults.
    /// </summary>
    public class UsbDeviceTests
    {
        [Fact]
        public void DetectsTheModuleOfTheAttachedAdapter()
        {
            Assert.IsType<LantronixRp1210Device>(UsbDeviceFactory.GetAttachedUsbDevice("ADAPTER", null));
            Assert.IsType<TICC3200Rp1210Device>(UsbDeviceFactory.GetAttachedUsbDevice("ADAPTERTI", null));

            // An unknown vendor name yields no device and surfaces as a Win32Exception rather than
            // a null result.
            Assert.Throws<Win32Exception>(() => UsbDeviceFactory.GetAttachedUsbDevice("NO_SUCH_VENDOR", null));
        }

        private static LantronixSettings ReadLantronix()
        {
            var device = new LantronixRp1210Device("ADAPTER", new LantronixSettings());
            // Settings is read only after GetConfiguration, which is the call that loads the
            // module's values into it.
            device.GetConfiguration();
            return device.Settings;
        }

        [Fact]
        public void ReadsAndWritesTheLantronixModule()
        {
            var settings = ReadLantronix();
            Assert.Equal("00-20-4A-AD-A0-01", settings.HardwareAddress);
            Assert.Equal("ADAPTER-WIFI-01", settings.DeviceName);
            Assert.Equal(IPAddress.Parse("192.168.10.20"), settings.ConfiguredIpAddress);
            Assert.Equal(IPAddress.Parse("255.255.255.0"), settings.Subnet);
            Assert.Equal(IPAddress.Parse("192.168.10.1"), settings.GatewayAddress);
            Assert.Equal("WORKSHOP", settings.SSID);
            Assert.Equal(0x1234u, settings.OEMID);

            settings.DeviceName = "BAY-SEVEN-UNIT";
            settings.ConfiguredIpAddress = IPAddress.Parse("192.168.10.77");
            settings.Subnet = IPAddress.Parse("255.255.0.0");
            settings.SSID = "YARD-NET";
            settings.KeyType = 1;
            settings.EncryptionKey = "yard-passphrase";
            settings.EncryptionKeySettingsChanged = true;
            // A fresh device object is enough to write, so nothing from the reading device carries
            // over and only the settings object travels.
            new LantronixRp1210Device("ADAPTER", settings).SetConfiguration();

            var written = ReadLantronix();
            Assert.Equal(settings.DeviceName, written.DeviceName);
            Assert.Equal(settings.ConfiguredIpAddress, written.ConfiguredIpAddress);
            Assert.Equal(settings.Subnet, written.Subnet);
            Assert.Equal(settings.SSID, written.SSID);
            // Only the key type is compared here; the encryption key itself is not read back.
            Assert.Equal(settings.KeyType, written.KeyType);

            // Resetting restores the defaults that the first asserts expect, so a rerun starts
            // from the same values.
            written.ResetToDefaultSettings = true;
            new LantronixRp1210Device("ADAPTER", written).SetConfiguration();
            Assert.Equal("ADAPTER-WIFI-01", ReadLantronix().DeviceName);
        }

        private static TICC3200Settings ReadTi()
        {
            var device = new TICC3200Rp1210Device("ADAPTERTI", new TICC3200Settings());
            device.GetConfiguration();
            return device.Settings;
        }

        [Fact]
        public void ReadsAndWritesTheTiModule()
        {
            var settings = ReadTi();
            Assert.Equal(DeviceMode.AccessPoint, settings.DeviceMode);
            Assert.Equal("TI-ADAPTER-01", settings.DeviceName);
            Assert.Equal("TI-ADAPTER-AP", settings.AccessPointSSID);
            Assert.Equal(IPAddress.Parse("192.168.1.1"), settings.AccessPointIpAddress);
            Assert.Equal("apkey12345", settings.AccessPointEncryptionKey);
            Assert.Equal("WORKSHOP", settings.StationSSID);
            Assert.Equal(IPAddress.Parse("192.168.20.50"), settings.StationIpAddress);
            Assert.Equal("A1B2C3D4E5", settings.StationEncryptionKey);

            // After the switch to Station, both the access-point fields and the station fields are
            // still written and read back.
            settings.DeviceMode = DeviceMode.Station;
            settings.DeviceName = "TI-BAY-SEVEN";
            settings.AccessPointSSID = "BAY-SEVEN-AP";
            settings.AccessPointEncryptionKey = "bay-seven-key";
            settings.StationSSID = "YARD-NET";
            settings.StationIpAddress = IPAddress.Parse("192.168.20.77");
            settings.StationWepKeyType = 0;
            settings.StationEncryptionKey = "0badcafe";
            new TICC3200Rp1210Device("ADAPTERTI", settings).SetConfiguration();

            var written = ReadTi();
            Assert.Equal(DeviceMode.Station, written.DeviceMode);
            Assert.Equal(settings.DeviceName, written.DeviceName);
            Assert.Equal(settings.AccessPointSSID, written.AccessPointSSID);
            Assert.Equal(settings.AccessPointEncryptionKey, written.AccessPointEncryptionKey);
            Assert.Equal(settings.StationSSID, written.StationSSID);
            Assert.Equal(settings.StationIpAddress, written.StationIpAddress);
            // The module reports the station key in upper case, so "0badcafe" reads back as
            // "0BADCAFE".
            Assert.Equal(settings.StationEncryptionKey.ToUpper(), written.StationEncryptionKey);

            written.ResetToDefaultSettings = true;
            new TICC3200Rp1210Device("ADAPTERTI", written).SetConfiguration();
            Assert.Equal("TI-ADAPTER-01", ReadTi().DeviceName);
        }

        [Fact]
        public void SavingTheTiRecordAgainRewritesTheSameStream()
        {
            var settings = ReadTi();
            var stream = new MemoryStream();
            settings.SaveConfiguration(stream);
            var record = stream.ToArray();

            // The first save left the position at the stream's end, so equal bytes show the second
            // save does not append a second record after it.
            settings.SaveConfiguration(stream);

            Assert.Equal(record, stream.ToArray());
        }
    }
}
