/*
 * Configures a Lantronix-based adapter in two ways. LantronixRp1210Device frames hex-text records
 * and sends them through an RP1210 driver connection, while LantronixSocketDevice exchanges binary
 * records over UDP with the device's IP address. Both work through a shared LantronixSettings
 * object: its LoadConfiguration methods consume the streams read back, and its SaveConfiguration
 * methods produce the bytes written. Each exchange is a request followed by a check of the reply's
 * header and response code, retried a fixed number of times. A failed exchange yields a null
 * stream or false, which the public methods turn into an "Unknown" device name, an offline status
 * or an exception.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Pelroria.RP1210.Communication;

namespace Pelroria
{
	#region LantronixRp1210Device

	/// <summary>
	/// Holds the settings for a Wired Lantronix device.
	/// </summary>
	public class LantronixRp1210Device : IDevice
	{
		#region Fields

        /// <summary>
        /// Vendor identifier given to each RP1210Impl this class opens; the constructor rejects
        /// null.
        /// </summary>
        private readonly string _rp1210VendorId;        

		#endregion

		#region Properties

		/// <summary>
		/// Source of the records that SetConfiguration writes and target that GetConfiguration
		/// fills; the constructor rejects null.
		/// </summary>
		public LantronixSettings Settings { get; private set; }

		#endregion

		#region Constructors

		public LantronixRp1210Device(string rp1210VendorId, LantronixSettings lantronixSettings)
		{
		    if (rp1210VendorId == null) throw new ArgumentNullException("rp1210VendorId");
			if (lantronixSettings == null) throw new ArgumentNullException("lantronixSettings");

		    _rp1210VendorId = rp1210VendorId;
			Settings = lantronixSettings;
		}

		#endregion

		#region Methods

		/// <summary>
		/// Connects, then either sends the factory-reset command and returns, or writes records 0,
		/// 3 and 8 in that order, plus record 9 when the encryption key settings changed. Each
		/// record is serialised to binary, converted to hex text by StreamConverter.BinToHex,
		/// wrapped in a frame and sent. The first record that is not acknowledged throws, so the
		/// records after it are not sent.
		/// </summary>
		public void SetConfiguration()
		{
            using (var rp1210 = new RP1210Impl(_rp1210VendorId))
            {
                Connect(rp1210);

                if (Settings.ResetToDefaultSettings)
                {
					ResetWirelessToFactoryDefaults(rp1210);
					return;
				}
				else
				{
					MemoryStream stream = new MemoryStream();
					MemoryStream hexStream = new MemoryStream();
					Settings.SaveConfiguration0(stream);

					StreamConverter converter = new StreamConverter();
					converter.BinToHex(hexStream, stream, 0);

					// Frame layout: six header bytes, the hex payload and one trailing byte, the
					// same checksum slot the read requests end with. The two-byte little-endian
					// length counts everything from index 3 on ('S', record number, 0x0d, payload
					// and trailing byte), hence hex length + 4. Example: 200 hex bytes give a
					// 207-byte array and a length of 204 = 0x00CC, so data[1] = 0xCC and data[2] =
					// 0x00.
					byte[] data = new byte[hexStream.Length + 7];
					data[0] = 0x3C; //Start of Message ('<')
					data[1] = (byte) ((byte) hexStream.Length + 4 & 0x00FF);
					data[2] = (byte) (((ushort) hexStream.Length + 4 & 0xFF00) >> 8); //Length
					data[3] = 0x53; //Record Header ('S')
					data[4] = 0x30; //Record number
					data[5] = 0x0d; //Response Code
					// Rewinds so the copy starts at the first hex byte, whatever position BinToHex
					// left the stream at; the payload lands at index 6, right after the header.
					hexStream.Seek(0, SeekOrigin.Begin);
					hexStream.Read(data, 6, (int) hexStream.Length);

					ByteHelper.AppendCheckSum(ref data, data.Length);

					if (SetConfigurationRecordUsb(rp1210, data) == false)
					{
						throw new Exception("Failed to write configuration record 0.");
					}

					// Records 3 and 8 repeat the same framing with fresh streams; only the Save
					// method and the record-number byte differ (0x33, then 0x38).
					stream = new MemoryStream();
					hexStream = new MemoryStream();
					Settings.SaveConfiguration3(stream);

					converter.BinToHex(hexStream, stream, 0);

					data = new byte[hexStream.Length + 7];
					data[0] = 0x3C; //Start of Message ('<')
					data[1] = (byte) ((byte) hexStream.Length + 4 & 0x00FF);
					data[2] = (byte) (((ushort) hexStream.Length + 4 & 0xFF00) >> 8); //Length
					data[3] = 0x53; //Record Header ('S')
					data[4] = 0x33; //Record number
					data[5] = 0x0d; //Response Code
					hexStream.Seek(0, SeekOrigin.Begin);
					hexStream.Read(data, 6, (int) hexStream.Length);

					ByteHelper.AppendCheckSum(ref data, data.Length);

					if (SetConfigurationRecordUsb(rp1210, data) == false)
					{
						throw new Exception("Failed to write configuration record 3.");
					}

					stream = new MemoryStream();
					hexStream = new MemoryStream();
					Settings.SaveConfiguration8(stream);

					converter.BinToHex(hexStream, stream, 0);

					data = new byte[hexStream.Length + 7];
					data[0] = 0x3C; //Start of Message ('<')
					data[1] = (byte) ((byte) hexStream.Length + 4 & 0x00FF);
					data[2] = (byte) (((ushort) hexStream.Length + 4 & 0xFF00) >> 8); //Length
					data[3] = 0x53; //Record Header ('S')
					data[4] = 0x38; //Record number
					data[5] = 0x0d; //Response Code
					hexStream.Seek(0, SeekOrigin.Begin);
					hexStream.Read(data, 6, (int) hexStream.Length);

					ByteHelper.AppendCheckSum(ref data, data.Length);

					if (SetConfigurationRecordUsb(rp1210, data) == false)
					{
						throw new Exception("Failed to write configuration record 8.");
					}

					// Record 9 is sent only when EncryptionKeySettingsChanged is set, and only
					// after records 0, 3 and 8 were acknowledged.
					if (Settings.EncryptionKeySettingsChanged)
					{
						stream = new MemoryStream();
						hexStream = new MemoryStream();
						Settings.SaveConfiguration9(stream);

						converter.BinToHex(hexStream, stream, 0);

						data = new byte[hexStream.Length + 7];
						data[0] = 0x3C; //Start of Message ('<')
						data[1] = (byte) ((byte) hexStream.Length + 4 & 0x00FF);
						data[2] = (byte) (((ushort) hexStream.Length + 4 & 0xFF00) >> 8); //Length
						data[3] = 0x53; //Record Header ('S')
						data[4] = 0x39; //Record number
						data[5] = 0x0d; //Response Code
						hexStream.Seek(0, SeekOrigin.Begin);
						hexStream.Read(data, 6, (int) hexStream.Length);

						ByteHelper.AppendCheckSum(ref data, data.Length);

						if (SetConfigurationRecordUsb(rp1210, data) == false)
						{
							throw new Exception("Failed to write configuration record 9.");
						}
					}
				}

                Disconnect(rp1210);
            }
		}

        /// <summary>
        /// Sends one framed record and waits for an acknowledgement, trying up to three times. The
        /// request is copied into a 2048-byte buffer passed by ref, and the driver's reply is read
        /// back from that same buffer. A nonzero driver return shows an error dialog and moves on
        /// to the next attempt, so a persistent failure can show three dialogs. Any exception ends
        /// all attempts and returns false.
        /// </summary>
        private bool SetConfigurationRecordUsb(RP1210Impl rp1210, byte[] commandRequest)
        {            
            var responseBytes = new byte[2048];

            try
            {
                for (var iteration = 0; iteration < 3; iteration++)
                {
                    responseBytes.Initialize();

                    commandRequest.CopyTo(responseBytes, 0);

	                // The length passed is the request's length; GetConfigurationRecordUsb passes
	                // the whole buffer length instead.
	                var nRet = rp1210.SendCommand(RP1210SendCommands.GenericDriverCommand, ref responseBytes, (short) commandRequest.Length);
                    if(nRet != 0)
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
                        // The reply length is little-endian in bytes 1 and 2, as in the requests.
                        // Acceptance needs a fixed seven-byte acknowledgement: header 0x3D, length
                        // 7, 0x53 at index 3, then 0x0D, 0x0A, 0x30 and 0x3e at indexes 5 to 8.
                        // Byte 4 is not examined.
                        var header = responseBytes[0];
                        var nLen = (int)responseBytes[1];
                        nLen = nLen | (responseBytes[2] << 8);

                        if((header == 0x3D) && (nLen == 7) && (responseBytes[3] == 0x53) && (responseBytes[5] == 0x0D) && 
                            (responseBytes[6] == 0x0A) && (responseBytes[7] == 0x30) && (responseBytes[8] == 0x3e))
                        {
                            return true;
                        }
                    }
                }
            }
            catch 
            {
            }

            return false;
        }

		/// <summary>
		/// Connects, then reads five replies in a fixed order. First comes the 'G','M' request,
		/// whose first six stream bytes become HardwareAddress. Then records 0, 3, 4 and 8 follow,
		/// each passed to the matching LoadConfiguration method. A missing reply sets DeviceName to
		/// "Unknown" and throws, so later records are not read and values loaded earlier stay in
		/// Settings.
		/// </summary>
		public void GetConfiguration()
		{
            using (var rp1210 = new RP1210Impl(_rp1210VendorId))
            {
                Connect(rp1210);

                // The length 0x04 counts the bytes from index 3 to the end, the same hex length +
                // 4 rule SetConfiguration uses with an empty payload.
                var data = new byte[] { 0x3C, 0x04, 0x00, 0x47, 0x4D, 0x0D, 0x00 }; //Start of Message ('<')
	            //Count, 'G', 'M', carriage return and checksum

				ByteHelper.AppendCheckSum(ref data, data.Length);

				Stream stream = GetConfigurationRecordUsb(rp1210, data);
                if (stream == null)
                {
                    Settings.DeviceName = "Unknown";
                    throw new Exception("Failed to read the MAC Address.");
                }

                // Formats the bytes as uppercase hex pairs joined by dashes, e.g.
                // 0A-1B-2C-3D-4E-5F. If the stream holds fewer than six bytes, the unread entries
                // stay 0x00.
                byte[] macAddress = new byte[6];
                stream.Read(macAddress, 0, 6);
                Settings.HardwareAddress = string.Format("{0:X2}-{1:X2}-{2:X2}-{3:X2}-{4:X2}-{5:X2}", macAddress[0], macAddress[1], macAddress[2], macAddress[3], macAddress[4], macAddress[5]);

				data = new byte[] { 0x3C, 0x04, 0x00, 0x47, 0x30, 0x0D, 0x00 }; //Start of Message ('<')
				//Count, 'G', record number, carriage return and checksum

				ByteHelper.AppendCheckSum(ref data, data.Length);
                stream = GetConfigurationRecordUsb(rp1210, data);
                if (stream == null)
                {
                    Settings.DeviceName = "Unknown";
                    throw new Exception("Failed to read configuration record 0.");
                }
                Settings.LoadConfiguration0(stream);

				data = new byte[] { 0x3C, 0x04, 0x00, 0x47, 0x33, 0x0D, 0x00 }; //Start of Message ('<')
				//Count, 'G', record number, carriage return and checksum

				ByteHelper.AppendCheckSum(ref data, data.Length);
                stream = GetConfigurationRecordUsb(rp1210, data);
                if (stream == null)
                {
                    Settings.DeviceName = "Unknown";
                    throw new Exception("Failed to read configuration record 3.");
                }
                Settings.LoadConfiguration3(stream);

				data = new byte[] { 0x3C, 0x04, 0x00, 0x47, 0x34, 0x0D, 0x00 }; //Start of Message ('<')
				//Count, 'G', record number, carriage return and checksum

				ByteHelper.AppendCheckSum(ref data, data.Length);
                stream = GetConfigurationRecordUsb(rp1210, data);
                if (stream == null)
                {
                    Settings.DeviceName = "Unknown";
                    throw new Exception("Failed to read configuration record 4.");
                }
                Settings.LoadConfiguration4(stream);

				data = new byte[] { 0x3C, 0x04, 0x00, 0x47, 0x38, 0x0D, 0x00 }; //Start of Message ('<')
				//Count, 'G', record number, carriage return and checksum

				ByteHelper.AppendCheckSum(ref data, data.Length);
                stream = GetConfigurationRecordUsb(rp1210, data);
                if (stream == null)
                {
                    Settings.DeviceName = "Unknown";
                    throw new Exception("Failed to read configuration record 8.");
                }
                Settings.LoadConfiguration8(stream);
            }
        }

        /// <summary>
        /// Sends a read request and converts the matching reply into a binary stream, trying up to
        /// three times. A reply is used only when it starts with 0x3D and its little-endian length
        /// is 312, 324 or 26. The branch is picked by that length alone, not by which record was
        /// requested. Other lengths lead to the next attempt; after three attempts, or on any
        /// exception, the method returns null.
        /// </summary>
        private Stream GetConfigurationRecordUsb(RP1210Impl rp1210, byte[] commandRequest)
        {
            MemoryStream ret = null;
            byte[] responseBytes = new byte[2048];
            byte[] streamBytes = new byte[2048];

            try
            {
                for(int iteration = 0; iteration < 3; iteration++)
                {
                    responseBytes.Initialize();

                    commandRequest.CopyTo(responseBytes, 0);

	                var nRet = rp1210.SendCommand(RP1210SendCommands.GenericDriverCommand, ref responseBytes, (short)responseBytes.Length);
                    if(nRet != 0)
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
                        var nLen = (int)responseBytes[1];
                        nLen = nLen | (responseBytes[2] << 8);

                        if(responseBytes[0] == 0x3D)
                        {
                            switch (nLen)
                            {
                                case 312: //Record 0
                                case 324: //Record 8
                                case 26: //Record 3
                                    // msg views the reply from index 7 onward. Each field is
                                    // reached by advancing Position by a fixed count and then
                                    // reading a fixed number of hex characters.
                                    MemoryStream msg = new MemoryStream(responseBytes, 7, responseBytes.Length - 7, true, true);

                                    if(nLen == 312) //Case Record 0
                                    {
                                        // Record 0 reads 64 + 64 + 64 + 48 = 240 hex characters.
                                        // At two characters per byte these fill the 120-byte
                                        // non-resizable stream exactly. More output would make
                                        // Write throw, and the catch then returns null.
                                        ret = new MemoryStream(streamBytes, 0, 120, true, true);

                                        msg.Position += 9;
                                        byte[] buffer = StringHelper.ConvertHexStringToBin(StreamHelper.ReadString(msg, 64));
                                        ret.Write(buffer, 0, buffer.Length); //IP Address, Subnet, Gateway, DNS

                                        msg.Position += 13;
                                        buffer = StringHelper.ConvertHexStringToBin(StreamHelper.ReadString(msg, 64));
                                        ret.Write(buffer, 0, buffer.Length); //Server PIP Address, Subnet, Gateway, DNS

                                        msg.Position += 13;
                                        buffer = StringHelper.ConvertHexStringToBin(StreamHelper.ReadString(msg, 64));
                                        ret.Write(buffer, 0, buffer.Length); //Gateway IP Address, Subnet, Gateway, DNS

                                        msg.Position += 13;
                                        buffer = StringHelper.ConvertHexStringToBin(StreamHelper.ReadString(msg, 48));
                                        ret.Write(buffer, 0, buffer.Length); //Use DHCP and flags
                                    }
                                    else if(nLen == 324) //Case Record 8
                                    {
                                        // Record 8 reads 60 characters for the last field instead
                                        // of 48: 252 characters, or 126 bytes, again matching the
                                        // stream's capacity.
                                        ret = new MemoryStream(streamBytes, 0, 126, true, true);

                                        msg.Position += 9;
                                        byte[] buffer = StringHelper.ConvertHexStringToBin(StreamHelper.ReadString(msg, 64));
                                        ret.Write(buffer, 0, buffer.Length); //IP Address, Subnet, Gateway, DNS

                                        msg.Position += 13;
                                        buffer = StringHelper.ConvertHexStringToBin(StreamHelper.ReadString(msg, 64));
                                        ret.Write(buffer, 0, buffer.Length); //Server PIP Address, Subnet, Gateway, DNS

                                        msg.Position += 13;
                                        buffer = StringHelper.ConvertHexStringToBin(StreamHelper.ReadString(msg, 64));
                                        ret.Write(buffer, 0, buffer.Length); //Gateway IP Address, Subnet, Gateway, DNS

                                        msg.Position += 13;
                                        buffer = StringHelper.ConvertHexStringToBin(StreamHelper.ReadString(msg, 60));
                                        ret.Write(buffer, 0, buffer.Length); //Use DHCP and flags
                                    }
                                    else if(nLen == 26) //Case Record 3
                                    {
                                        // Removing the colons from 17 characters such as
                                        // 0A:1B:2C:3D:4E:5F leaves 12 hex digits, or six bytes.
                                        // The stream's length is still 126, so the bytes after the
                                        // sixth read back as zeros from the fresh streamBytes.
                                        ret = new MemoryStream(streamBytes, 0, 126, true, true);
                                        byte[] buffer = StringHelper.ConvertHexStringToBin(StreamHelper.ReadString(msg, 17).Replace(":", ""));
                                        ret.Write(buffer, 0, buffer.Length); //MAC Address
                                    }

                                    // Rewinds so the caller's Load method, or the MAC read, starts
                                    // at the first converted byte.
                                    if (ret != null) ret.Position = 0;
                                    return ret;
                            }
                        }
                    }
                }
            }
            catch 
            {
            }

            return null;
        }

        /// <summary>
        /// Sends the single byte 0xFE. No reply bytes are checked, only the driver's return value,
        /// and a nonzero value throws with the driver's error text.
        /// </summary>
        private void ResetWirelessToFactoryDefaults(RP1210Impl rp1210)
        {
            var commandRequest = new byte[] { 0xFE }; // CMND_FACTORY_DEFAULTS
            var nRet = rp1210.SendCommand(RP1210SendCommands.GenericDriverCommand, ref commandRequest, Convert.ToInt16(commandRequest.Length));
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
        private void Connect(RP1210Impl rp1210)
        {
            var nRet = rp1210.Connect(98, "WIRELESS_CONFIG");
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
        /// Passes a 2048-character string of NUL characters by ref for GetErrorMsg to fill, and
        /// returns it as received.
        /// </summary>
        private string GetRp1210ErrorText(RP1210Impl rp1210, short nErrCode)
        {
            string str = new string(Convert.ToChar(0), 2048);
            rp1210.GetErrorMsg(nErrCode, ref str);
            return str;
        }
        #endregion
    }
    #endregion

    #region LantronixSocketDevice

    /// <summary>
    /// Reads and writes configuration records over UDP, using one short-lived socket per record,
    /// which is taken from and released back to the DeviceFinder.
    /// </summary>
    [Serializable]
    [ComVisible(false)]
    public class LantronixSocketDevice : IDevice
    {
        #region Fields

        /// <summary>
        /// Device port that every request is sent to.
        /// </summary>
        private const int RemotePort = 30718;
        private readonly DeviceFinder _deviceFinder;        

        #endregion

        #region Properties

        public LantronixSettings Settings { get; private set; }

        #endregion

        #region Constructors

        public LantronixSocketDevice(LantronixSettings lantronixSettings, DeviceFinder finder)
		{    
            Settings = lantronixSettings;
            _deviceFinder = finder;
		}

	    #endregion

		#region Methods
        /// <summary>
        /// Queries records 0xF4, 0xE0, 0xE3, 0xE4 and 0xE8 in that order and hands each reply to
        /// the matching Load method. A missing reply does not stop the sequence: it sets DeviceName
        /// to "Unknown" and clears the online flag, so OnlineStatus becomes Online only when all
        /// five replies arrive. Because later failures overwrite DeviceName, a name loaded from
        /// 0xE3 is replaced if 0xE4 or 0xE8 then fails.
        /// </summary>
        public void GetConfiguration()
        {
            var online = true;

            var stream = GetConfigurationRecord(0xF4);
			if (stream == null)
			{
                online = false;
				Settings.DeviceName = "Unknown";
			}
			else
			{
				Settings.LoadConfigurationF4(stream);
			}

            stream = GetConfigurationRecord(0xE0);
            if (stream == null)
            {
                online = false;
                Settings.DeviceName = "Unknown";
            }
            else
            {
                Settings.LoadConfiguration0(stream);
            }

            stream = GetConfigurationRecord(0xE3);
            if (stream == null)
            {
                online = false;
                Settings.DeviceName = "Unknown";
            }
            else
            {
                Settings.LoadConfiguration3(stream);

                // Device Server can return a malformed device name on the DSTINFO command,
                // so protect against bad names here.
                if (Settings.DeviceName.StartsWith("Unknown", StringComparison.OrdinalIgnoreCase))
                {
                    Settings.DeviceName = "Unknown"; 
                }
            }

            stream = GetConfigurationRecord(0xE4);
            if (stream == null)
            {
                online = false;
                Settings.DeviceName = "Unknown";
            }
            else
            {
                Settings.LoadConfiguration4(stream);
            }

            stream = GetConfigurationRecord(0xe8);
            if (stream == null)
            {
                online = false;
                Settings.DeviceName = "Unknown";
            }
            else
            {
                Settings.LoadConfiguration8(stream);
            }

            if (online)
            {
                Settings.OnlineStatus = OnlineStatus.Online;
            }
            else
            {
                Settings.OnlineStatus = OnlineStatus.Unknown;
            }
		}

		/// <summary>
		/// Sends a four-byte request (three zeros, then the command) from a UDP socket on the
		/// adapter's address. It then waits for the reply whose fourth byte equals
		/// GetResponseCode(command); for example, 0xE0 expects 0xD0 and 0xF4 expects 0xF5. Timeouts
		/// and exceptions return null, and the finally block releases the socket on every path,
		/// including the early return.
		/// </summary>
		private Stream GetConfigurationRecord(byte command)
		{
            var socket = _deviceFinder.CreateUdpSocket(Settings.AdapterInfo.IPAddress, 0, false);
            try
            {
                EndPoint remoteEp = new IPEndPoint(Settings.IPAddress, RemotePort);

                byte[] sendBytes = { 0x00, 0x00, 0x00, command };
                var recordResponseCode = GetResponseCode(command);

                socket.SendTo(sendBytes, remoteEp);
                _deviceFinder.TraceBytes(sendBytes, "(" + (((IPEndPoint)remoteEp).Address) + ") Tx: ");

                // Socket.Poll takes microseconds, so each wait lasts two seconds.
                const int receivePollTime = 2 * 1000 * 1000;
                byte[] receivedBytesBuffered;
                int bytesReceived;

                // Replies of four bytes or less, or with another code at index 3, are traced and
                // skipped. The two-second wait restarts for each datagram, so only a silent
                // interval ends the loop with null.
                do
                {
                    if (!socket.Poll(receivePollTime, SelectMode.SelectRead))
                    {
                        return null;
                    }

                    receivedBytesBuffered = new byte[256];
                    EndPoint sendingEp = new IPEndPoint(IPAddress.Any, 0);
                    
                    bytesReceived = socket.ReceiveFrom(receivedBytesBuffered, ref sendingEp);
	                byte[] receivedBytes = new byte[bytesReceived];

                    for (var index = 0; index < bytesReceived; index++)
                    {
                        receivedBytes[index] = receivedBytesBuffered[index];
                    }

                    _deviceFinder.TraceBytes(receivedBytes, "(" + (((IPEndPoint)sendingEp).Address) + ") Rx: ");
                } while ((bytesReceived <= 4) || (receivedBytesBuffered[3] != recordResponseCode));

                // The stream skips the four header bytes and is read-only. For example, a 120-byte
                // reply gives a 116-byte stream starting at buffer index 4.
                return new MemoryStream(receivedBytesBuffered, 4, bytesReceived - 4,false, true);
            }
            catch
            {
                // ignored
            }
            finally
            {
                _deviceFinder.ReleaseSocket(socket);
            }

            return null;
        }

		/// <summary>
		/// Writes block 0 with command 0xC0 and the reset flag off, then block 3 with 0xC3 and the
		/// flag on. A failed block 0 throws before block 3 is sent. Records go out as raw binary,
		/// with no hex conversion, length field or checksum.
		/// </summary>
		public void SetConfiguration()
		{
			Stream stream = new MemoryStream();
            Settings.SaveConfiguration0(stream);

			if (SetConfigurationRecord(0xC0, stream, false) == false) //Block 0
			{
				throw new Exception("Failed to write configuration record 0.");
			}

			stream = new MemoryStream();
			Settings.SaveConfiguration3(stream);

			if (SetConfigurationRecord(0xC3, stream, true) == false) //Block 3
			{
				throw new Exception("Failed to write configuration record 3.");
			}
        }

		/// <summary>
		/// Builds a datagram of four header bytes plus the serialised record and sends it once. It
		/// then waits up to twice, five seconds each, for a reply of exactly four bytes carrying
		/// the expected code; for example, 0xC3 expects 0xB3. A reply of another size or code uses
		/// up one of the two waits. bReset puts 0x00 in byte 1; otherwise byte 1 is 0x01.
		/// </summary>
		private bool SetConfigurationRecord(byte command, Stream stream, bool bReset)
		{
            // The caller has just written to the stream, which leaves its position at the end.
            // Without this rewind, Read would copy nothing and the payload bytes would stay zero.
            stream.Position = 0;

            var socket = _deviceFinder.CreateUdpSocket(Settings.AdapterInfo.IPAddress, 0, false);
            try
            {
                EndPoint remoteEp = new IPEndPoint(Settings.IPAddress, RemotePort);

				byte[] sendBytes = new byte[4 + stream.Length];
                sendBytes[0] = 0x00;
                sendBytes[1] = (byte)(bReset ? 0x00 : 0x01);
                sendBytes[2] = 0x00;
				sendBytes[3] = command;
				stream.Read(sendBytes, 4, (int)stream.Length);

                var responseCode = GetResponseCode(command);

                socket.SendTo(sendBytes, remoteEp);
                
                const int timeoutInMicroSeconds = 5 * 1000 * 1000;

                for (var attempt = 0; attempt < 2; attempt++)
                {
                    if (socket.Poll(timeoutInMicroSeconds, SelectMode.SelectRead))
                    {
                        var receivedBytes = new byte[256];
                        EndPoint sendingEp = new IPEndPoint(IPAddress.Any, 0);
                        var bytesReceived = socket.ReceiveFrom(receivedBytes, ref sendingEp);

                        if ((bytesReceived == 4) && (receivedBytes[3] == responseCode))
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
            finally
            {
                _deviceFinder.ReleaseSocket(socket);
            }

            return false;
        }

		/// <summary>
		/// Maps a command to the code expected at index 3 of its reply. 0xFD is tested first
		/// because it also lies in the 0xF0–0xFF range, and it maps to 0xFB. Other 0xF0–0xFF
		/// commands add one (0xF4 gives 0xF5, and 0xFF gives 0x100, truncated to 0x00). Commands
		/// 0xE0–0xEF and 0xC0–0xCF subtract 0x10 (0xE8 gives 0xD8, 0xC0 gives 0xB0). Any other
		/// command gives 0.
		/// </summary>
		private byte GetResponseCode(byte command)
		{
            int responseCode = 0;
            if (command == 0xfd)
            {
                responseCode = 0xfb;
            }
            else if ((command >= 0xf0) && (command <= 0xff))
            {
                responseCode = command + 1;
            }
            else if ((command >= 0xe0) && (command <= 0xef))
            {
                responseCode = command - 0x10;
            }
			else if (command >= 0xC0 && command <= 0xCF)
			{
				responseCode = command - 0x10;
			}

			return (byte)responseCode;
		}
		#endregion
	}

	#endregion
}
