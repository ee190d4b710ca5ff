namespace Pelroria.RP1210.Communication
{
    /// <summary>
    /// RP 1210 API Function #18 (RP1210_SetMessageReceive)
    /// </summary>
    public enum MessageReceiveStatus : short
    {
        /// <summary>
        /// Off stops the driver from queuing received messages for this client.
        /// </summary>
        Off = 0,
        On = 1
    }
}
