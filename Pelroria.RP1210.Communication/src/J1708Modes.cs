namespace Pelroria.RP1210.Communication
{
    /// <summary>
    /// Set in RP 1210 API Function #15 (RP1210_SetJ1708Mode)
    /// </summary>
    public enum J1708Modes : short
    {
        /// <summary>
        /// Sent as the payload of the SetJ1708Mode command, so values must stay fixed.
        /// </summary>
        Raw = 0,
        Converted = 1
    }
}
