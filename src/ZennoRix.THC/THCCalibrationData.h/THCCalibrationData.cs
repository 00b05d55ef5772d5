/*
 * Parses a received calibration packet into parallel arrays of raw points and voltage results. The
 * point count is read at byte 8 and the flags at byte 10, both as little-endian 16-bit values, and
 * the points start at byte 12. The extended flag selects 8-byte points, each a 32-bit raw value
 * and a 32-bit internal value. Otherwise it selects 4-byte points, each a 16-bit raw value and an
 * old-format value. THCData converts the stored values to doubles.
 */
using System;
using ZennoRix.Tools;

namespace ZennoRix.THC
{
    public class THCCalibrationData
    {
        public UInt32 count;
        public UInt32[] rawpoints;
        public double[] results;
        public THCCalibrationData(byte[] packet)
        {
            Int32 offset = 12;
            Int32 cnt_offset = 8;
            Int32 flags_offset = cnt_offset + 2;

            // A packet shorter than 12 bytes makes get_u16 throw IndexOutOfRangeException here or
            // on the next line.
            count = get_u16(packet, cnt_offset);
            UInt16 flags = get_u16(packet, flags_offset);
            Int32 point_size = (0 != (flags & THCConstants.cFlagCalExtended)) ? 8 : 4;

            // Rejects a count larger than the packet can hold. For example, a 28-byte extended
            // packet holds (28-12)/8 = 2 points, so a count of 3 leaves count at 0 and both arrays
            // null.
            if (count > (packet.Length - offset) / point_size)
            {
                count = 0;
                rawpoints = null;
                results = null;
                return;
            }
            results = new double[count];
            rawpoints = new uint[count];

            for (int i = 0; i < count; i++)
            {
                if (0 != (flags & THCConstants.cFlagCalExtended))//extended packet: 8 bytes per point
                {
                    rawpoints[i] = get_u32(packet, offset + i * 8);
                    results[i] = ConvertToDouble(get_u32(packet, offset + i * 8 + 4));
                }
                else//normal packet: 4 bytes per point
                {
                    rawpoints[i] = get_u16(packet, offset + i * 4);
                    results[i] = ConvertOldToDouble(get_u16(packet, offset + i * 4 + 2));
                }
            }
        }
        private uint get_u32(byte[] a_array, int a_index)
        {
            // Little-endian: the bytes 01 02 03 04 give 0x04030201.
            return (UInt32)(a_array[a_index] +
                (a_array[a_index + 1] << 8) +
                (a_array[a_index + 2] << 16) +
                (a_array[a_index + 3] << 24));
        }
        //---------------------------------------------------------------
        private UInt16 get_u16(byte[] a_array, int a_index)
        {
            return (UInt16)(a_array[a_index] +
                   (a_array[a_index + 1] << 8));
        }
        double ConvertToDouble(UInt32 value)
        {
            return THCData.ConvertInternalToDouble(value);
        }
        double ConvertOldToDouble(UInt16 value)
        {
            return THCData.ConvertInternalOldToDouble(value);
        }
    }
}
