namespace Pelroria.RP1210.Communication
{
    /// <summary>
    /// Set of config paramters for use in RP1210_IOCTL with command RP1210_Get_Config and RP1210_Set_Config
    /// </summary>
    public enum RP1210IoctlConfigs
    {
        DATA_RATE = 0x1,
        P1_MIN = 0x6,
        P3_MIN = 0xA,
        P4_MIN = 0xC,
        W0 = 0x19,
        W1 = 0xE,
        W2 = 0xF,
        W3 = 0x10,
        W4 = 0x11,
        W5 = 0x12,
        TIDLE = 0x13,
        TINIL = 0x14,
        TWUP = 0x15,
        PARITY = 0x16,
        /// <summary>
        /// Written in decimal unlike the others; 33 equals 0x21.
        /// </summary>
        FIVE_BAUD_MOD = 33
    }
    
}
