using System.Net;

namespace ZennoRix.Devices
{
    /// <summary>
    /// Description of a device found over IP
    /// </summary>
    public class IPDevDescr : DevDescr
    {
        /// <summary>
        /// Address of the device
        /// </summary>
        public IPAddress Address;

        /// <summary>
        /// The device is in its bootloader
        /// </summary>
        public bool BLMode;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="a_name">Description text</param>
        /// <param name="a_address">Address of the device</param>
        /// <param name="a_mask">Network mask</param>
        /// <param name="a_gateway">Gateway</param>
        /// <param name="a_mac">MAC address</param>
        /// <param name="a_bl_mode">The device is in its bootloader</param>
        public IPDevDescr(string a_name, IPAddress a_address, IPAddress a_mask, IPAddress a_gateway, string a_mac, bool a_bl_mode)
            : base(a_name)
        {
            Address = a_address;
            BLMode = a_bl_mode;
        }
    }
}
