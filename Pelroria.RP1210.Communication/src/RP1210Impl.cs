using System;
using System.Runtime.InteropServices;
using System.Threading;
using System.Text;

namespace Pelroria.RP1210.Communication
{
    /// <summary>
    /// Concrete implementation of the <see cref="IRP1210"/> interface. This class provides the solid
    /// implementation of all the capabilites provided by the RP1210 manual
    /// </summary>
    public class RP1210Impl : IRP1210, IDisposable
    {
        /// <summary>
        /// This class is the .Net implementation around loading unmanaged libraries. It provides
        /// access to the exposed functions in the given vendor's implementation.
        /// </summary>
        private UnmanagedDllLoader _mDll;

        #region Vendor Specific Overrides and Functions
        /// <summary>
        /// We grab this so we can do certain things in certain circumstances
        /// </summary>
        private readonly bool _bUseSoftingForCanStatistics;
        #endregion //VENDOR SPECIFIC OVERRIDES AND FUNCTIONS

        #region RP1210 Manual Functions
        /// <summary>
        /// This is the .Net interface of the RP1210 procedure declaration for client connect.
        /// For details please see the RP1210 manual. Here are some details:
        ///
        /// The RP1210_ClientConnect function must be the first function called by an application to an RP1210 DLL. Established connections for applications that share the same hardware device and protocol are returned the same client ID. In addition, when an application passes in a window handle, all established connections with the same device and protocol return that same window handle via the hWndNotify parameter. The function initializes an internal data structure that sets up a link (session) between the application and the hardware device. This data structure can be accessed by the application using the returned client ID value. All functions (except RP1210_ClientConnectEx) require a valid client ID. The window handle provided gets set to the client windows handle on return for status messaging. If the hWndClient parameter is set to NULL (or zero for Visual Basic applications) then the RP1210 DLL will create a hidden window that will act as the client window handle.
        /// </summary>
        /// <param name="hwnd">
        /// Handle of client (application) window. The hardware reports data, status, and errors
        /// back to the application by sending special Windows messages containing the data.
        /// Use NULL (or zero for VB) if the RP1210 DLL should create a hidden window.
        ///
        /// NOTE: If the application's Visual Basic 6.0 "Unattended" program property is set to True,then this parameter.must always be set to NULL or zero.
        /// </param>
        /// <param name="deviceId">
        /// Number for specific hardware device that should be used (1-16). This number is found
        /// in the device description section of the vendor's INI file.
        /// </param>
        /// <param name="protocol">Name of communication protocol (e.g., “J1708”, “J1939”, etc.). This must match
        /// the protocol name in the APPLICATIONS section of the vendor's INI file.</param>
        /// <param name="txBufferSize">Size of internal transmission buffers. Minimum is 16 and maximum is 128.The
        /// transmission buffer values must be equal to or a multiple of the hardware's transmit
        /// buffer size.Therefore,for best performance,use the value of the hardware's transmit
        /// buffer size. Note that some RP1210 implementations increase these values internally.</param>
        /// <param name="rxBufferSize">Size of internal receive buffers. Minimum is 16 and maximum is 512.The receive
        /// buffer values must be equal to or a multiple of the hardware's receive buffer size.
        /// Therefore,for best performance,use the value of the hardware's receive buffer size.
        /// Note that some RP1210 implementations increase these values internally.</param>
        /// <param name="packetizingIncomingMessages">
        /// Set to 1 when incoming messages should be packetized (J1939, J1708 protocol).
        /// When set to 0, incoming message transmits do not require the use of the
        /// fpchClientMessage RP1210_ReadMessage buffer. Refer to RP1210_ReadMessage
        /// documentation for details.
        /// </param>
        /// <returns>
        /// Returns a client ID,which is a value between 0 and 127,if the function connects
        /// successfully. If the function fails,it returns an error code. Refer to the Return
        /// Values section below for details. Keep track of the client ID,which must be used in
        /// subsequent calls back to the DLL. Established connections for applications that
        /// share the same hardware device and protocol are assigned the same client ID.
        /// </returns>
        internal delegate Int16 RP1210ClientConnectDelegate(
            IntPtr hwnd, Int16 deviceId, [MarshalAs(UnmanagedType.LPStr)] String protocol,
            Int32 txBufferSize, Int32 rxBufferSize, Int16 packetizingIncomingMessages);

        internal delegate Int16 RP1210ClientDisconnectDelegate(Int16 clientId);

        internal delegate Int16 RP1210GetErrorMsgDelegate(Int16 errorCode, 
            StringBuilder fpchDescription);
        internal delegate Int16 RP1210GetHardwareStatusDelegate(Int16 clientId,
            [In, Out, MarshalAs(UnmanagedType.LPArray)] Byte[] buffer, Int16 bufferSize, Int16 blockOnRequest);
        internal delegate Int16 RP1210GetLastErrorMsgDelegate(Int16 errorCode, ref Int32 subErrorCode,
            StringBuilder fpchDescription, Int16 clientId);
        internal delegate Int16 RP1210IoctlDelegate(Int16 clientId, UInt32 ioctlId, [In, Out] IntPtr pInput, [In, Out] IntPtr pOutput);
        internal delegate Int16 RP1210ReadDetailedVersionDelegate(Int16 clientId, StringBuilder fpchApiVersionInfo, StringBuilder fpchDllVersionInfo, StringBuilder fpchFirmwareVersionInfo);
        internal delegate Int16 RP1210ReadMessageDelegate(Int16 clientId, 
            [In, Out, MarshalAs(UnmanagedType.LPArray)] Byte[] message, Int16 bufferSize, Int16 blockOnRead);
        internal delegate void RP1210ReadVersionDelegate(StringBuilder fpchDllMajorVersion, StringBuilder fpchDllMinorVersion, StringBuilder fpchApiMajorVersion, StringBuilder fpchApiMinorVersion);
        internal delegate Int16 RP1210SendCommandDelegate(Int16 commandNumber, Int16 clientId, 
            [In, Out, MarshalAs(UnmanagedType.LPArray)] Byte[] buffer, Int16 size);
        internal delegate Int16 RP1210SendMessageDelegate(Int16 clientId, 
            [In, MarshalAs(UnmanagedType.LPArray)] Byte[] message, Int16 messageSize, Int16 notifyStatusOnTx, Int16 blockOnSend);

        internal delegate Int16 SOFTRP32ReadDatabusStatsDelegate(Int16 clientId, ref Int32 errorFrames, ref Single errorFramesPerSec, ref Single busLoadPercent, ref Single busLoadPeak);

        private RP1210ClientConnectDelegate _mFpConnect;

        private RP1210ClientDisconnectDelegate _mFpDisconnect;

        private RP1210GetErrorMsgDelegate _mFpGetErrorMsg;

        private RP1210GetLastErrorMsgDelegate _mFpGetLastErrorMsg;

        private RP1210GetHardwareStatusDelegate _mFpGetHardwareStatus;

        private RP1210ReadMessageDelegate _mFpReadMessage;

        private RP1210ReadVersionDelegate _mFpReadVersion;

        private RP1210ReadDetailedVersionDelegate _mFpReadDetailedVersion;

        private RP1210SendCommandDelegate _mFpSendCommand;

        private RP1210SendMessageDelegate _mFpSendMessage;

        private RP1210IoctlDelegate _mFpIoctl;

        private SOFTRP32ReadDatabusStatsDelegate _mFpReadDatabusStats;

        #endregion //RP1210 MANUAL FUNCTIONS

        #region Unmanaged Structures
        private struct SBYTE_ARRAY_GC
        {
            public UInt32 NumOfBytes;
            public IntPtr BytePtr;
        }

