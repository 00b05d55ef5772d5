using System;

namespace ZennoRix.Devices
{
    /// <summary>
    /// Firmware version reported by a device
    /// </summary>
    public class FlashVer
    {
        /// <summary>
        /// Version as text, major.minor
        /// </summary>
        public string VerStr;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="a_version">Version word, major in the high and minor in the low 16 bits</param>
        public FlashVer(UInt32 a_version)
        {
            VerStr = (a_version >> 16).ToString() + "." + (a_version & 0xFFFF).ToString();
        }
    }
}
