namespace Pelroria.RP1210.Communication
{
    /// <summary>
    /// RP 1210 API functions #3 (RP1210_SendMessage)
    /// and #5 (RP1210_ReadMessage)
    /// </summary>
    public enum BlockStatus : short
    {
        /// <summary>
        /// Shared by send and read calls; On means the call waits.
        /// </summary>
        Off = 0,
        On = 1
    }
}
