/*
 * Decodes a little-endian binary packet into a timestamp, a fixed-point voltage, status flags and
 * optional current readings. The constructor reads fixed offsets: time at 4, a status word at 8,
 * voltage at 12 and, for longer packets, a current word at 16. Static helpers convert fixed-point
 * voltages to and from doubles by a constant bit shift.
 */
namespace ZennoRix.THC
{
    public class THCData
    {
        #region Public Fields

        public uint raw; 
        

        public double Voltage = 0;

        public uint Time = 0;

        public bool MovementEnabled;

        public bool RegulationEnabled;

        public bool PierceOver;

        public bool TorchOn;

        public bool ArcOK;

        public bool MoveUP;

        public bool MoveDOWN;

        public uint CurrentMinRAW = 0;

        public uint CurrentMaxRAW = 0;

        public uint Current = 0;
        #endregion

        #region Constructors
        public THCData(byte[] packet)
        {
            uint data = ReadUInt32(packet, 8);
            // Keeps the low 12 bits; the flags below come from bits 12 to 18 of the same word.
            raw = data & 0xFFF;

            Voltage = ConvertInternalToDouble(ReadUInt32(packet, 12));

            Time = ReadUInt32(packet, 4);

            MovementEnabled = (data & 0x1000) != 0;

            RegulationEnabled = (data & 0x2000) != 0;

            PierceOver = (data & 0x40000) != 0;

            ArcOK = (data & 0x8000) != 0;

            TorchOn = (data & 0x4000) != 0;

            MoveUP = (data & 0x10000) != 0;

            MoveDOWN = (data & 0x20000) != 0;

            // Packets no longer than the measurement pack size carry no current word, so those
            // fields are zeroed.
            if (packet.Length > THCConstants.cMeasurementPackSize)
            {
                uint currentData = ReadUInt32(packet, 16);
                // Example: 0x05123456 gives min 0x456, max 0x123 and current 0x05.
                CurrentMinRAW = currentData & 0xFFF;
                CurrentMaxRAW = (currentData >> 12) & 0xFFF;
                Current = (currentData >> 24) & 0xFF;
            }
            else
            {
                Current = CurrentMaxRAW = CurrentMinRAW = 0;
            }
        }

        private uint ReadUInt32(byte[] buffer, int offset)
        {
            // Assembles bytes least significant first, so 01 02 03 04 yields 0x04030201.
            return (uint)(buffer[offset] + (buffer[offset + 1] << 8) + (buffer[offset + 2] << 16) + (buffer[offset + 3] << 24));
        }
        #endregion

        #region Static Methods
        public static double ConvertInternalToDouble(uint value)
        {
            // Divides by two to the power of the shift, turning the fixed-point integer into
            // volts.
            return (double)value / (1 << THCConstants.cTHCADCVoltSift);
        }

        public static double ConvertInternalOldToDouble(ushort value)
        {
            return (double)value / (1 << THCConstants.cTHCADCVoltSift_old);
        }

        public static uint ConvertDoubleToInternal(double value)
        {
            // The cast truncates any fraction below one fixed-point step.
            return (uint)(value * (1 << THCConstants.cTHCADCVoltSift));
        }
        #endregion
    }
}
