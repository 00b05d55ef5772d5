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
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public THCData(byte[] packet)
        {
            uint data = ReadUInt32(packet, 8);
            raw = (uint)(data & 4095);

            Voltage = ConvertInternalToDouble(ReadUInt32(packet, 12));

            Time = ReadUInt32(packet, 4);

            MovementEnabled = (data & 4096) != 0;

            RegulationEnabled = (data & 8192) != 0;

            PierceOver = (data & 262144) != 0;

            ArcOK = (data & 32768) != 0;

            TorchOn = (data & 16384) != 0;

            MoveUP = (data & 65536) != 0;

            MoveDOWN = (data & 131072) != 0;

            if (packet.Length > THCConstants.cMeasurementPackSize)
            {
                uint C2Val = ReadUInt32(packet, 16);
                CurrentMinRAW = (uint)(C2Val & 4095);
                CurrentMaxRAW = (uint)((C2Val >> 12) & 4095);
                Current = (uint)((C2Val >> 24) & 255);
            }
            else
            {
                Current = CurrentMaxRAW = CurrentMinRAW = 0;
            }
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private uint ReadUInt32(byte[] buffer, int offset)
        {
            return (uint)(buffer[offset] + (buffer[offset + 1] << 8) + (buffer[offset + 2] << 16) + (buffer[offset + 3] << 24));
        }
        #endregion

        #region Static Methods
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static double ConvertInternalToDouble(uint value)
        {
            int num = 65536;
            return (double)value / (double)num;
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static double ConvertInternalOldToDouble(ushort value)
        {
            int num = 16;
            return (double)value / (double)num;
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static uint ConvertDoubleToInternal(double value)
        {
            int num = 65536;
            return (uint)(value * (double)num);
        }
        #endregion
    }
}