        private struct SCONFIG_LIST_GC
        {
            public UInt32 NumOfParams;
            public IntPtr ConfigPtr;
        }

        private struct SSTATUS_LIST_GC
        {
            public UInt32 NumOfParams;
            public IntPtr StatusPtr;
        }
        #endregion //UNMANAGED STRUCTURES

        #region Disposal
        private const int DisposedFlag = 1;

        private int _isDisposed;
        #endregion //DISPOSAL

        /// <summary>
        /// This is the one correct constructor for this class given the excellent
        /// design of the RP1210 specification specifically as regards to the client connect
        /// </summary>
        /// <param name="strVendor">The vendor's DLL name</param>
        public RP1210Impl(String strVendor)
        {
            //Don't bother with an invalid vendor id
            if (string.IsNullOrEmpty(strVendor))
            {
                throw new ArgumentNullException(strVendor);
            }
            // Until the vendor library loads and its exports resolve, ClientId holds
            // ErrLoadingLibrary. PopulateDelegates then changes it to NotConnected, so a
            // constructor that throws part way leaves the load-error value behind.
            ClientId = (Int16)RP1210ReturnStatus.ErrLoadingLibrary;
            Vendor = strVendor;

            // The extension check ignores case. "SOFTRP32" becomes "SOFTRP32.DLL", while
            // "softrp32.dll" is left as it is.
            String dllName = strVendor;
            if (!dllName.EndsWith(".DLL", StringComparison.InvariantCultureIgnoreCase))
            {
                dllName += ".DLL";
            }

            //Load the DLL in question.
            _mDll = new UnmanagedDllLoader(dllName);

            //Re-populate all the delegate's with this new instance of the DLL.
            PopulateDelegates();
            // This compares the vendor name exactly as the caller passed it. "SOFTRP32" matches,
            // but "SOFTRP32.DLL" does not, and then the generic Ioctl statistics path is used.
            if (Vendor.Equals("SOFTRP32", StringComparison.InvariantCultureIgnoreCase))
            {
                _bUseSoftingForCanStatistics = true;
            }
            if (_bUseSoftingForCanStatistics)
            {
                // The one-byte buffer holds 1 and is shared by both commands. They run before any
                // Connect, so ClientId is NotConnected here, and their return codes are ignored.
                Byte[] bArray = new Byte[1] {1};
                SendCommand(RP1210SendCommands.Non1939BusLoad, ref bArray, (Int16)bArray.Length);
                // Clear bus load peak
                SendCommand(RP1210SendCommands.Non1939BusLoadPeak, ref bArray, (Int16)bArray.Length);
            }
        }

        #region IDisposable Members
        /// <summary>
        /// Disconnects from the device and unloads the vendor's library.
        /// </summary>
        public void Dispose()
        {
            // Only the caller whose exchange returns 0 runs the disposal body. A later or
            // concurrent call gets DisposedFlag back and returns without doing anything.
            if (Interlocked.CompareExchange(ref _isDisposed, DisposedFlag, 0) == 0)
            {
                Dispose(true);
                GC.SuppressFinalize(this);
            }
        }

        /// <summary>
        /// This class has no finalizer, so disposal only happens through Dispose(); with false
        /// nothing is released.
        /// </summary>
        protected virtual void Dispose(bool bDisposeManagedObjectsAlso)
        {
            if (bDisposeManagedObjectsAlso)
            {
                // Disconnect has to come before Unload. Unload nulls the delegates, so the reverse
                // order would skip the native disconnect and leave the session open in the vendor
                // library.
                DisconnectImpl();
                Unload();
            }
        }

        private void CheckIfDisposed()
        {
            // The barrier makes a flag written by another thread's Dispose visible before this
            // read.
            Thread.MemoryBarrier();
            if (_isDisposed == DisposedFlag)
            {
                throw new ObjectDisposedException("This ReadEngine instance has been disposed.");
            }
        }

        private void Unload()
        {
            // After unloading, ClientId returns to the load-error value, so it matches an instance
            // whose library never loaded.
            ClientId = (Int16)RP1210ReturnStatus.ErrLoadingLibrary;
            _mFpConnect = null;
            _mFpDisconnect = null;
            _mFpSendMessage = null;
            _mFpReadMessage = null;
            _mFpSendCommand = null;
            _mFpReadVersion = null;
            _mFpReadDetailedVersion = null;
            _mFpGetErrorMsg = null;
            _mFpGetLastErrorMsg = null;
            _mFpGetHardwareStatus = null;
            _mFpIoctl = null;
            _mFpReadDatabusStats = null;
            // Unload can run more than once: the second time _mDll is already null and only the
            // field resets repeat.
            if (_mDll == null)
            {
                return;
            }
            _mDll.Dispose();
            _mDll = null;
        }
        #endregion //IDISPOSABLE MEMBERS

        #region IRP1210 Members

        /// <summary>
        /// True while a client connection is established
        /// </summary>
        public bool IsConnected { get; private set; }

        /// <summary>
        /// The client ID returned by the last successful connect
        /// </summary>
        public Int16 ClientId { get; private set; }

        /// <summary>
        /// The vendor's DLL name this instance was created with
        /// </summary>
        public String Vendor { get; private set; }

        /// <summary>
        /// Connect to an RP1210 instance using the default buffer sizes
        /// </summary>
        public Int16 Connect(Int16 deviceId, String protocol)
        {
            CheckIfDisposed();
            // Passing zero for both buffer sizes and a zero window handle leaves the buffer sizes
            // and the status window to the vendor library. Incoming packetizing is disabled.
            return Connect(IntPtr.Zero, deviceId, protocol, 0, 0,
                AppPacketizingStatus.Off);
        }

        /// <summary>
        /// Connect to an RP1210 instance using the given buffer sizes
        /// </summary>
        public Int16 Connect(Int16 deviceId, String protocol, Int32 txBufferSize, Int32 rxBufferSize)
        {
            // Same as above, but with caller-chosen buffer sizes. The documented ranges are 16-128
            // for transmit and 16-512 for receive, and no check is made here.
            CheckIfDisposed();
            return Connect(IntPtr.Zero, deviceId, protocol, txBufferSize, rxBufferSize,
                AppPacketizingStatus.Off);
        }

