/*
 * Collects calibration points that map raw readings to voltages in internal form, and serializes
 * them into a packet body.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ZennoRix.Tools;

namespace ZennoRix.THC
{
    public class THCCalTable
    {
        private Dictionary<UInt32, UInt32> m_table;
        public THCCalTable()
        {
            Flush();
        }

        public void Flush()
        {
            m_table = new Dictionary<UInt32, UInt32>();
        }
        public void AddData(Int32 a_raw_data, double a_voltage)
        {
            // Dictionary.Add throws ArgumentException on a duplicate raw value. A negative raw
            // value wraps when cast, for example -1 becomes 0xFFFFFFFF.
            m_table.Add((UInt32)a_raw_data, THCData.ConvertDoubleToInternal(a_voltage));
        }
        public byte[] GetPacketData()
        {
            // The layout is a 4-byte header followed by 8 bytes per point, so 3 points give 28
            // bytes. A count above 65535 is truncated by the UInt16 cast.
            byte[] buf = new byte[m_table.Count * 8 + 4];
            Convertor.UInt16ToArray((UInt16)m_table.Count, buf, 0);
            // The value 1 equals cFlagCalExtended, the flag THCCalibrationData checks before
            // reading 8-byte points.
            Convertor.UInt16ToArray(1, buf, 2);
            int position = 4;
            // Points are written in the dictionary's enumeration order, not sorted by raw value.
            foreach (UInt32 raw_data in m_table.Keys)
            {
                UInt32 internal_val = m_table[raw_data];
                Convertor.UInt32ToArray(raw_data, buf, position);
                Convertor.UInt32ToArray(internal_val, buf, position + 4);
                position += 8;
            }
            return buf;
        }//GetPacketData
    }
}
