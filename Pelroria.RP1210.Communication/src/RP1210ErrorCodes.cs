namespace Pelroria.RP1210.Communication
{
    /// <summary>
    /// Return values in RP 1210 API Function #9 (RP1210_GetErrorMsg)
    /// </summary>
    public enum RP1210ErrorCodes : short
    {
        #region Added for TMC RP1210B API 3.1.2
        /// <summary>
        /// Zero is the only success value; codes below 128 are not errors in this list.
        /// </summary>
        NoErrors = 0, //Indicated that the function did not encounter an error
        DllNotInitialized = 128, //The API DLL was called improperly
        InvalidClientId = 129, //The API DLL was called with an invalid nClientID
        ClientAlreadyConnected = 130, //Indicates that the nClientID has already been previously used in a successful call to RP 1210_ClientConnect() without calling RP1210 _ClientDisconnect()
        ClientAreaFull = 131, //Indicates that the API DLL had reached its maximum allowed command sets for specified interface vendor
        FreeMemory = 132, //Indicates that the API DLL failed to free memory
        NotEnoughMemory = 133, //Indicates that the API DLL failed to allocate memory
        InvalidDevice = 134, //Indicates that the specified device number is not present in the RP1210.ini file
        DeviceInUse = 135, //Indicates that the device has already been connected by another DLL ClientID in a call to RP 1210_ClientConnect()
        InvalidProtocol = 136, //Indicates that the API DLL does not support the specified Protocol
        TxQueueFull = 137, //Indicates that the API DLL attempted to place a message on the Tx queue, but the queue is full and the message cannot be accepted
        TxQueueCorrupt = 138, //General internal API DLL error
        RxQueueFull = 139, //General internal API DLL error
        RxQueueCorrupt = 140, //General internal API DLL error
        /// <summary>
        /// No description is kept here; the driver text can be fetched through GetErrorMsg.
        /// </summary>
        MessageTooLong = 141,
        HardwareNotResponding = 142, //Indicates that the hardware was unable to respond in the required time limit
        CommandNotSupported = 143, //Indicates that the adapter firmware does not support the function
        InvalidCommand = 144, //Indicates that the adapter firmware does not understand the function
        /// <summary>
        /// Returned as a status rather than a failure in some drivers; compare by value.
        /// </summary>
        TxMessageStatus = 145,
        AddressClaimFailed = 146, //Indicates that the PC/Adapter failed to successfully conduct the address claim procedure
        CannotSetPriority = 147, //Indicates that the PC/Adapter controller failed to change priority for transmitting the message
        ClientDisconnected = 148, //Indicates that the API DLL previously called RP1210_ClientDisconnect() wherein the calling program has issued a function call without first calling RP1210_ClientConnect()
        ConnectNotAllowed = 149, //Indicates that a call to RP 1210_ClientConnect() is not allowed following a previous call with passThruConnectFlags equal 0x04. Only one connection is permitted
        ChangeModeFailed = 150, //Indicates that requested change of adapter mode failed.
        BusOff = 151, //Indicates the API or adapter could not transmit a message due to the vehicle data link being off
        CouldNotTxAddressClaimed = 152, //Indicates that after a successful Address Claim procedure the PC/Adapter failed to transmit the message
        AddressLost = 153, //Indicates an adapter was previously successful in the Address Claim procedure, but was subsequently defeated in an attempt to claim a source address thereby losing the right to use it
        CodeNotFound = 154, //Returned in RP 1210_GetHardwareStatus(): the error code was not currently active (i.e. was not found) at the time of the query.
        BlockNotAllowed = 155, //Indicates that when a block size has been declared in the RP 1210_SendMessage() or RP1210_ReadMessage() function, the request for a non-block is required
        MultipleClientsConnected = 156, //Indicates that no more than one client can connect per DLL vendor in RP 1210_ClientConnect
        AddressNeverClaimed = 157, // API Address Claim Error Codes - An API or disconnected adapter has never received the result of a prior successful Address Claim procedure.
        WindowHandleRequired = 158, // Indicates that the window handle is required for this vendor and cannot be set to NULL.
        MessageNotSent = 159, //Indicates that the transmit message could not be sent
        MaxNotifyExceeded = 160, //Indicates that the client instance has reached the maximum allowed number of notification messages set to receive
        MaxFiltersExceeded = 161, //To indicate that the device is unable to accommodate further message filters
        HardwareStatusChange = 162, // Event has been sent to the client. Client can call RP1210_GetHardwareStatus() to retrieve the current hardware status.
        #endregion

        #region Added for TMC RP1210B API 3.2.3
        /// <summary>
        /// Codes jump from 162 to 202, so these are not a contiguous range and cannot be checked
        /// with a bounds test.
        /// </summary>
        IniFileNotInWinDir = 202, //Indicates that the API DLL cannot locate an RP1210.INI file
        IniSectionNotFound = 204, //Indicates that the [device] or [optio] section name was not found in the RP1210.INI file
        IniKeyNotFound = 205, //Indicates that the argument name (key=) was not found in the RP1210.INI
        InvalidKeyString = 206, //Indicates that an invalid value was found in the associated key=parameter found in the RP1210.INI file. For example baud=500 is an invalid parameter in RP1210.INI
        DeviceNotSupported = 207, //Indicates that the DLL does not support the hardware device specified in RP1210.INI
        InvalidPortParam = 208, //Indicates that the API found an invalid port type for the device specified in RP1210.INI
        CommandTimedOut = 213, //Returned in RP1210_SendCommand() when the optional timeout argument expires before the synchronous command has received a response from the adapter
        OsNotSupported = 220, //Returned in RP1210_ClientConnect() when the DLL determines that the adapter driver does not support the operating system
        CommandQueueIsFull = 222, //Tx message queue is full (limited to accept only one client protocol/device message at a time), the request was not accepted by the adapter.
        CannotSetCanBaudrate = 224,
        CannotClaimBroadcastAddress = 225, //Cannot set Tester Present with 0x3F (SA=0x3F incapable)
        OutOfAddressResources = 226, //Self ECU out of address resources (Adapter cannot perform address claim)
        AddressReleaseFailed = 227, //Cannot perform ReleaseJ1939Address; Device status: FALSE; Protocol status: J1939ReleaseAddress() FALSE; J1587Release() TRUE
        #endregion

        #region [Added 8/29/06 for TMC RP1210B API 3.4.2 Errata 6]
        CommDeviceInUse = 230,  //Returned in RP1210_ClientConnect() when the DLL determines that the specified COM port is currently in use by another software process
        #endregion

        #region [Added 8/28/09 for TMC RP1210B API 3.5.5]
        /// <summary>
        /// Codes above 255 do not fit in a byte; the short base type is needed.
        /// </summary>
        DataLinkConflict = 441, //Attempted connect device to the already connected incompatible data link (e.g. CAN and J1708)
        #endregion

        #region [Added 7/21/11 for RP1210Bnx3.8.3]
        AdapterNotResponding = 453, //Adapter is not responding to commands or is unplugged
        CanBaudSetNonstandard = 454, //CAN baud rate is not in the standard/compatible data rate list for this adapter
        #endregion

        #region [Added 9/12/12 for RP1210Bnx3.9.1]
        MultipleConnectionsNotAllowedNow = 455,  //Attempted simultaneous TOOL to ECU and TOOL to REPROG connections on the same Network/datalink (CAN or J1708). Note, there may be other network conditions that exist that would prevent making a new connection.
        J1708BaudSetNonstandard = 456,   //J1708 baud rate is not compatible with the physical layer of this adapter
        J1939BaudSetNonstandard = 457,   //J1939 baud rate is not compatible with the physical layer of this adapter
        ISO15765BaudSetNonstandard = 458,    // ISO15765 baud rate is not a standard baud rate for this adapter
        #endregion

        #region [Added 7/23/13 for RP1210Bnx3.9.7]
        /// <summary>
        /// Hex values in the comments equal the decimals, for example 0x258 is 600.
        /// </summary>
        InvalidIoctlId = 600,    // Error Code 0x00000258: The given IOCTL ID value is invalid (does not not match an IOCtlID from the INI file address)
        NullParameter = 601,     // Error Code 0x00000259: A NULL value was given for a required input or output parameter address
        HardwareNotSupported = 602,  // Error Code 0x0000025A: The device or network does not support this functionality
        #endregion
    }
}