        /// <summary>
        /// Connect to an RP1210 instance
        /// </summary>
        /// <param name="hwnd">
        /// Handle of client (application) window. The hardware reports data, status, and errors
        /// back to the application by sending special Windows messages containing the data.
        /// Use NULL (or zero for VB) if the RP1210 DLL should create a hidden window.
        /// 
        /// NOTE: If the application's Visual Basic 6.0 "Unattended" program property is set to True,
        /// then this parameter.must always be set to NULL or zero.
        /// </param>
        /// <param name="deviceId">
        /// Number for specific hardware device that should be used (1-16). This number is found
        /// in the device description section of the vendor's INI file.
        /// </param>
        /// <param name="protocol">Name of communication protocol (e.g., “J1708”, “J1939”, etc.). 
        /// This must match the protocol name in the APPLICATIONS section of the vendor's INI file.</param>
        /// <param name="txBufferSize">Size of internal transmission buffers. Minimum is 16 and maximum is 128.</param>
        /// <param name="rxBufferSize">Size of internal receive buffers. Minimum is 16 and maximum is 512.</param>
        /// <param name="packetizingIncomingMessages">
        /// Off when incoming messages should not be packetized.
        /// On when incoming messages should be packetized.
        /// </param>
        /// <returns>
        /// Returns a client ID,which is a value between 0 and 127,if the function connects
        /// successfully. If the function fails,it returns an error code.
        /// </returns>
        public Int16 Connect
            (IntPtr hwnd, Int16 deviceId, String protocol, Int32 txBufferSize, Int32 rxBufferSize,
             AppPacketizingStatus packetizingIncomingMessages)
        {
            CheckIfDisposed();
            //Make sure this doesn't kill it
            if (IsConnected)
            {
                // A second Connect returns an error and leaves the existing ClientId and
                // IsConnected untouched.
                return (Int16) RP1210ReturnStatus.ErrAlreadyConnected;
            }
            //Unlike successful connects nothing should set this first
            Int16 nReturn = (Int16)RP1210ApiConstants.NotConnected;
            //Let's be realistic, Unless something changes this will always be the existing default value.
            ClientId = nReturn;
            // If RP1210_ClientConnect did not resolve, the result is NotConnected, not a vendor
            // code.
            if (_mFpConnect != null)
            {
                nReturn =
                    _mFpConnect
                        (hwnd, deviceId, protocol, txBufferSize, rxBufferSize, (Int16) packetizingIncomingMessages);
                //0-127 are the valid return values for any given connection
                if ((nReturn >= 0) && (nReturn <= 127))
                {
                    // Only the 0-127 range counts as a client ID. Any other value is returned to
                    // the caller as an error and ClientId stays NotConnected.
                    IsConnected = true;
                    ClientId = nReturn;
                }
            }

            return nReturn;
        }

        private Int16 DisconnectImpl()
        {
            //Well at least don't do anything that will make the vendor's product angry
            //Let it know that we're done talking to it.
            //However, if the DLL Load went really badly then also give up
            //gracefully.
            Int16 retVal = (Int16) RP1210ReturnStatus.ErrLoadingLibrary;
            // Without a resolved disconnect export this returns ErrLoadingLibrary and IsConnected
            // is left as it was.
            if (_mFpDisconnect != null)
            {
                try
                {
                    retVal = _mFpDisconnect(ClientId);
                }
                finally
                {
                    // This runs in finally, so local state is cleared even if the native call
                    // throws. After that, a later Connect is not refused as already connected.
                    IsConnected = false;
                    ClientId = (Int16)RP1210ApiConstants.NotConnected;
                }
            }

            return retVal;
        }

        /// <summary>
        /// Disconnects a connection instance of an RP1210 device library
        /// </summary>
        /// <returns>The vendor's return code</returns>
        public Int16 Disconnect()
        {
            CheckIfDisposed();
            return DisconnectImpl();
        }

        /// <summary>
        /// Sends a sequence of bytes representing an RP1210 Message on the bus.
        /// </summary>
        /// <param name="message">An array of bytes representing an RP1210 message</param>
        /// <param name="messageSize">The length of the buffer to send</param>
        /// <param name="notifyStatusOnTx">
        /// Tells the device under which circumstances it should notify the client 
        /// of device status. When 1 (TX_NOTIFY) is specified,  the DLL notifies the application that the 
        /// message was transmitted by sending a TX_COMPLETE message back to the application. When a 0 
        /// (DONT_NOTIFY) is specified, then no status is reported via a Windows message when the data is 
        /// transmitted.
        /// 
        /// The fpchClientMessage should always contain an echo of the message data that was transmitted to 
        /// the vehicle network. The echoed messages are read using RP1210_ReadMessage. The sending application 
        /// will receive an echoed message if notifyStatusOnTx is nonzero. When using VB, this must receive zero 
        /// because VB applications do not handle asynchronous communications. Instead, the sending 
        /// application should call RP1210_ReadMessage to get the echo.
        /// </param>
        /// <param name="blockOnSend">
        /// Set to BlockingIoOnBuffer if the DLL should wait until the hardware's buffer has room before 
        /// returning from this function call. Set to NonBlockingIo if the DLL should return immediately if the 
        /// buffer cannot take the message.
        /// </param>
        /// <returns>The vendor's return code</returns>
        public Int16 SendMessage
            (Byte[] message, Int16 messageSize, TransmitNotifyStatus notifyStatusOnTx, BlockStatus blockOnSend)
        {
            CheckIfDisposed();
            Int16 nReturn = (Int16) RP1210ReturnStatus.ErrLoadingLibrary;
            if (_mFpSendMessage != null)
            {
                // The message array is passed as it is. messageSize, not the array length, tells
                // the vendor how many bytes to send, so it must not exceed message.Length.
                nReturn = _mFpSendMessage(ClientId, message, messageSize, (Int16) notifyStatusOnTx, (Int16) blockOnSend);
            }

            return nReturn;
        }
        /// <summary>
        /// Reads an RP1210 message from the device and places the message in the reference to the buffer
        /// </summary>
        /// <param name="message">This will be populated with an array of bytes representing an RP1210 message</param>
        /// <param name="bufferSize">The length of the buffer to send</param>
        /// <param name="blockOnRead">
        /// Set to BlockingIoAndWait if the DLL should wait until its receive buffer is filled. Set to 
        /// NonBlockingIo if the DLL should fill its buffer without waiting. If blocking is used then the VB 
        /// application must allocate a byte array of length fpcMessageSize. (See below).
        /// </param>
        /// <returns>The vendor's return code</returns>
        public Int16 ReadMessage(ref Byte[] message, Int16 bufferSize,
                                 BlockStatus blockOnRead)
        {
            CheckIfDisposed();
            Int16 nReturn = (Int16)RP1210ReturnStatus.ErrLoadingLibrary;
            if (_mFpReadMessage != null)
            {
                // The native side writes into the array in place. bufferSize must not exceed
                // message.Length, and the return value is the vendor's byte count or error code.
                nReturn = _mFpReadMessage(ClientId, message, bufferSize, (Int16) blockOnRead);
            }

            return nReturn;
        }

        /// <summary>
        /// Allows the application to perform operations such as filtering or network management operations.
        /// </summary>
        /// <param name="commandNumber">
        /// The following command numbers are defined by the RP1210 API. 
        /// The list is as follows (Vendor implementations are shown in parentheses):
        /// 
        /// 0 - Sets blocking and nonblocking timeout. The send and read blocking timeout is specified in 
        /// milliseconds in the buffer parameter. (Global Command)
        /// 
        /// 3 - Performs a "pass all" filter reset. All hardware is set to the pass all state. (Global Command)
        /// 
        /// 17 - Performs a “discard all” filter reset. All messages received by the client application 
        /// will be passed by the DLL and sent to the hardware. (Global Command)
        /// 
        /// 31 - Gets number of messages in the receive queue. (Global Command)
        /// 
        /// 32 - Clears the hardware receive message buffer. (Global Command)
        ///  
        /// 34 - Sends buffer of ASCII characters to the hardware. This fuction is only valid for the 
        /// ReadOnly hardware. (Non-global Command)
        /// 
        /// 15 - Causes the hardware to stop communications to the network (As defined by the J1939 protocol). 
        /// (Global Command)
        /// 
        /// 16 - Sets echoing of transmitted messages to on or off. (Global Command)
        /// 
        /// 19 - Sets the hardware to Listen/Normal or Listen Only mode. (Global Command)
        /// 
        /// 30 - Sets protocol to J1939 or J1708. (Global Command)
        /// 
        /// 70 - Sets the J1939 default value for the fpchClientMessage buffer in RP1210_ReadMessage. 
        /// (Global Command)
        /// 
        /// 71 - Sets the J1939 RTS control character. (Global Command)
        /// 
        /// 338 - Fast Packet size for J1939 Fast Packet Transmit (VSR 4)(VCM-2, 3; NDC-232, DPA-3)
        /// 
        /// 303 - Turns on/off auto IFR timestamp generation. 0=off, 1=on. (Bosch Global Command)
        /// </param>
        /// <param name="buffer">Buffer containing data that some command numbers use.</param>
        /// <param name="size">Size of the buffer</param>
        /// <returns>
        /// The return values may be the global function error advisories (See RP1210_GetLastErrorMessage) 
        /// or either of the following:
        /// Zero (0) indicates no error.
        /// ERR_INVALID_COMMAND_NUM indicates that the hardware does not support this function.
        /// </returns>
        public Int16 SendCommand(RP1210SendCommands commandNumber, ref Byte[] buffer, Int16 size)
        {
            CheckIfDisposed();
            Int16 nReturn = (Int16)RP1210ReturnStatus.ErrLoadingLibrary;
            if (_mFpSendCommand != null)
            {
                // The enum value is cast to Int16 for the native call. ClientId is always the
                // current session, or NotConnected before Connect.
                nReturn = _mFpSendCommand((Int16)commandNumber, ClientId, buffer, size);
            }

            return nReturn;
        }

