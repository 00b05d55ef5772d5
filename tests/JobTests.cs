using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Stubs;
using Xunit;
using ZennoRix.Devices;
using ZennoRix.Tools;

namespace ZennoRix.THC.Tests
{
    /// <summary>
    /// The library's jobs against stand-in devices on 127.0.0.0/8, one at a time (they share port 32453)
    /// </summary>
    public class JobTests : IDisposable
    {
        private readonly List<THCDevice> m_devices = new List<THCDevice>();
        private readonly List<THCControl> m_controls = new List<THCControl>();
        /// <summary>
        /// Null until the first OnReceive, so later conditions that read its members are only safe
        /// after ConnectTo has waited for it.
        /// </summary>
        private THCData m_data;
        private THCCalibrationData m_calibration;

        private void StartDevice(string a_ip, uint a_serial, bool a_old_firmware = false)
        {
            // The version word 0x00010002 gives major 1 and minor 2. An arc voltage of 95.5 gives
            // the device a raw reading of (uint)(95.5 * 10) & 0xFFF = 955 and a voltage word of
            // 95.5 * 65536, which is exact in 16.16 fixed point.
            THCDevice device = new THCDevice(IPAddress.Parse(a_ip), a_serial, 0x00010002, 95.5, a_old_firmware);
            device.Start();
            m_devices.Add(device);
        }

        private THCControl ConnectTo(string a_ip, string a_logname = null)
        {
            THCControl thc = new THCControl(a_logname, "THC test log");
            m_controls.Add(thc);
            // The handlers are attached before Connect, so the first report to arrive cannot be
            // missed.
            thc.OnReceive += data => m_data = data;
            thc.OnCalibrationData += data => m_calibration = data;
            thc.Connect(IPAddress.Parse(a_ip));
            Assert.True(WaitFor(() => m_data != null));
            return thc;
        }

        /// <summary>
        /// This polls up to 100 times at 30 ms, about 3 s in all. It checks the condition once more
        /// at the end, so a condition that turns true during the last sleep still passes. It
        /// returns false on timeout, and callers wrap it in Assert.True.
        /// </summary>
        private static bool WaitFor(Func<bool> a_condition)
        {
            for (int i = 0; i < 100 && !a_condition(); i++)
                Thread.Sleep(30);
            return a_condition();
        }

        private static Dictionary<uint, string> ReportedAddresses()
        {
            // ToDictionary throws if two entries share a serial, so a duplicate in the discovery
            // result also fails the test.
            return THCControl.DiscoverDevices().ToDictionary(device => device.Serial, device => device.Address.ToString());
        }

        private static string ReadLog(string a_name)
        {
            // The path is relative to the working directory of the test run.
            string path = Path.Combine("Logs", a_name);
            if (!File.Exists(path))
                return "";
            // Returning "" for a missing file lets WaitFor keep polling. The ReadWrite and Delete
            // sharing lets this read the file while the logger still holds it open.
            using (StreamReader reader = new StreamReader(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete)))
                return reader.ReadToEnd();
        }

        public void Dispose()
        {
            // Stopping a device joins its thread and closes both sockets, which frees port 32453
            // for the next test.
            foreach (THCControl thc in m_controls)
                thc.Disconnect();
            foreach (THCDevice device in m_devices)
                device.Stop();
        }

        [Fact]
        public void DiscoverFindsEachDeviceOnce()
        {
            StartDevice("127.0.0.2", 0x1A2B3C4D);
            StartDevice("127.0.0.3", 0x0000BEEF);

            IPDevDescr[] devices = THCControl.DiscoverDevices();

            // The simulated device reads from both its own socket and the broadcast socket, so it
            // may answer one request more than once. The count of 2 then also checks that replies
            // with the same serial are merged.
            Assert.Equal(2, devices.Length);
            Assert.Equal("127.0.0.2", devices.Single(device => device.Serial == 0x1A2B3C4D).Address.ToString());
            Assert.Equal("127.0.0.3", devices.Single(device => device.Serial == 0x0000BEEF).Address.ToString());
            Assert.All(devices, device => Assert.False(device.BLMode));
        }

        [Fact]
        public void SearchFindsDeviceByTextAndSkipsItInBootloader()
        {
            StartDevice("127.0.0.2", 0x1A2B3C4D);
            StartDevice("127.0.0.3", 0x0000BEEF);
            // DevDescr takes the text before ')' and parses the part after its last space as hex,
            // so the serial is 0xBEEF. Equality goes by serial alone.
            DevDescr wanted = new DevDescr("Solberio KCA 1.2 0000BEEF) IP");

            IPDevDescr found = THCControl.SearchDevice(wanted);
            Assert.Equal("Solberio KCA 1.2 0000BEEF) IP", found.ToString());
            Assert.Equal("127.0.0.3", found.Address.ToString());

            THCControl.SendBootloaderPacket(found);
            // In bootloader mode the device writes 0 into the address field of its ident. The
            // address asserted next must therefore come from where the reply was sent, not from
            // its contents.
            IPDevDescr in_bootloader = THCControl.DiscoverDevices().Single(device => device.Equals(wanted));
            Assert.True(in_bootloader.BLMode);
            Assert.Equal("127.0.0.3", in_bootloader.Address.ToString());
            // Nothing in the simulated device clears bootloader mode, so the device stays skipped
            // until it is stopped.
            Assert.Null(THCControl.SearchDevice(wanted));
        }

