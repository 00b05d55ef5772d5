/*
 * Unit tests that build byte packets with the Convertor helpers, parse them with THCData and
 * THCCalibrationData, and assert the decoded fields, so they pin down the byte layout both parsers
 * expect.
 */
using System;
using Xunit;
using ZennoRix.THC;
using ZennoRix.Tools;

namespace ZennoRix.THC.Tests
{
    public class PacketTests
    {
        [Fact]
        public void DataReadsStatusBitsRawAndVoltage()
        {
            byte[] packet = new byte[20];
            Convertor.UInt32ToArray(1234, packet, 4);
            // The word at offset 8 carries raw in its low bits and flags above them: 0x5000 |
            // 0x20000 must leave raw at 1200 and set exactly the three flags asserted true below.
            Convertor.UInt32ToArray(0x5000 | 0x20000 | 1200, packet, 8);
            Convertor.UInt32ToArray(THCData.ConvertDoubleToInternal(120.5), packet, 12);
            Convertor.UInt32ToArray(0xFFFFFFFF, packet, 16);

            THCData data = new THCData(packet);

            Assert.Equal(1200u, data.raw);
            Assert.Equal(120.5, data.Voltage);
            Assert.Equal(1234u, data.Time);
            Assert.True(data.MovementEnabled && data.TorchOn && data.MoveDOWN);
            Assert.False(data.RegulationEnabled || data.ArcOK || data.MoveUP || data.PierceOver);
            // Offset 16 holds all ones, yet Current is expected to be 0, so a 20-byte packet does
            // not decode its last word as current.
            Assert.Equal(0u, data.Current);

            Array.Resize(ref packet, 24);
            // In a 24-byte packet, the word at 16 packs current into bits 24 and up, max into bits
            // 12–23 and min into the low 12 bits.
            Convertor.UInt32ToArray((7u << 24) | (300u << 12) | 100u, packet, 16);
            data = new THCData(packet);
            Assert.Equal(100u, data.CurrentMinRAW);
            Assert.Equal(300u, data.CurrentMaxRAW);
            Assert.Equal(7u, data.Current);
        }

        [Fact]
        public void CalibrationReadsNormalAndExtendedLayouts()
        {
            byte[] normal = new byte[12 + 2 * 4];
            Convertor.UInt16ToArray(2, normal, 8);
            Convertor.UInt16ToArray(500, normal, 12);
            Convertor.UInt16ToArray(50 * 16, normal, 14);
            Convertor.UInt16ToArray(1500, normal, 16);
            // Normal layout is a UInt16 raw plus a UInt16 result times 16 per point, so 2400
            // decodes to 150.
            Convertor.UInt16ToArray(150 * 16, normal, 18);
            THCCalibrationData calibration = new THCCalibrationData(normal);
            Assert.Equal(new uint[] { 500, 1500 }, calibration.rawpoints);
            Assert.Equal(new double[] { 50, 150 }, calibration.results);

            // The trailing spare byte checks that extra length after the 8-byte point is
            // tolerated.
            byte[] extended = new byte[12 + 8 + 1];
            Convertor.UInt16ToArray(1, extended, 8);
            Convertor.UInt16ToArray(THCConstants.cFlagCalExtended, extended, 10);
            Convertor.UInt32ToArray(70000, extended, 12);
            Convertor.UInt32ToArray(THCData.ConvertDoubleToInternal(99.25), extended, 16);
            calibration = new THCCalibrationData(extended);
            Assert.Equal(new uint[] { 70000 }, calibration.rawpoints);
            Assert.Equal(new double[] { 99.25 }, calibration.results);
        }

        [Fact]
        public void CalibrationCountBeyondPacketGivesNoPoints()
        {
            // Two extended points need 16 bytes after offset 12 but only 8 exist, so parsing must
            // yield no points.
            byte[] packet = new byte[12 + 8];
            Convertor.UInt16ToArray(2, packet, 8);
            Convertor.UInt16ToArray(THCConstants.cFlagCalExtended, packet, 10);

            THCCalibrationData calibration = new THCCalibrationData(packet);

            Assert.Equal(0u, calibration.count);
            Assert.Null(calibration.rawpoints);
            Assert.Null(calibration.results);
        }
    }
}