        /// <summary>
        /// This raw-number overload lets callers send command numbers that have no
        /// RP1210SendCommands member.
        /// </summary>
        public Int16 SendCommand(Int16 commandNumber, ref Byte[] buffer, Int16 size)
        {
            CheckIfDisposed();
            Int16 nReturn = (Int16)RP1210ReturnStatus.ErrLoadingLibrary;
            if (_mFpSendCommand != null)
            {
                nReturn = _mFpSendCommand(commandNumber, ClientId, buffer, size);
            }

            return nReturn;
        }

        /// <summary>
        /// Get the version of the RP1210 library.
        /// </summary>
        /// <remarks>Implementors must specify the length of the strings that are returned by the underlying call.</remarks>
        /// <param name="fpchDllMajorVersion">
        /// String to hold the DLL's major version. The application must make the string of type 
        /// String (or StringBuilder) with at least 80 characters.
        /// </param>
        /// <param name="fpchDllMinorVersion">
        /// String to hold the DLL's minor version. The application must make the string of type 
        /// String (or StringBuilder) with at least 80 characters.
        /// </param>
        /// <param name="fpchApiMajorVersion">
        /// String to hold the API's major version. The application must make the string of type 
        /// String (or StringBuilder) with at least 80 characters.
        /// </param>
        /// <param name="fpchApiMinorVersion">
        /// String to hold the API's minor version. The application must make the string of type 
        /// String (or StringBuilder) with at least 80 characters.
        /// </param>
        public void ReadVersion(
            ref String fpchDllMajorVersion, 
            ref String fpchDllMinorVersion, 
            ref String fpchApiMajorVersion,
            ref String fpchApiMinorVersion
            )
        {
            CheckIfDisposed();
            // A StringBuilder built from a string gets that string's length as its capacity.
            // Padding to 80 spaces makes each native buffer at least 80 characters. A null
            // argument throws here, before any native call.
            if (fpchDllMajorVersion.Length < 80)
            {
                fpchDllMajorVersion = new string(' ', 80);
            }
            if (fpchDllMinorVersion.Length < 80)
            {
                fpchDllMinorVersion = new string(' ', 80);
            }
            if (fpchApiMajorVersion.Length < 80)
            {
                fpchApiMajorVersion = new string(' ', 80);
            }
            if (fpchApiMinorVersion.Length < 80)
            {
                fpchApiMinorVersion = new string(' ', 80); 
            }
            if (_mFpReadVersion != null)
            {
                // The marshaler passes the builder as a writable ANSI buffer sized by its
                // capacity, and copies the text back up to the native terminator.
                var fpchDllMajorVersionSb = new StringBuilder(fpchDllMajorVersion);
                var fpchDllMinorVersionSb = new StringBuilder(fpchDllMinorVersion);
                var fpchApiMajorVersionSb = new StringBuilder(fpchApiMajorVersion);
                var fpchApiMinorVersionSb = new StringBuilder(fpchApiMinorVersion);
                _mFpReadVersion(
                    fpchDllMajorVersionSb, 
                    fpchDllMinorVersionSb, 
                    fpchApiMajorVersionSb,
                    fpchApiMinorVersionSb
                    );
                // Outputs are only replaced when the export resolved. Otherwise the callers get
                // back the 80-space padding, or their own longer strings.
                fpchDllMajorVersion = fpchDllMajorVersionSb.ToString();
                fpchDllMinorVersion = fpchDllMinorVersionSb.ToString();
                fpchApiMajorVersion = fpchApiMajorVersionSb.ToString();
                fpchApiMinorVersion = fpchApiMinorVersionSb.ToString();
            }
        }

        /// <summary>
        /// This function returns the major and minor revision numbers for the API.DLL, Vendor.DLL, and Vendor hardware.
        /// </summary>
        /// <remarks>Implementors must specify the length of the strings that are returned by the underlying call.</remarks>
        /// <param name="fpchApiVersionInfo">
        /// Pointer to the buffer for the API version information. The buffer must be at least 80 
        /// characters long. The following information is returned as a NULL terminated string:
        /// API COMPANY NAME MAJOR X.X
        /// API COMPANY NAME MINOR X.X
        /// </param>
        /// <param name="fpchDllVersionInfo">
        ///  Pointer to the buffer for the DLL version information. The buffer must be at least 80 characters 
        ///  long. The following information is returned as a NULL terminated string:
        /// DLL COMPANY NAME MAJOR X.X
        /// DLL COMPANY NAME MINOR X.X
        /// </param>
        /// <param name="fpchFirmwareVersionInfo">
        /// Pointer to the buffer for the vendor's hardware version information. The buffer must be at least 
        /// 80 characters long. This information returned is data about the hardware for which the RP1210_ReadDetailedVersion 
        /// was called. The line number calling this function requests specific vendor and type of hardware. 
        /// The RP1210_ReadDetailedVersion function doesn't recognize the vendor's hardware requirements and 
        /// therefore doesn't know what version information to pass back. Therefore,the information for this buffer 
        /// must be defined by the vendor. The following example for the Vendor-X DPA-3 or VCM-2 hardware shows 
        /// the Vendor's information returned as a NULL terminated string:
        /// VENDOR-X HEAD CPU REVISION X.X
        /// VENDOR-X KERNEL X.X
        /// VENDOR-X HEAD LOADBOOT X.X
        /// </param>
        /// <returns>RP1210 function error advisory</returns>
        public Int16 ReadDetailedVersion(ref String fpchApiVersionInfo, ref String fpchDllVersionInfo, ref String fpchFirmwareVersionInfo)
        {
            CheckIfDisposed();
            Int16 nReturn = (Int16)RP1210ReturnStatus.ErrLoadingLibrary;
            // Each of the three buffers gets the same 80-character minimum as ReadVersion. A null
            // string throws before the load-error code could be returned.
            if (fpchApiVersionInfo.Length < 80)
            {
                fpchApiVersionInfo = new string(' ', 80);
            }
            if (fpchDllVersionInfo.Length < 80)
            {
                fpchDllVersionInfo = new string(' ', 80);
            }
            if (fpchFirmwareVersionInfo.Length < 80)
            {
                fpchFirmwareVersionInfo = new string(' ', 80);
            }
            if (_mFpReadDetailedVersion != null)
            {
                var fpchApiVersionInfoSb = new StringBuilder(fpchApiVersionInfo);
                var fpchDllVersionInfoSb = new StringBuilder(fpchDllVersionInfo);
                var fpchFirmwareVersionInfoSb = new StringBuilder(fpchFirmwareVersionInfo);
                // Unlike ReadVersion, this call is scoped to the connection and returns a status.
                nReturn = _mFpReadDetailedVersion(ClientId, fpchApiVersionInfoSb, fpchDllVersionInfoSb, fpchFirmwareVersionInfoSb);
                fpchApiVersionInfo = fpchApiVersionInfoSb.ToString();
                fpchDllVersionInfo = fpchDllVersionInfoSb.ToString();
                fpchFirmwareVersionInfo = fpchFirmwareVersionInfoSb.ToString();
            }
            return nReturn;
        }