        [Fact]
        public void BackgroundSearchFindsDevice()
        {
            StartDevice("127.0.0.2", 0x1A2B3C4D);
            THCBgndSearch.set_dev_to_search(new DevDescr("Solberio KCA 1.2 1A2B3C4D) IP"));
            THCBgndSearch.start();
            try
            {
                Assert.True(WaitFor(() => THCBgndSearch.found() != null));
                Assert.Equal("127.0.0.2", THCBgndSearch.found().Address.ToString());
            }
            finally
            {
                // Stopping in finally keeps a failed assertion from leaving the static background
                // search running into later tests.
                THCBgndSearch.stop();
            }
        }

        [Fact]
        public void ConnectTakesIdentAndDataUntilDisconnect()
        {
            StartDevice("127.0.0.2", 0x1A2B3C4D);
            THCControl thc = new THCControl(null, null);
            IPDevDescr ident = null;
            thc.OnIdentData += device => ident = device;
            thc.OnReceive += data => m_data = data;

            thc.Connect(new DevDescr("Solberio KCA 1.2 1A2B3C4D) IP"));
            Assert.True(WaitFor(() => thc.online && ident != null && m_data != null));
            Assert.Equal(0x1A2B3C4Du, ident.Serial);
            // 95.5 * 65536 divides back to exactly 95.5, so exact equality on doubles holds here.
            Assert.Equal(95.5, m_data.Voltage);
            Assert.Equal(955u, m_data.raw);
            thc.Disconnect();
            Assert.False(thc.online);

            m_data = null;
            thc.Connect(IPAddress.Parse("127.0.0.2"));
            Assert.True(WaitFor(() => thc.online && m_data != null));
            thc.Disconnect();
            Assert.False(thc.online);

            // No device listens on 127.0.0.9. The test waits for the attempt to end and expects
            // the control to stay offline.
            thc.Connect(IPAddress.Parse("127.0.0.9"));
            Assert.True(WaitFor(() => !thc.connecting));
            Assert.False(thc.online);
        }

        [Fact]
        public void TorchOnRegulatesTowardsTargetAndTorchOffClears()
        {
            StartDevice("127.0.0.2", 0x1A2B3C4D);
            THCControl thc = ConnectTo("127.0.0.2");

            // With a target of 90 and a hysteresis of 2, the simulated 95.5 V lies above 92. Once
            // the pierce and regulation delays have passed, the device sets its move-down bit.
            thc.SendVoltagePacket(90, 200, 2, 0);
            // Whatever order the three delays take, the pierce delay plus the regulation delay is
            // at most 650 ms, well within WaitFor's 3 s. Torch on, arc ok and movement enabled are
            // set as soon as the torch is on.
            thc.SendControlPacket(true, true, 50, 500, 100);
            Assert.True(WaitFor(() => m_data.TorchOn && m_data.ArcOK && m_data.MovementEnabled));
            Assert.True(WaitFor(() => m_data.RegulationEnabled && m_data.PierceOver && m_data.MoveDOWN && !m_data.MoveUP));

            // The band is now 95 to 99 V, which contains 95.5, so neither move bit is set.
            thc.SendVoltagePacket(97, 200, 2, 0);
            Assert.True(WaitFor(() => m_data.RegulationEnabled && !m_data.MoveUP && !m_data.MoveDOWN));

            // 95.5 V is below 110 - 2 = 108, so only move up is set.
            thc.SendVoltagePacket(110, 200, 2, 0);
            Assert.True(WaitFor(() => m_data.MoveUP && !m_data.MoveDOWN));

            // Torch off clears the time the torch came on, so the status falls back to the raw
            // reading alone and every flag is clear.
            thc.SendControlPacket(false, true, 50, 500, 100);
            Assert.True(WaitFor(() => !m_data.TorchOn && !m_data.ArcOK && !m_data.MovementEnabled && !m_data.RegulationEnabled && !m_data.MoveUP));
        }

        [Fact]
        public void CalibrationPointsComeBackAfterFlush()
        {
            StartDevice("127.0.0.2", 0x1A2B3C4D);
            THCControl thc = ConnectTo("127.0.0.2");

            // The expected lists depend on the device handling these packets in the order they
            // were sent.
            thc.SendCalibrationPacket(80, 1);
            thc.SendCalibrationFlushPacket(1);
            thc.SendCalibrationPacket(100, 1);
            thc.SendCalibrationPacket(150.5, 1);
            thc.SendCalibrationGetPacket(1);

            Assert.True(WaitFor(() => m_calibration != null));
            // Flushing removes the 80 V point. Each remaining point is stored with the raw reading
            // of the moment, 955 both times.
            Assert.Equal(new uint[] { 955, 955 }, m_calibration.rawpoints);
            Assert.Equal(new double[] { 100, 150.5 }, m_calibration.results);
        }

