using System;
using System.Net;

namespace ZennoRix.Tools
{
    /// <summary>
    /// Conversions between values and the little-endian byte order of the device packets
    /// </summary>
    public static class Convertor
    {
        /// <summary>
        /// Write a 32 bit value into an array, low byte first
        /// </summary>
        /// <param name="a_value">Value to write</param>
        /// <param name="a_array">Destination array</param>
        /// <param name="a_index">Offset of the first byte</param>
        public static void UInt32ToArray(UInt32 a_value, byte[] a_array, int a_index)
        {
            UInt16ToArray((UInt16)a_value, a_array, a_index);
            UInt16ToArray((UInt16)(a_value >> 16), a_array, a_index + 2);
        }

        /// <summary>
        /// Write a 16 bit value into an array, low byte first
        /// </summary>
        /// <param name="a_value">Value to write</param>
        /// <param name="a_array">Destination array</param>
        /// <param name="a_index">Offset of the first byte</param>
        public static void UInt16ToArray(UInt16 a_value, byte[] a_array, int a_index)
        {
            a_array[a_index] = (byte)a_value;
            a_array[a_index + 1] = (byte)(a_value >> 8);
        }

        /// <summary>
        /// Read a 32 bit value from an array, low byte first
        /// </summary>
        /// <param name="a_array">Source array</param>
        /// <param name="a_index">Offset of the first byte</param>
        /// <returns></returns>
        public static UInt32 ToUInt32(byte[] a_array, int a_index)
        {
            return (UInt32)(a_array[a_index] + (a_array[a_index + 1] << 8) + (a_array[a_index + 2] << 16) + (a_array[a_index + 3] << 24));
        }

        /// <summary>
        /// Dotted IP address to the value IPAddress takes, first octet in the low byte
        /// </summary>
        /// <param name="a_ip">Dotted IP address</param>
        /// <returns></returns>
        public static UInt32 StringToUIntIp(string a_ip)
        {
            return ToUInt32(IPAddress.Parse(a_ip).GetAddressBytes(), 0);
        }
    }
}