        /// <summary>
        /// Get a text description of an RP1210 error.
        /// </summary>
        /// <remarks>Implementors must specify the length of the strings that are returned by the underlying call.</remarks>
        /// <param name="errorCode">An RP1210 error code.</param>
        /// <param name="fpchDescription">A buffer to hold the return text. The caller must make sure this buffer has a length of at least 80 bytes. </param>
        /// <returns>Returns a Error Code value (associated with the specific type of error) or zero (0) if succussful.</returns>
        public Int16 GetErrorMsg(Int16 errorCode, ref String fpchDescription)
        {
            CheckIfDisposed();
            Int16 nReturn = (Int16)RP1210ReturnStatus.ErrLoadingLibrary;
            // The description buffer has the same 80-character minimum. The error text is returned
            // through the ref string only when the export resolved.
            if (fpchDescription.Length < 80)
            {
                fpchDescription = new string(' ', 80);
            }
            if (_mFpGetErrorMsg != null)
            {
                var fpchDescriptionSb = new StringBuilder(fpchDescription);
                nReturn = _mFpGetErrorMsg(errorCode, fpchDescriptionSb);
                fpchDescription = fpchDescriptionSb.ToString();
            }
            return nReturn;
        }

        /// <summary>
        /// Get a text description of an RP1210 error for a client connection.
        /// </summary>
        /// <remarks>Implementors must specify the length of the strings that are returned by the underlying call.</remarks>
        /// <param name="errorCode">RP1210 error code.</param>
        /// <param name="subErrorCode">
        /// The implementation should pass back specific error numbers by reference. This number may 
        /// provide a more specific description of the error. If there is no subErrorCode number available 
        /// for the problem encountered, then the subErrorCode should be set to zero by the 
        /// RP1210_GetLastErrorMsg function.
        /// </param>
        /// <param name="fpchDescription">
        /// A buffer to hold the return text. The caller must make sure this buffer has a length 
        /// of at least 80 bytes.
        /// </param>
        /// <returns>Returns an error code value (associated with the specific type of error) or zero (0) if successful.</returns>
        public Int16 GetLastErrorMsg
            (Int16 errorCode, ref Int32 subErrorCode,
             ref String fpchDescription)
        {
            CheckIfDisposed();
            Int16 nReturn = (Int16)RP1210ReturnStatus.ErrLoadingLibrary;
            if (fpchDescription.Length < 80)
            {
                fpchDescription = new string(' ', 80);
            }
            if (_mFpGetLastErrorMsg != null)
            {
                var fpchDescriptionSb = new StringBuilder(fpchDescription);
                // The native argument order puts ClientId last, unlike the other session calls.
                // subErrorCode is written by the vendor library through the ref.
                nReturn = _mFpGetLastErrorMsg(errorCode, ref subErrorCode, fpchDescriptionSb, ClientId);
                fpchDescription = fpchDescriptionSb.ToString();
            }
            return nReturn;
        }

        /// <summary>
        /// Requests from the hardware, the versions of the boot loader, kernel, and other devices on the 
        /// hardware's network back to the application. This function replaces the RP1210_ReadVersion function.
        /// </summary>
        /// <param name="buffer">
        /// Buffer that the API,DLL,and hardware allocate to transfer the hardware version information. 
        /// The API allocates the buffer by a pointer and passes the pointer to the call. The buffer must be at 
        /// least 80 bytes long.
        /// </param>
        /// <param name="bufferSize">Size of your buffer</param>
        /// <param name="blockOnRequest">
        /// If TRUE then the function will block until all the hardware information is gathered. False will cause 
        /// the function to not block and to return immediately. By specifying the parameter as true,a blocking request will be made.
        /// </param>
        /// <returns>
        /// Version information is organized and returned in the user's buffer array as a byte array that's
        /// opened and read to retrieve the specific version information.
        /// </returns>
        public Int16 GetHardwareStatus(ref Byte[] buffer, Int16 bufferSize, BlockStatus blockOnRequest)
        {
            CheckIfDisposed();
            Int16 nReturn = (Int16)RP1210ReturnStatus.ErrLoadingLibrary;
            if (_mFpGetHardwareStatus != null)
            {
                // The native side fills the array in place, so bufferSize must not exceed
                // buffer.Length.
                nReturn = _mFpGetHardwareStatus(ClientId, buffer, bufferSize, (Int16)blockOnRequest);
            }
            return nReturn;
        }
        /// <summary>
        /// Reads the current CAN bus load in 0.1 % units
        /// </summary>
        /// <param name="canBusLoad">Receives the bus load</param>
        /// <returns>Value of 0 on success, error code on failure</returns>
        public Int16 GetCANBusLoad(ref uint canBusLoad)
        {
            CheckIfDisposed();
            Int16 nReturn = (Int16)RP1210ReturnStatus.ErrLoadingLibrary;
            // SOFTRP32 reads statistics through its own commands and ReadDataBusStats export.
            // Every other vendor goes through RP1210_Ioctl with an SSTATUS list.
            if (!_bUseSoftingForCanStatistics)
            {
                // Create an Array stat that represents the CAN bus load
                SSTATUS[] status = new SSTATUS[1];
                status[0].ParameterID = (uint)RP1210IoctlCommands.CanBusLoad;
                status[0].Value = 0;
                nReturn = InternalSSTATUSIoctl(ref status, (uint)RP1210IoctlCommands.GetBusStats);
                // On a non-zero return, canBusLoad keeps the caller's value.
                if (nReturn == 0)
                {
                    canBusLoad = status[0].Value;
                }
            }
            else
            {
                Int32 ulErrorFrames = 0;
                float fErrorFramesPerSec = 0;
                float fBusLoadPercent = 0;
                float fBusLoadPeak = 0;
                Byte[] bArray = new Byte[1] {1};
                // Get statistics
                nReturn = SendCommand(RP1210SendCommands.Non1939DatabusStatisticsLast1SecondPeriod, ref bArray, (Int16)bArray.Length);
                // Read statistics
                ReadDatabusStats(ref ulErrorFrames, ref fErrorFramesPerSec, ref fBusLoadPercent, ref fBusLoadPeak);
                //0.1 % resolution
                canBusLoad = Convert.ToUInt32(fBusLoadPercent * 10);
            }
            return nReturn;
        }

