/*
 * Opens an RP1210 connection to the given vendor's adapter, asks which wireless module it carries,
 * and returns a device object of the matching kind with fresh default settings. The connection
 * exists only inside the using block, so it is disposed before the device is returned, and the
 * device is built from the vendor id alone rather than from this connection. A failed connect or
 * command becomes an ApplicationException that carries the vendor's error text.
 */
using System;
using Pelroria.RP1210.Communication;

namespace Pelroria
{
    #region USBDeviceFactory
	
	public static class UsbDeviceFactory
	{
		public static IDevice GetAttachedUsbDevice(string rp1210VendorId, DeviceFinder deviceFinder)
		{
            if (rp1210VendorId == null) throw new ArgumentNullException("rp1210VendorId");

			IDevice device = null;
            using (var rp1210 = new RP1210Impl(rp1210VendorId))
			{
				var nRet = rp1210.Connect(98, "WIRELESS_CONFIG");
				// Connect returns either a client id in 0-127 or an error code, so any value
				// outside that range is treated as a failure, including ErrLoadingLibrary (-1).
				if (nRet < 0 || nRet >= 128) // RP1210 error codes
				{
					var errorMsg = GetRp1210ErrorText(rp1210, nRet);
					throw new ApplicationException(String.Format("Failed to connect to the device via USB.\n\nError: ({0}) {1}", nRet, errorMsg));
				}

				var commandRequest = new byte[] { 0x32 }; // CMND_WIRELESS_MODULE_TYPE
				// The switch below reads the module type from commandRequest[0] after this call,
				// so the array passed by ref carries both the request byte and the reply.
				nRet = rp1210.SendCommand(RP1210SendCommands.GetWlanModuleType, ref commandRequest, Convert.ToInt16(commandRequest.Length));
				if (nRet != 0)
				{
					var errorMsg = GetRp1210ErrorText(rp1210, nRet);
					throw new ApplicationException(String.Format("Failed to reset wireless module type.\n\nError: ({0}) {1}", nRet, errorMsg));
				}

				switch(commandRequest[0])
				{
					case 0x01: //Lantronix
						device = new LantronixRp1210Device(rp1210VendorId, new LantronixSettings());
						break;
					case 0x02: //TI CC3200
						device = new TICC3200Rp1210Device(rp1210VendorId, new TICC3200Settings());
						break;
					case 0xff: //Lantronix
						device = new LantronixRp1210Device(rp1210VendorId, new LantronixSettings());
						break;
					default:
						throw new ApplicationException(String.Format("Received invalid wireless module type value ({0})", commandRequest[0]));
				}
			}

			return device;
		}

        private static string GetRp1210ErrorText(RP1210Impl rp1210, short nErrCode)
        {
            // The message is written into a preallocated string of 2048 NUL characters passed by
            // ref, and that string is returned untrimmed.
            string str = new string(Convert.ToChar(0), 2048);
            rp1210.GetErrorMsg(nErrCode, ref str);
            return str;
        }
    }
    #endregion
}
