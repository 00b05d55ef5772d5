// Stand-in for the THC hardware (the torch height control of a plasma cutter), which no machine
// here has: it answers UDP port 32453 as THCControl writes and reads the protocol, with a
// simulated arc voltage. It reads and writes the bytes itself, without the library.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace Stubs
{
    /// <summary>
    /// Simulated THC device
    /// </summary>
    public class THCDevice
    {
        private const uint cSignature = 0x57433246;
        private const int cPort = 32453;
        private const int cMeasureTimeMS = 30;
        private static readonly string[] cStatusNames = { "movement enabled", "regulation enabled", "torch on", "arc ok", "move up", "move down", "pierce over" };

        private readonly IPAddress m_ip;
        private readonly uint m_serial;
        private readonly uint m_version;
        private readonly double m_arc_voltage;
        private readonly bool m_old_firmware;

        private Socket m_socket;
        private Socket m_bcast_socket;
        private Thread m_thread;
        private volatile bool m_running;
        private DateTime m_start;

        private uint m_address;
        private bool m_bl_mode;
        private readonly List<EndPoint> m_destinations = new List<EndPoint>();
        private readonly List<uint[]>[] m_tables = { new List<uint[]>(), new List<uint[]>(), new List<uint[]>(), new List<uint[]>() };
        private double m_target;
        private double m_hysteresis;
        private DateTime? m_torch_on_since;
        private uint m_reg_delay;
        private uint m_pierce_delay;
        private uint m_status;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="a_ip">Own address, answers go from it</param>
        /// <param name="a_serial">Serial number</param>
        /// <param name="a_version">Firmware version word, major in the high 16 bits</param>
        /// <param name="a_arc_voltage">Simulated arc voltage</param>
        /// <param name="a_old_firmware">Read change IP packets in the old layout</param>
        public THCDevice(IPAddress a_ip, uint a_serial, uint a_version, double a_arc_voltage, bool a_old_firmware)
        {
            m_ip = a_ip;
            m_serial = a_serial;
            m_version = a_version;
            m_arc_voltage = a_arc_voltage;
            m_old_firmware = a_old_firmware;
            m_address = ToUInt32(a_ip.GetAddressBytes(), 0);
        }

        /// <summary>
        /// Run one device: --ip, --serial (hex), --version (major.minor), --arc-voltage, --old-firmware
        /// </summary>
        /// <param name="a_args">Options</param>
        public static void Main(string[] a_args)
        {
            IPAddress ip = IPAddress.Parse("127.0.0.2");
            uint serial = 1;
            uint version = 0x00010000;
            double arc_voltage = 120;
            bool old_firmware = false;
            for (int i = 0; i < a_args.Length; i++)
            {
                switch (a_args[i])
                {
                    case "--ip": ip = IPAddress.Parse(a_args[++i]); break;
                    case "--serial": serial = uint.Parse(a_args[++i], NumberStyles.HexNumber); break;
                    case "--version": string[] parts = a_args[++i].Split('.'); version = (uint.Parse(parts[0]) << 16) | uint.Parse(parts[1]); break;
                    case "--arc-voltage": arc_voltage = double.Parse(a_args[++i], CultureInfo.InvariantCulture); break;
                    case "--old-firmware": old_firmware = true; break;
                    default: Console.WriteLine("unknown option " + a_args[i]); return;
                }
            }
            new THCDevice(ip, serial, version, arc_voltage, old_firmware).Start();
            Thread.Sleep(Timeout.Infinite);
        }

        /// <summary>
        /// Bind the sockets and start answering
        /// </summary>
        public void Start()
        {
            m_socket = Bind(new IPEndPoint(m_ip, cPort));
            m_bcast_socket = Bind(new IPEndPoint(IPAddress.Any, cPort));
            m_bcast_socket.EnableBroadcast = true;
            m_start = DateTime.UtcNow;
            m_running = true;
            m_thread = new Thread(Run);
            m_thread.Start();
            Print("started, serial " + m_serial.ToString("X8"));
        }

        /// <summary>
        /// Stop answering and close the sockets
        /// </summary>
        public void Stop()
        {
            m_running = false;
            m_thread.Join();
            m_socket.Close();
            m_bcast_socket.Close();
        }

        private static Socket Bind(IPEndPoint a_endpoint)
        {
            Socket socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            socket.Bind(a_endpoint);
            return socket;
        }

        private void Run()
        {
            byte[] buffer = new byte[2048];
            DateTime next_measure = DateTime.UtcNow;
            while (m_running)
            {
                List<Socket> readable = new List<Socket> { m_socket, m_bcast_socket };
                Socket.Select(readable, null, null, 10000);
                foreach (Socket socket in readable)
                {
                    EndPoint sender = new IPEndPoint(IPAddress.Any, 0);
                    int size = socket.ReceiveFrom(buffer, ref sender);
                    Take(buffer, size, sender);
                }
                if (DateTime.UtcNow >= next_measure)
                {
                    next_measure = DateTime.UtcNow.AddMilliseconds(cMeasureTimeMS);
                    Measure();
                }
            }
        }

        private void Take(byte[] a_packet, int a_size, EndPoint a_sender)
        {
            if (a_size < 8 || ToUInt32(a_packet, 0) != cSignature || Sum(a_packet, a_size) != 0)
            {
                Print("dropped a packet of " + a_size + " bytes from " + a_sender + ": bad signature or checksum");
                return;
            }
            byte argument = a_packet[7];
            switch (a_packet[4])
            {
                case 0x01:
                    Print("discover from " + a_sender);
                    Send(Ident(), a_sender);
                    break;
                case 0x02:
                    m_target = ToVolts(a_packet, 8);
                    m_hysteresis = ToVolts(a_packet, 16);
                    Print("set voltage: target " + m_target + " V, max " + ToVolts(a_packet, 12) + " V, hysteresis " + m_hysteresis + " V, table " + (argument & 3));
                    break;
                case 0x03:
                case 0x04:
                    uint address = ToUInt32(a_packet, 8);
                    uint port = ToUInt32(a_packet, 12);
                    EndPoint destination = (address == 0 && port == 0) ? a_sender : new IPEndPoint(new IPAddress(address), (int)port);
                    m_destinations.Remove(destination);
                    if (a_packet[4] == 0x03)
                        m_destinations.Add(destination);
                    Print((a_packet[4] == 0x03 ? "subscribe " : "unsubscribe ") + destination + ", " + m_destinations.Count + " subscribed");
                    break;
                case 0x05:
                    List<uint[]> table = m_tables[(argument >> 1) & 3];
                    if ((argument & 1) != 0)
                        table.Clear();
                    else
                        table.Add(new uint[] { Raw(), ToUInt32(a_packet, 8) });
                    Print("calibration table " + ((argument >> 1) & 3) + ((argument & 1) != 0 ? ": flushed" : ": point " + Raw() + " = " + ToVolts(a_packet, 8) + " V"));
                    break;
                case 0x06:
                    bool torch_on = (argument & 1) != 0;
                    m_reg_delay = ToUInt16(a_packet, 8);
                    m_pierce_delay = ToUInt16(a_packet, 12);
                    if (!torch_on)
                        m_torch_on_since = null;
                    else if (m_torch_on_since == null)
                        m_torch_on_since = DateTime.UtcNow;
                    Print("control: torch " + (torch_on ? "on" : "off") + ", arc ok " + ((argument & 2) != 0 ? "used" : "unused") + ", regulation delay " + m_reg_delay + " ms, arc fail delay " + ToUInt16(a_packet, 10) + " ms, pierce delay " + m_pierce_delay + " ms");
                    break;
                case 0x07:
                    table = m_tables[argument & 3];
                    table.Clear();
                    for (int i = 0; i < ToUInt16(a_packet, 8); i++)
                        table.Add(new uint[] { ToUInt32(a_packet, 12 + i * 8), ToUInt32(a_packet, 16 + i * 8) });
                    Print("calibration table " + (argument & 3) + " set, " + table.Count + " points");
                    break;
                case 0x08:
                    uint serial = ToUInt32(a_packet, 8);
                    uint new_address = m_old_firmware ? serial : (serial == m_serial || serial == 0xFFFFFFFF) ? ToUInt32(a_packet, 12) : 0;
                    Print("change IP for serial " + serial.ToString("X8") + (new_address != 0 ? ": address now " + new IPAddress(new_address) : ": not for this device"));
                    if (new_address != 0)
                        m_address = new_address;
                    break;
                case 0x09:
                    Print("bootloader request for serial " + ToUInt32(a_packet, 8).ToString("X8"));
                    if (ToUInt32(a_packet, 8) == m_serial)
                    {
                        m_bl_mode = true;
                        Print("in bootloader mode");
                    }
                    break;
                case 0x0A:
                    table = m_tables[argument & 3];
                    byte[] reply = Packet(12 + table.Count * 8 + 1);
                    Put(reply, 4, 0xFFFFFFFF);
                    Put(reply, 8, (uint)table.Count | (1u << 16));
                    for (int i = 0; i < table.Count; i++)
                    {
                        Put(reply, 12 + i * 8, table[i][0]);
                        Put(reply, 16 + i * 8, table[i][1]);
                    }
                    reply[reply.Length - 1] = (byte)(256 - Sum(reply, reply.Length));
                    Print("calibration get, table " + (argument & 3) + ": " + table.Count + " points");
                    Send(reply, a_sender);
                    break;
                default:
                    Print("unknown command " + a_packet[4]);
                    break;
            }
        }

        private byte[] Ident()
        {
            byte[] ident = Packet(24);
            Put(ident, 4, m_version);
            Put(ident, 8, m_serial);
            Put(ident, 12, m_bl_mode ? 0 : m_address);
            if (Sum(ident, ident.Length) == 0)
                ident[23] = 1;
            return ident;
        }

        private void Measure()
        {
            uint status = Raw();
            if (m_torch_on_since != null)
            {
                double on_ms = (DateTime.UtcNow - m_torch_on_since.Value).TotalMilliseconds;
                status |= 0x1000 | 0x4000 | 0x8000;
                if (on_ms >= m_pierce_delay)
                    status |= 0x40000;
                if (on_ms >= m_pierce_delay + m_reg_delay)
                {
                    status |= 0x2000;
                    if (m_arc_voltage < m_target - m_hysteresis)
                        status |= 0x10000;
                    if (m_arc_voltage > m_target + m_hysteresis)
                        status |= 0x20000;
                }
            }
            if (status != m_status)
            {
                string names = "";
                for (int bit = 0; bit < cStatusNames.Length; bit++)
                    if ((status & (0x1000u << bit)) != 0)
                        names += " " + cStatusNames[bit];
                Print("state:" + (names == "" ? " idle" : names));
                m_status = status;
            }

            byte[] data = Packet(20);
            Put(data, 4, (uint)(DateTime.UtcNow - m_start).TotalMilliseconds);
            Put(data, 8, status);
            Put(data, 12, (uint)(m_arc_voltage * 65536));
            data[16] = (byte)(256 - Sum(data, data.Length));
            foreach (EndPoint destination in m_destinations)
                Send(data, destination);
        }

        private uint Raw()
        {
            return (uint)(m_arc_voltage * 10) & 0xFFF;
        }

        private void Send(byte[] a_packet, EndPoint a_destination)
        {
            m_socket.SendTo(a_packet, a_destination);
        }

        private static byte[] Packet(int a_size)
        {
            byte[] packet = new byte[a_size];
            Put(packet, 0, cSignature);
            return packet;
        }

        private void Print(string a_text)
        {
            Console.WriteLine(m_ip + ": " + a_text);
        }

        private static byte Sum(byte[] a_packet, int a_size)
        {
            byte sum = 0;
            for (int i = 0; i < a_size; i++)
                sum += a_packet[i];
            return sum;
        }

        private static double ToVolts(byte[] a_packet, int a_index)
        {
            return ToUInt32(a_packet, a_index) / 65536.0;
        }

        private static uint ToUInt16(byte[] a_packet, int a_index)
        {
            return (uint)(a_packet[a_index] | (a_packet[a_index + 1] << 8));
        }

        private static uint ToUInt32(byte[] a_packet, int a_index)
        {
            return ToUInt16(a_packet, a_index) | (ToUInt16(a_packet, a_index + 2) << 16);
        }

        private static void Put(byte[] a_packet, int a_index, uint a_value)
        {
            for (int i = 0; i < 4; i++)
                a_packet[a_index + i] = (byte)(a_value >> (8 * i));
        }
    }
}