        /// <summary>
        /// Reads the CAN error frame count
        /// </summary>
        /// <param name="canErrorFrameCount">Receives the error frame count</param>
        /// <returns>Value of 0 on success, error code on failure</returns>
        public Int16 GetCANErrorFrameCount(ref UInt32 canErrorFrameCount)
        {
            CheckIfDisposed();
            Int16 nReturn = (Int16)RP1210ReturnStatus.ErrLoadingLibrary;
            if (!_bUseSoftingForCanStatistics)
            {
                // Create an Array stat that represents the CAN error frame count
                SSTATUS[] status = new SSTATUS[1];
                status[0].ParameterID = (uint)RP1210IoctlCommands.BusErrorFrameCount;
                status[0].Value = 0;
                nReturn = InternalSSTATUSIoctl(ref status, (uint)RP1210IoctlCommands.GetBusStats);
                if (nReturn == 0)
                {
                    canErrorFrameCount = status[0].Value;
                }
            }
            else
            {
                Int32 ulErrorFrames = 0;
                float fErrorFramesPerSec = 0;
                float fBusLoadPercent = 0;
                float fBusLoadPeak = 0;
                Byte[] bArray = new Byte[1] {1};
                // Get statistics
                nReturn = SendCommand(RP1210SendCommands.Non1939DatabusStatisticsLifetime, ref bArray, (Int16)bArray.Length);
                // Read statistics
                ReadDatabusStats(ref ulErrorFrames, ref fErrorFramesPerSec, ref fBusLoadPercent, ref fBusLoadPeak);
                // Convert.ToUInt32 throws OverflowException if the vendor reports a negative
                // count.
                canErrorFrameCount = Convert.ToUInt32(ulErrorFrames);
            }

            return nReturn;
        }

        /// <summary>
        /// Clear CANBus stats
        /// </summary>
        /// <returns>Value of 0 on success, error code on failure</returns>
        public Int16 ClearCANBusStats()
        {
            CheckIfDisposed();
            Int16 nReturn = (Int16)RP1210ReturnStatus.ErrLoadingLibrary;
            if (!_bUseSoftingForCanStatistics)
            {
                // Create an Array stat that represents the CAN error frame count and bus load
                SSTATUS[] status = new SSTATUS[2];
                // Both counters go in one list and are cleared by a single ioctl call.
                status[0].ParameterID = (uint)RP1210IoctlCommands.BusErrorFrameCount;
                status[0].Value = 0;
                status[1].ParameterID = (uint)RP1210IoctlCommands.CanBusLoad;
                status[1].Value = 0;
                nReturn = InternalSSTATUSIoctl(ref status, (uint)RP1210IoctlCommands.ClearBusStats);
            }
            else
            {
                Byte[] bArray = new Byte[1] {1};
                // This is the same pair of clears the constructor sends for SOFTRP32.
                nReturn = SendCommand(RP1210SendCommands.Non1939BusLoad, ref bArray, (Int16)bArray.Length);
                SendCommand(RP1210SendCommands.Non1939BusLoadPeak, ref bArray, (Int16)bArray.Length);
            }
            return nReturn;
        }

        /// <summary>
        /// This function implements the J1850 protocol 5-Baud Init.
        /// </summary>
        /// <param name="input">The message fpchclientmessage to send via the RP1210</param>
        /// <param name="output">
        /// This parameter is an array of bytes which will recieve the response message (keybytes) back from the vehicle's ECU.
        /// This array should be 1 more byte than the maximum length for the response message (i.e. 3-byte max length = 4).
        /// The first byte will contain the recieved message fpchClientMessage size.  The remaining bytes will
        /// contain the  keybytes.
        /// </param>
        /// <returns>An error code</returns>
        public Int16 FastInit(Byte[] input, ref Byte[] output)
        {
            CheckIfDisposed();
            SBYTE_ARRAY sbinput = new SBYTE_ARRAY();
            // Byte counts come from the array lengths. After the call, output is replaced by a new
            // array sized by the NumOfBytes the vendor wrote back.
            sbinput.NumOfBytes = (uint)input.Length;
            sbinput.BytePtr = input;
            SBYTE_ARRAY sboutput = new SBYTE_ARRAY();
            sboutput.NumOfBytes = (uint)output.Length;
            sboutput.BytePtr = output;
            Int16 result = InternalSBYTE_ARRAYIoctl((uint)RP1210IoctlCommands.FiveBaudInit, sbinput, ref sboutput);
            output = sboutput.BytePtr;
            return result;
        }

        /// <summary>
        /// Sets the configuration values for the given SetConfig structure
        /// </summary>
        /// <param name="input">The configurations to set</param>
        /// <returns>
        /// 0 for success, error code if failure
        /// </returns>
        public Int16 SetConfig(SCONFIG_LIST input)
        {
            CheckIfDisposed();
            // The list is copied into unmanaged memory for the call, so any values the vendor
            // changes are discarded with the local copy.
            return InternalSCONFIG_LISTIoctl((uint)RP1210IoctlCommands.SetConfig, ref input);
        }

        /// <summary>
        /// Gets the configurations in a populated SCONFIG_LIST structure
        /// </summary>
        /// <param name="input">
        /// The configuration with the fields populated with all possible fields
        /// that may need to retrieved from the underlying interface
        /// </param>
        /// <returns>Value of 0 on success, error code on failure</returns>
        public Int16 GetConfig(ref SCONFIG_LIST input)
        {
            CheckIfDisposed();
            // The ref list is replaced by a new one rebuilt from the unmanaged copy, holding the
            // values the vendor filled in.
            return InternalSCONFIG_LISTIoctl((uint)RP1210IoctlCommands.GetConfig, ref input);
        }

        /// <summary>
        /// Reads the databus statistics from the vendor's library
        /// </summary>
        /// <param name="fpulErrorFrames">Receives the error frame count</param>
        /// <param name="fpulErrorFramesPerSec">Receives the error frames per second</param>
        /// <param name="fpfBusLoadPercent">Receives the bus load in percent</param>
        /// <param name="fpfBusLoadPeak">Receives the bus load peak</param>
        public void ReadDatabusStats(ref Int32 fpulErrorFrames, ref Single fpulErrorFramesPerSec, ref Single fpfBusLoadPercent, ref Single fpfBusLoadPeak)
        {
            CheckIfDisposed();
            if (_mFpReadDatabusStats != null)
            {
                _mFpReadDatabusStats(ClientId, ref fpulErrorFrames, ref fpulErrorFramesPerSec, ref fpfBusLoadPercent, ref fpfBusLoadPeak);
            }
        }

        #endregion IRP1210 Members

        #region Driver Ioctl Functions
        /// <summary>
        /// internal implementation for the Ioctl's but providing a .Net interface
        /// </summary>
        /// <param name="ioctlId">The ioctl command number</param>
        /// <param name="inputPtr">Pointer to the input structure</param>
        /// <param name="outputPtr">Pointer to the output structure</param>
        /// <returns>The vendor's return code</returns>
        private Int16 PassThruIoctl(UInt32 ioctlId, IntPtr inputPtr, IntPtr outputPtr)
        {
            // If RP1210_Ioctl did not resolve, this returns ErrLoadingLibrary and no pointer is
            // touched.
            Int16 result = (short)RP1210ReturnStatus.ErrLoadingLibrary;
            if (_mFpIoctl != null)
            {
                result = _mFpIoctl(ClientId, ioctlId, inputPtr, outputPtr);
            }
            return result;
        }

        /// <summary>
        /// Flatten builds an outer header block plus a separate element block. Restore reads the
        /// elements back and frees the element block, and the header block is freed in the outer
        /// finally.
        /// </summary>
        private Int16 InternalSCONFIG_LISTIoctl(UInt32 ioctlCommandNumber, ref SCONFIG_LIST input)
        {
            Int16 result = (Int16)RP1210ReturnStatus.ErrLoadingLibrary;
            IntPtr isc = IntPtr.Zero;
            try
            {
                isc = FlattenSCONFIG_LIST(input);
                try
                {
                    result = PassThruIoctl(ioctlCommandNumber, isc, IntPtr.Zero);
                }
                finally
                {
                    // Restoring in finally means the element block is freed even if the native
                    // call throws. The ref argument then holds whatever the vendor wrote.
                    input = RestoreSCONFIG_LIST_FromIntPtr(isc);
                }

            }
            finally
            {
                if (isc != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(isc);
                }
            }

            return result;
        }

