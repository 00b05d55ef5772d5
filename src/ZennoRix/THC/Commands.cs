namespace ZennoRix.THC
{
    /// <summary>
    /// Command of a host packet, the byte at offset 4
    /// </summary>
    public enum Commands : byte
    {
        CMD_DISCOVER = 0x01,
        CMD_SET_VOLTAGE = 0x02,
        CMD_SUBSCRIBE = 0x03,
        CMD_UNSUBSCRIBE = 0x04,
        CMD_CALIBRATION = 0x05,
        CMD_CONTROL = 0x06,
        CMD_CALIBRATION_TAB_SET = 0x07,
        CMD_CHANGE_IP = 0x08,
        CMD_BOOTLOADER = 0x09,
        CMD_CALIBRATION_GET = 0x0A
    }
}
