/*
 * Configures a TICC3200 Wi-Fi adapter through an RP1210 driver connection, reading and writing the
 * whole configuration as a single binary block. GetConfiguration sends a short read request and
 * passes the reply payload to TICC3200Settings.LoadConfiguration. SetConfiguration either sends
 * the factory-reset command or serialises the settings, frames them with 0x43, a little-endian
 * length and a checksum, and waits for an acknowledgement. Each exchange makes up to three
 * attempts and shows driver errors in a dialog. A null or false result becomes an exception in the
 * public methods.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;
using Pelroria.RP1210.Communication;

namespace Pelroria
{
    #region TICC3200Rp1210Device
    /// <summary>
    /// Holds the settings for a Wi-Fi CC3200 device.
    /// </summary>
    public class TICC3200Rp1210Device : IDevice
    {
        #region Fields

        /// <summary>
        /// Vendor identifier for each RP1210Impl this class opens; the constructor rejects null.
        /// </summary>
        private readonly string _rp1210VendorId;

        #endregion

        #region Properties

        public TICC3200Settings Settings { get; private set; }

        #endregion

        #region Constructors

        public TICC3200Rp1210Device(string rp1210VendorId, TICC3200Settings settings)
        {
            if (rp1210VendorId == null) throw new ArgumentNullException("rp1210VendorId");
            if (settings == null) throw new ArgumentNullException("settings");
            _rp1210VendorId = rp1210VendorId;
            Settings = settings;
        }
        #endregion

        #region Methods

        /// <summary>
        /// Connects with device id 98 and protocol "WIRELESS_CONFIG". It then either resets to
        /// factory defaults and returns, or writes the serialised settings as one framed block,
        /// throwing if that block is not acknowledged.
        /// </summary>
        public void SetConfiguration()
        {
            using (var rp1210 = new RP1210Impl(_rp1210VendorId))
            {
                Connect(rp1210, 98, "WIRELESS_CONFIG");

                if (Settings.ResetToDefaultSettings)
                {
                    ResetWirelessSettingsToFactoryDefaults(rp1210);
                    return;
                }
                else
                {
                    using (var stream = new MemoryStream())
                    {
                        //Convert our WiFi settings to proper byte stream
                        Settings.SaveConfiguration(stream);

                        //Copy the data to a byte array
                        var data = new byte[stream.Length + 4];
                        // The length is payload + 1, counting the payload and the trailing
                        // checksum byte. Example: a 300-byte payload gives a 304-byte array and a
                        // length of 301 = 0x012D, so data[1] = 0x2D and data[2] = 0x01.
                        data[0] = 0x43;
                        data[1] = (byte)((byte)stream.Length + 1 & 0x00FF);
                        data[2] = (byte)((((ushort)stream.Length + 1) & 0xFF00) >> 8);  //Length
                        // Rewinds after SaveConfiguration has written, so Read copies the payload
                        // from its first byte to index 3 onward.
                        stream.Seek(0, SeekOrigin.Begin);
                        stream.Read(data, 3, (int)stream.Length);

                        // Append the checksum
                        ByteHelper.AppendCheckSum(ref data, data.Length);

                        // Send the data to the adapter
                        if (SetConfigurationRecordUsb(rp1210, data) == false)
                        {
                            throw new Exception("Failed to write the WiFi configuration.");
                        }
                    }
                }

                Disconnect(rp1210);
            }
        }

        /// <summary>
        /// Reads the whole configuration with one request. On failure, DeviceName becomes "Unknown"
        /// and an exception is thrown before anything is loaded.
        /// </summary>
        public void GetConfiguration()
        {
            using (var rp1210 = new RP1210Impl(_rp1210VendorId))
            {
                Connect(rp1210, 98, "WIRELESS_CONFIG");

                // The length 0x01 counts only the final byte, following the same rule as the write
                // frame, where the length is payload + 1.
                var data = new byte[4] { 0x3C, 0x01, 0x00, 0x00 }; //Start of Message ('<')

                ByteHelper.AppendCheckSum(ref data, data.Length);
                var stream = GetConfigurationRecordUsb(rp1210, data);
                if (stream == null)
                {
                    Settings.DeviceName = "Unknown";
                    throw new Exception("Failed to read the WiFi configuration.");
                }


                //Start parsing the config into settings
                Settings.LoadConfiguration(stream);
            }
        }

        /// <summary>
        /// Sends the framed block up to three times, each time in a fresh 2048-byte buffer that
        /// carries the request in and the reply out. Success needs byte 0 = 0x0b, a little-endian
        /// length of at least 4, and byte 3 = 0x43, the value that opens the write frame. A nonzero
        /// driver return shows a dialog and moves on to the next attempt; an exception returns
        /// false at once.
        /// </summary>
        private bool SetConfigurationRecordUsb(RP1210Impl rp1210, byte[] commandRequest)
        {
            try
            {
                for (var iteration = 0; iteration < 3; iteration++)
                {
                    var responseBytes = new byte[2048];
                    commandRequest.CopyTo(responseBytes, 0);
                    var nRet = rp1210.SendCommand(RP1210SendCommands.GenericDriverCommand, ref responseBytes, (short)commandRequest.Length);
                    if (nRet != 0)
                    {
                        var errorMsg = GetRp1210ErrorText(rp1210, nRet);

                        if (String.IsNullOrEmpty(errorMsg))
                        {
                            errorMsg = "Generic RP1210 error sending a command to the adapter.";
                        }

                        var textForMessageBox = "There was an error sending a command to the adapter:\n\n";
                        textForMessageBox = string.Format("{0}({1}) {2}", textForMessageBox, nRet, errorMsg);

                        MessageBox.Show(textForMessageBox, "RP1210 Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }
                    else
                    {
                        var nLen = (int)responseBytes[2];
                        nLen = (nLen << 8) | responseBytes[1];

                        if ((responseBytes[0] == 0x0b) && (nLen >= 0x04) && (responseBytes[3] == 0x43))
                        {
                            return true;
                        }
                    }
                }
            }
            catch
            {
                // ignored
            }

            return false;
        }

        /// <summary>
        /// Sends the read request up to three times, passing the full buffer length. It accepts a
        /// reply starting with 0x3D whose little-endian length is at least 296. The nLen bytes
        /// after the three-byte header go into a stream of exactly nLen bytes, rewound for the
        /// caller; for example, a length of 300 copies responseBytes[3] through [302]. A length
        /// above 2045 would reach past the buffer, so Write throws and the catch returns null.
        /// </summary>
        private Stream GetConfigurationRecordUsb(RP1210Impl rp1210, byte[] commandRequest)
        {
            try
            {
                for (var iteration = 0; iteration < 3; iteration++)
                {
                    var responseBytes = new byte[2048];
                    commandRequest.CopyTo(responseBytes, 0);
                    var nRet = rp1210.SendCommand(RP1210SendCommands.GenericDriverCommand, ref responseBytes, (short)responseBytes.Length);
                    if (nRet != 0)
                    {
                        var errorMsg = GetRp1210ErrorText(rp1210, nRet);

                        if (String.IsNullOrEmpty(errorMsg))
                        {
                            errorMsg = "Generic RP1210 error sending a command to the adapter.";
                        }

                        var textForMessageBox = "There was an error sending a command to the adapter:\n\n";
                        textForMessageBox = string.Format("{0}({1}) {2}", textForMessageBox, nRet, errorMsg);

                        MessageBox.Show(textForMessageBox, "RP1210 Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }
                    else
                    {
                        var nLen = (int)responseBytes[2];
                        nLen = (nLen << 8) | responseBytes[1];

                        if ((responseBytes[0] == 0x3D) && (nLen >= 296))
                        {
                            var streamBytes = new byte[2048];
                            var ret = new MemoryStream(streamBytes, 0, nLen, true, true);
                            ret.Write(responseBytes, 3, nLen);
                            ret.Position = 0;
                            return ret;
                        }
                    }
                }
            }
            catch
            {
                // ignored
            }

            return null;
        }

        /// <summary>
        /// Sends the single byte 0xfe and checks only the driver's return value; a nonzero value
        /// throws with the driver's error text.
        /// </summary>
        private void ResetWirelessSettingsToFactoryDefaults(RP1210Impl rp1210)
        {
            var commandRequest = new byte[] { 0xfe }; // CMND_FACTORY_DEFAULTS
            short nRet = rp1210.SendCommand(RP1210SendCommands.GenericDriverCommand, ref commandRequest, Convert.ToInt16(commandRequest.Length));
            if (nRet != 0)
            {
                var errorMsg = GetRp1210ErrorText(rp1210, nRet);
                throw new ApplicationException(String.Format("Failed to reset wireless settings.\n\nError: ({0}) {1}", nRet, errorMsg));
            }
        }

        /// <summary>
        /// Return values 0 to 127 count as success; negative values, or 128 and above, throw with
        /// the driver's error text.
        /// </summary>
        private void Connect(RP1210Impl rp1210, short deviceId, string protocol)
        {
            var nRet = rp1210.Connect(deviceId, protocol);
            if (nRet < 0 || nRet >= 128) // RP1210 error codes
            {
                var errorMsg = GetRp1210ErrorText(rp1210, nRet);
                throw new ApplicationException(String.Format("Failed to connect to the device via USB.\n\nError: ({0}) {1}", nRet, errorMsg));
            }
        }

        private void Disconnect(RP1210Impl rp1210)
        {
            rp1210.Disconnect();
        }

        /// <summary>
        /// Passes a NUL-filled string of 2048 characters by ref for GetErrorMsg to fill, and
        /// returns it as received.
        /// </summary>
        private string GetRp1210ErrorText(RP1210Impl rp1210, short nErrCode)
        {
            var str = new string(Convert.ToChar(0), 2048);
            rp1210.GetErrorMsg(nErrCode, ref str);
            return str;
        }

        #endregion
    }

    #endregion
}