        /// <summary>
        /// Both sides are flattened into separate unmanaged blocks. Only output is read back, and
        /// each inner byte buffer is freed by restore.
        /// </summary>
        private Int16 InternalSBYTE_ARRAYIoctl(UInt32 ioctlCommandNumber, SBYTE_ARRAY input, ref SBYTE_ARRAY output)
        {
            Int16 result = (Int16)RP1210ReturnStatus.ErrLoadingLibrary;
            IntPtr pinput = IntPtr.Zero;
            IntPtr poutput = IntPtr.Zero;
            try
            {
                pinput = FlattenSBYTE_ARRAY(input);
                poutput = FlattenSBYTE_ARRAY(output);
                try
                {
                    result = PassThruIoctl(ioctlCommandNumber, pinput, poutput);
                }
                finally
                {
                    // Restore frees each inner byte buffer; only the output is handed back.
                    RestoreSBYTE_ARRAY_FromIntPtr(pinput);
                    output = RestoreSBYTE_ARRAY_FromIntPtr(poutput);
                }
            }
            finally
            {
                if (pinput != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(pinput);
                }
                if (poutput != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(poutput);
                }
            }

            return result;
        }

        /// <summary>
        /// The ref array is swapped for a new array rebuilt from unmanaged memory, so callers read
        /// results from the returned array, not from their original one.
        /// </summary>
        private Int16 InternalSSTATUSIoctl(ref SSTATUS[] input, UInt32 ioctlCommandNumber)
        {
            Int16 result = (Int16)RP1210ReturnStatus.ErrLoadingLibrary;
            IntPtr pinput = IntPtr.Zero;
            try
            {
                SSTATUS_LIST inputStruct = new SSTATUS_LIST
                {
                    NumOfParams = (uint)input.Length
                };
                inputStruct.StatusPtr = input;
                pinput = FlattenSSTATUS_LIST(inputStruct);
                try
                {
                    result = PassThruIoctl(ioctlCommandNumber, pinput, IntPtr.Zero);
                }
                finally
                {
                    inputStruct = RestoreSSTATUS_LIST_FromIntPtr(pinput);
                    input = inputStruct.StatusPtr;
                }
            }
            finally
            {
                if (pinput != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(pinput);
                }
            }
            return result;
        }

        #endregion //DRIVER IOCTL FUNCTIONS

        #region Marshal Functions
        /// <summary>
        /// Each SSTATUS is marshaled through a temporary block and packed contiguously. n entries
        /// take n times SizeOf(SSTATUS) bytes, with entry i at offset i times that size.
        /// </summary>
        private static IntPtr FlattenSSTATUS_LIST(SSTATUS_LIST sstatus)
        {

            //Setup unmanaged buffer

            SSTATUS_LIST_GC gc;
            gc.NumOfParams = 0;
            gc.StatusPtr = IntPtr.Zero;
            var mgdSStatusArray = new byte[Marshal.SizeOf(typeof(SSTATUS)) *
                sstatus.NumOfParams];
            int offset = 0;
            for (int i = 0; i < sstatus.NumOfParams; i++)
            {
                IntPtr tmpStatus = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(SSTATUS)));
                Marshal.StructureToPtr(sstatus.StatusPtr[i], tmpStatus, true);
                Marshal.Copy(tmpStatus, mgdSStatusArray, offset, Marshal.SizeOf(typeof(SSTATUS)));
                offset += Marshal.SizeOf(typeof(SSTATUS));
                Marshal.FreeHGlobal(tmpStatus);
            }

            gc.NumOfParams = sstatus.NumOfParams;
            // The element block is allocated separately and owned through gc.StatusPtr.
            // RestoreSSTATUS_LIST_FromIntPtr frees it, so each Flatten must be paired with exactly
            // one Restore.
            gc.StatusPtr = Marshal.AllocHGlobal(mgdSStatusArray.Length);
            Marshal.Copy(mgdSStatusArray, 0, gc.StatusPtr, mgdSStatusArray.Length);

