namespace Pelroria.RP1210.Communication
{
    /// <summary>
    /// RP 1210 API Function #16 (RP1210_EchoTransmittedMessages)
    /// </summary>
    public enum EchoStatus : short
    {
        /// <summary>
        /// Values mirror the driver flag and must stay 0 and 1.
        /// </summary>
        Off = 0,
        On = 1
    }
}
