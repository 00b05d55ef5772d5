using System;
using System.Globalization;

namespace ZennoRix.Devices
{
    /// <summary>
    /// Description of a device, made from its text "Solberio KCA (version) (serial)) IP"
    /// </summary>
    public class DevDescr : IComparable
    {
        private string m_text;

        /// <summary>
        /// Serial number of the device
        /// </summary>
        public UInt32 Serial;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="a_text">Description text, the serial in hex before ')'</param>
        public DevDescr(string a_text)
        {
            m_text = a_text;
            string head = a_text.Substring(0, a_text.IndexOf(')'));
            Serial = UInt32.Parse(head.Substring(head.LastIndexOf(' ') + 1), NumberStyles.HexNumber);
        }

        /// <summary>
        /// Description text
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            return m_text;
        }

        /// <summary>
        /// Same device: same serial
        /// </summary>
        /// <param name="a_obj"></param>
        /// <returns></returns>
        public override bool Equals(object a_obj)
        {
            DevDescr other = a_obj as DevDescr;
            return other != null && other.Serial == Serial;
        }

        /// <summary>
        /// Hash of the serial
        /// </summary>
        /// <returns></returns>
        public override int GetHashCode()
        {
            return Serial.GetHashCode();
        }

        /// <summary>
        /// Order by serial
        /// </summary>
        /// <param name="a_obj"></param>
        /// <returns></returns>
        public int CompareTo(object a_obj)
        {
            return Serial.CompareTo(((DevDescr)a_obj).Serial);
        }
    }
}