            // The returned block holds only the header. The extra bytes beyond Marshal.SizeOf(gc)
            // are allocated but not written.
            IntPtr ret = Marshal.AllocHGlobal(
                Marshal.SizeOf(gc) +
                mgdSStatusArray.Length
                );
            Marshal.StructureToPtr(gc, ret, true);
            return ret;
        }

        private static SSTATUS_LIST RestoreSSTATUS_LIST_FromIntPtr(IntPtr intPtr)
        {
            SSTATUS_LIST_GC gc;
            gc = (SSTATUS_LIST_GC)Marshal.PtrToStructure(intPtr, typeof(SSTATUS_LIST_GC));


            SSTATUS_LIST sstatus = new SSTATUS_LIST();
            sstatus.NumOfParams = gc.NumOfParams;
            // NumOfParams read back from the header sizes the new array, so a count changed by the
            // vendor changes the result length.
            sstatus.StatusPtr = new SSTATUS[gc.NumOfParams];
            var mgdSStatusArray = new byte[Marshal.SizeOf(typeof(SSTATUS)) *
                gc.NumOfParams];
            int offset = 0;
            Marshal.Copy(gc.StatusPtr, mgdSStatusArray, 0, mgdSStatusArray.Length);
            // The element block is freed here once copied. The caller still owns and frees the
            // header block at intPtr.
            Marshal.FreeHGlobal(gc.StatusPtr);

            for (int i = 0; i < gc.NumOfParams; i++)
            {
                IntPtr tmpStatus = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(SSTATUS)));
                Marshal.Copy(mgdSStatusArray, offset, tmpStatus, Marshal.SizeOf(typeof(SSTATUS)));
                SSTATUS _SSTATUS = (SSTATUS)Marshal.PtrToStructure(tmpStatus, typeof(SSTATUS));
                sstatus.StatusPtr[i].ParameterID = _SSTATUS.ParameterID;
                sstatus.StatusPtr[i].Value = _SSTATUS.Value;
                Marshal.FreeHGlobal(tmpStatus);
                offset += Marshal.SizeOf(typeof(SSTATUS));
            }

            return sstatus;
        }

        private static IntPtr FlattenSCONFIG_LIST(SCONFIG_LIST scfig)
        {

            //Setup unmanaged buffer

            SCONFIG_LIST_GC gc;
            gc.NumOfParams = 0;
            gc.ConfigPtr = IntPtr.Zero;
            // This uses the same packing as FlattenSSTATUS_LIST, with SCONFIG elements.
            var mgdSConfigArray = new byte[Marshal.SizeOf(typeof(SCONFIG)) *
                scfig.NumOfParams];
            int offset = 0;
            for (int i = 0; i < scfig.NumOfParams; i++)
            {
                IntPtr tmpConfig = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(SCONFIG)));
                Marshal.StructureToPtr(scfig.ConfigPtr[i], tmpConfig, true);
                Marshal.Copy(tmpConfig, mgdSConfigArray, offset, Marshal.SizeOf(typeof(SCONFIG)));
                offset += Marshal.SizeOf(typeof(SCONFIG));
                Marshal.FreeHGlobal(tmpConfig);
            }

            gc.NumOfParams = scfig.NumOfParams;
            // As with the status list, the element block is separate and is freed only by
            // RestoreSCONFIG_LIST_FromIntPtr.
            gc.ConfigPtr = Marshal.AllocHGlobal(mgdSConfigArray.Length);
            Marshal.Copy(mgdSConfigArray, 0, gc.ConfigPtr, mgdSConfigArray.Length);

            IntPtr ret = Marshal.AllocHGlobal(
                Marshal.SizeOf(gc) +
                mgdSConfigArray.Length
                );
            Marshal.StructureToPtr(gc, ret, true);
            return ret;
        }

        private static SCONFIG_LIST RestoreSCONFIG_LIST_FromIntPtr(IntPtr intPtr)
        {
            SCONFIG_LIST_GC gc;
            gc = (SCONFIG_LIST_GC)Marshal.PtrToStructure(intPtr, typeof(SCONFIG_LIST_GC));


            SCONFIG_LIST scfig = new SCONFIG_LIST();
            scfig.NumOfParams = gc.NumOfParams;
            scfig.ConfigPtr = new SCONFIG[gc.NumOfParams];
            var mgdSConfigArray = new byte[Marshal.SizeOf(typeof(SCONFIG)) *
                gc.NumOfParams];
            int offset = 0;
            Marshal.Copy(gc.ConfigPtr, mgdSConfigArray, 0, mgdSConfigArray.Length);
            // The element block is released after copying, so calling Restore twice on one pointer
            // would free it twice.
            Marshal.FreeHGlobal(gc.ConfigPtr);

            for (int i = 0; i < gc.NumOfParams; i++)
            {
                IntPtr tmpConfig = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(SCONFIG)));
                Marshal.Copy(mgdSConfigArray, offset, tmpConfig, Marshal.SizeOf(typeof(SCONFIG)));
                SCONFIG _SCONFIG = (SCONFIG)Marshal.PtrToStructure(tmpConfig, typeof(SCONFIG));
                scfig.ConfigPtr[i].Parameter = _SCONFIG.Parameter;
                scfig.ConfigPtr[i].Value = _SCONFIG.Value;
                Marshal.FreeHGlobal(tmpConfig);
                offset += Marshal.SizeOf(typeof(SCONFIG));
            }

            return scfig;
        }

        private static IntPtr FlattenSBYTE_ARRAY(SBYTE_ARRAY sbyteArray)
        {

            //Setup unmanaged buffer

            SBYTE_ARRAY_GC gc;
            // NumOfBytes is taken from the struct, while the allocated and copied size is the
            // array length. The two are kept equal by FastInit.
            gc.NumOfBytes = sbyteArray.NumOfBytes;
            gc.BytePtr = Marshal.AllocHGlobal(sbyteArray.BytePtr.Length);
            Marshal.Copy(sbyteArray.BytePtr, 0, gc.BytePtr, sbyteArray.BytePtr.Length);

            IntPtr ret = Marshal.AllocHGlobal(
                Marshal.SizeOf(gc) +
                sbyteArray.BytePtr.Length
                );
            Marshal.StructureToPtr(gc, ret, true);
            return ret;
        }

        private static SBYTE_ARRAY RestoreSBYTE_ARRAY_FromIntPtr(IntPtr intPtr)
        {
            SBYTE_ARRAY_GC gc;
            gc = (SBYTE_ARRAY_GC)Marshal.PtrToStructure(intPtr, typeof(SBYTE_ARRAY_GC));

            SBYTE_ARRAY sbyteArray = new SBYTE_ARRAY();
            //The managed version of the struct.
            sbyteArray.NumOfBytes = gc.NumOfBytes;
            sbyteArray.BytePtr = new Byte[gc.NumOfBytes];
            // The vendor-reported NumOfBytes decides how much is copied back. It must not exceed
            // the buffer that Flatten allocated from the array length.
            Marshal.Copy(gc.BytePtr, sbyteArray.BytePtr, 0, (int)gc.NumOfBytes);
            Marshal.FreeHGlobal(gc.BytePtr);
            return sbyteArray;
        }

        /// <summary>
        /// Convenience method pre-populating the message structure parameter
        /// to enable all filter transfers
        /// </summary>
        /// <returns>Value comparable to error code.</returns>
        public Int16 SetAllFilterStatesToPass()
        {
            CheckIfDisposed();
            // A size of zero sends no data. The one-byte array only gives the marshaler a non-null
            // buffer.
            Byte[] message = new Byte[1];
            return SendCommand(RP1210SendCommands.SetAllFilterStatesToPass, ref message, 0);
        }

        /// <summary>
        /// Convenience method pre-populating the message structure parameter
        /// to discard all filter transfers
        /// </summary>
        /// <returns>Value comparable to error code.</returns>
        public Int16 SetAllFiltersStatesToDiscard()
        {
            CheckIfDisposed();
            // This has the same zero-size, one-byte-buffer pattern as the pass-all reset.
            Byte[] message = new Byte[1];
            return SendCommand(RP1210SendCommands.SetAllFiltersStatesToDiscard, ref message, 0);
        }

        /// <summary>
        /// Convenience method turning the echo of transmitted messages on or off
        /// </summary>
        /// <returns>Value comparable to error code.</returns>
        public Int16 SetEcho(EchoStatus echoStatus)
        {
            CheckIfDisposed();
            // The echo state travels as a single byte holding the EchoStatus value.
            Byte[] message = {(Byte)echoStatus};
            return SendCommand(RP1210SendCommands.EchoTransmittedMessages, ref message, (Int16)message.Length);
        }
        #endregion //MARSHAL FUNCTIONS

        #region Private Methods
        /// <summary>
        /// This method is the convenience method for pre-populating all the delegate
        /// functions to initialize those functions for use by this class' implementation.
        /// </summary>
        private void PopulateDelegates()
        {
            // A successful load moves ClientId from the load-error value to NotConnected, before
            // any export is looked up.
            ClientId = (Int16)RP1210ApiConstants.NotConnected;

            _mFpConnect = _mDll.GetDelegateForFunction<RP1210ClientConnectDelegate>("RP1210_ClientConnect");

            _mFpDisconnect = _mDll.GetDelegateForFunction<RP1210ClientDisconnectDelegate>("RP1210_ClientDisconnect");

            _mFpSendMessage = _mDll.GetDelegateForFunction<RP1210SendMessageDelegate>("RP1210_SendMessage");

            _mFpReadMessage = _mDll.GetDelegateForFunction<RP1210ReadMessageDelegate>("RP1210_ReadMessage");

            _mFpSendCommand = _mDll.GetDelegateForFunction<RP1210SendCommandDelegate>("RP1210_SendCommand");

            _mFpReadVersion = _mDll.GetDelegateForFunction<RP1210ReadVersionDelegate>("RP1210_ReadVersion");

            _mFpReadDetailedVersion = _mDll.GetDelegateForFunction<RP1210ReadDetailedVersionDelegate>("RP1210_ReadDetailedVersion");

            _mFpGetErrorMsg = _mDll.GetDelegateForFunction<RP1210GetErrorMsgDelegate>("RP1210_GetErrorMsg");

            _mFpGetLastErrorMsg = _mDll.GetDelegateForFunction<RP1210GetLastErrorMsgDelegate>("RP1210_GetLastErrorMsg");
            _mFpGetHardwareStatus = _mDll.GetDelegateForFunction<RP1210GetHardwareStatusDelegate>("RP1210_GetHardwareStatus");
            _mFpIoctl = _mDll.GetDelegateForFunction<RP1210IoctlDelegate>("RP1210_Ioctl");
            // This export is not among the RP1210_ names. It is the one the statistics path calls
            // when the vendor is SOFTRP32.
            _mFpReadDatabusStats = _mDll.GetDelegateForFunction<SOFTRP32ReadDatabusStatsDelegate>("ReadDataBusStats");
        }
        #endregion //PRIVATE METHODS

    }


}