        [Fact]
        public void CalibrationTableComesBack()
        {
            StartDevice("127.0.0.2", 0x1A2B3C4D);
            THCControl thc = ConnectTo("127.0.0.2");
            THCCalTable table = new THCCalTable();
            table.AddData(500, 50);
            table.AddData(1500, 150.25);

            thc.SendCalibrationTablePacket(table, 2);
            thc.SendCalibrationGetPacket(2);

            Assert.True(WaitFor(() => m_calibration != null));
            // These pairs are stored as sent and read back unchanged. 150.25 survives the 16.16
            // fixed-point round trip exactly.
            Assert.Equal(new uint[] { 500, 1500 }, m_calibration.rawpoints);
            Assert.Equal(new double[] { 50, 150.25 }, m_calibration.results);
        }

        [Fact]
        public void ChangeIPChangesTheReportedAddress()
        {
            StartDevice("127.0.0.2", 0x1A2B3C4D);
            StartDevice("127.0.0.3", 0x0000BEEF);
            THCControl thc = new THCControl(null, null);

            // Both devices must end up reporting the default address, so the broadcast has to
            // reach every serial.
            THCControl.SendIPDefaultBCast();
            Dictionary<uint, string> reported = ReportedAddresses();
            Assert.Equal("192.168.10.12", reported[0x1A2B3C4D]);
            Assert.Equal("192.168.10.12", reported[0x0000BEEF]);

            // The device changes only the address it reports, while its sockets stay on its
            // 127.0.0.x address. Later discovery therefore still reaches it.
            thc.SendChangeIPPacket(0x1A2B3C4D, Convertor.StringToUIntIp("127.0.0.7"), Convertor.StringToUIntIp("255.0.0.0"), 0);
            reported = ReportedAddresses();
            Assert.Equal("127.0.0.7", reported[0x1A2B3C4D]);
            Assert.Equal("192.168.10.12", reported[0x0000BEEF]);

            thc.SendChangeIPPacket(0x0000BEEF, Convertor.StringToUIntIp("127.0.0.8"), Convertor.StringToUIntIp("255.0.0.0"), 0);
            thc.SendIPDefault(0x1A2B3C4D);
            reported = ReportedAddresses();
            Assert.Equal("192.168.10.12", reported[0x1A2B3C4D]);
            Assert.Equal("127.0.0.8", reported[0x0000BEEF]);

            // A device started with old firmware takes the word at offset 8 of a change IP packet
            // as its new address and ignores the serial. 0x0000BEEF, which uses the new layout,
            // must keep 127.0.0.8.
            StartDevice("127.0.0.4", 0x00C0FFEE, true);
            THCControl.SendIPDefaultBCastOldStyle();
            reported = ReportedAddresses();
            Assert.Equal("192.168.10.12", reported[0x00C0FFEE]);
            Assert.Equal("127.0.0.8", reported[0x0000BEEF]);
        }

        [Fact]
        public void SubscribeSendsDataElsewhere()
        {
            StartDevice("127.0.0.2", 0x1A2B3C4D);
            THCControl thc = ConnectTo("127.0.0.2");
            using (UdpClient listener = new UdpClient(new IPEndPoint(IPAddress.Parse("127.0.0.5"), 0)))
            {
                // This timeout makes Receive throw instead of blocking the test when no data
                // arrives.
                listener.Client.ReceiveTimeout = 3000;
                thc.SendSubscribePacket(Convertor.StringToUIntIp("127.0.0.5"), (ushort)((IPEndPoint)listener.Client.LocalEndPoint).Port, true);

                IPEndPoint sender = null;
                THCData data = new THCData(listener.Receive(ref sender));
                Assert.Equal("127.0.0.2", sender.Address.ToString());
                Assert.Equal(95.5, data.Voltage);
            }
        }

        [Fact]
        public void LoggingWritesAndRotatesTheLog()
        {
            StartDevice("127.0.0.2", 0x1A2B3C4D);
            THCControl thc = ConnectTo("127.0.0.2", "LoggingTest");
            Assert.True(WaitFor(() => ReadLog("LoggingTest.log").Contains("volt=95.5")));
            // The first line of the log must end with the header text passed to THCControl in
            // ConnectTo.
            Assert.EndsWith("THC test log", ReadLog("LoggingTest.log").Split(new[] { Environment.NewLine }, StringSplitOptions.None)[0]);

            thc.Logging(false, null, null);
            // The first sleep lets pending writes land. The file must then stay unchanged for a
            // further 200 ms.
            Thread.Sleep(100);
            string stopped = ReadLog("LoggingTest.log");
            Thread.Sleep(200);
            Assert.Equal(stopped, ReadLog("LoggingTest.log"));

            // Creating a logger under the same name is expected to move the previous log to
            // LoggingTest.1log and start a new log with the new header.
            new THCLogger("LoggingTest", "second run");
            Assert.Equal(stopped, ReadLog("LoggingTest.1log"));
            Assert.Contains("second run", ReadLog("LoggingTest.log"));
        }
    }
}
