namespace Pelroria.RP1210.Communication
{
    /// <summary>
    /// No base type is given, so these are 32-bit; 65536 and 65537 would not fit in a short.
    /// </summary>
    public enum RP1210IoctlCommands
    {
        GetConfig = 1,
        SetConfig = 2,
        FiveBaudInit = 4,
        FastInit = 5,
        ISO9141KLineOnly = 6,
        GetBusStats = 65536,
        ClearBusStats = 65537,
        /// <summary>
        /// Statistic ids, passed as SSTATUS.ParameterID to GetBusStats and ClearBusStats.
        /// </summary>
        CanBusLoad = 65538,
        BusErrorFrameCount = 65539
    }
}
