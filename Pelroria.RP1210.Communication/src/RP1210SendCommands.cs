namespace Pelroria.RP1210.Communication
{
    /// <summary>
    /// Defined in RP 1210 API Function #11 (RP1210_SendCommand)
    /// </summary>
    public enum RP1210SendCommands : short
    {
        ResetDevice = 0,
        SetAllFilterStatesToPass = 3,
        SetMessageFilteringForJ1939 = 4,
        SetMessageFilteringForCAN = 5,
        SetMessageFilteringForJ1708 = 7,
        SetMessageFilteringForJ1850 = 8,
        SetMessageFilteringForISO15765 = 9,
        GenericDriverCommand = 14,
        SetJ1708Mode = 15,
        EchoTransmittedMessages = 16,
        SetAllFiltersStatesToDiscard = 17,
        SetMessageReceive = 18,
        ProtectJ1939Address = 19,
        SetBroadcastForJ1708 = 20,
        SetBroadcastForCAN = 21,
        SetBroadcastForJ1939 = 22,
        SetBroadcastForJ1850 = 23,
        SetJ1708FilterType = 24,
        SetJ1939FilterType = 25,
        SetCANFilterType = 26,
        SetJ1939InterpacketTime = 27,
        SetMaxErrorMsgSize = 28,
        DisallowFurtherConnections = 29,
        SetJ1850FilterType = 30,
        ReleaseJ1939Address = 31,
        SetISO15765FilterType = 32,
        SetBroadcastForISO15765 = 33,
        SetISO15765FlowControl = 34,
        ClearISO15765FlowControl = 35,
        SetJ1939Baud = 37, //[Added 9/12/2012] for RP1210Bnx3.9.1
        SetISO15765Baud = 38, //[Added 9/12/2012] for RP1210Bnx3.9.1
        /// <summary>
        /// Declared out of numeric order; enum values do not depend on position, so order here has
        /// no effect.
        /// </summary>
        SetBlockTimeout = 215, //[Added 5/9/13] to blindly send command for RP1210Bnx3.9.5

        /// <summary>
        /// Values above 255 still fit the short base type.
        /// </summary>
        SetJ1708Baud = 305, //Set in ini file part 2, [Added 9/12/2012] for RP1210Bnx3.9.1        
        FlushTxRxBuffers  = 39, //[Added 3/12/2013] for RP1210Bnx3.9.4
        SetBroadcastForKwp2000 = 41, //[Added 3/12/2013] for RP1210Bnx3.9.4
        SetBroadcastForISO9141 = 42, //[Added 3/12/2013] for RP1210Bnx3.9.4
        GetProtocolConnectionSpeed  = 45, //[Added 3/12/2013] for RP1210Bnx3.9.4
        SetISO9141KWP2000Mode = 46, //[Added 3/12/2013] for RP1210Bnx3.9.4
        SetCANBaud = 47, //[Added 3/12/2013] for RP1210Bnx3.9.4
         GetWirelessState = 48, //[Added 3/12/2013] for RP1210Bnx3.9.4
         GetWlanModuleType = 308, //Set in ini file part 2, [Added 3/12/2013] for RP1210Bnx3.9.4        
        /// <summary>
        /// Softing (SOFTRP32) vendor commands for the CAN statistics read through ReadDataBusStats.
        /// </summary>
        Non1939BusLoad = 400,
        Non1939BusLoadPeak = 401,
        Non1939DatabusStatisticsLast1SecondPeriod = 402,
        Non1939DatabusStatisticsLifetime = 403,
    }
}
