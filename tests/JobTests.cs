using System;
using System.Collections.Generic;
using System.Net;
using System.Threading;
using Stubs;
using Xunit;

namespace ZennoRix.THC.Tests
{
    /// <summary>
    /// The library's jobs against stand-in devices on 127.0.0.0/8, one at a time (they share port 32453)
    /// </summary>
    public class JobTests : IDisposable
    {
        private readonly List<THCDevice> m_devices = new List<THCDevice>();
        private readonly List<THCControl> m_controls = new List<THCControl>();
        private THCData m_data;

        private void StartDevice(string a_ip, uint a_serial, bool a_old_firmware = false)
        {
            THCDevice device = new THCDevice(IPAddress.Parse(a_ip), a_serial, 0x00010002, 95.5, a_old_firmware);
            device.Start();
            m_devices.Add(device);
        }

        private THCControl ConnectTo(string a_ip, string a_logname = null)
        {
            THCControl thc = new THCControl(a_logname, "THC test log");
            m_controls.Add(thc);
            thc.OnReceive += data => m_data = data;
            thc.Connect(IPAddress.Parse(a_ip));
            Assert.True(WaitFor(() => m_data != null));
            return thc;
        }

        private static bool WaitFor(Func<bool> a_condition)
        {
            for (int i = 0; i < 100 && !a_condition(); i++)
                Thread.Sleep(30);
            return a_condition();
        }

        public void Dispose()
        {
            foreach (THCControl thc in m_controls)
                thc.Disconnect();
            foreach (THCDevice device in m_devices)
                device.Stop();
        }

        [Fact]
        public void CalibrationTableComesBack()
        {
            StartDevice("127.0.0.2", 0x1A2B3C4D);
            THCControl thc = ConnectTo("127.0.0.2");
            THCCalibrationData calibration = null;
            thc.OnCalibrationData += data => calibration = data;
            THCCalTable table = new THCCalTable();
            table.AddData(500, 50);
            table.AddData(1500, 150.25);

            thc.SendCalibrationTablePacket(table, 2);
            thc.SendCalibrationGetPacket(2);

            Assert.True(WaitFor(() => calibration != null));
            Assert.Equal(new uint[] { 500, 1500 }, calibration.rawpoints);
            Assert.Equal(new double[] { 50, 150.25 }, calibration.results);
        }
    }
}
