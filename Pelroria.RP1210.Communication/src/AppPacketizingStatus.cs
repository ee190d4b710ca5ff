namespace Pelroria.RP1210.Communication
{
    /// <summary>
    /// RP 1210 API Function #2 (RP1210_SetAppPacketizingIncomingMsgsFlag)
    /// </summary>
    public enum AppPacketizingStatus : short
    {
        /// <summary>
        /// Passed to the driver as a 16-bit value, so the short base type must stay.
        /// </summary>
        Off = 0,
        On = 1
    }
}
