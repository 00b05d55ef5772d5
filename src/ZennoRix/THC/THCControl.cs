/*
 * Manages one UDP link to a THC device and finds such devices on the local network. Connect opens
 * a UdpClient to the device, starts UDPReaderProc in the background, and sends discovery and
 * subscribe packets. The reader checks each datagram from the device and passes it to
 * ProcessReceivedPacket, which raises OnReceive, OnCalibrationData or OnIdentData. The reader and
 * the public methods share the state field and the client: a reply timeout, a read error or
 * Disconnect all end in ClearDeviceData, which returns the link to Offline so Connect can run
 * again. Outgoing commands are built on a common header and get a checksum that makes all packet
 * bytes sum to zero modulo 256.
 */
using ZennoRix.Communication;
using ZennoRix.Devices;
using ZennoRix.Tools;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace ZennoRix.THC
{
    /// <summary>
    /// Control for THC device
    /// </summary>
    public class THCControl
    {
        /// <summary>
        /// Link state shared by the caller's thread and the reader. Connect only runs from Offline;
        /// the reader sets Online when a packet arrives from DestIP; Disconnect sets Disconnected
        /// to stop the reader loop; ClearDeviceData sets Offline again.
        /// </summary>
        private enum ConnectionState : int
        {
            Offline = 0,
            Connecting = 1,
            Online = 2,
            Disconnected = 3
        }

        /// <summary>
        /// Handler for received THC data
        /// </summary>
        public delegate void ReceiveDataDelegate(THCData data);
        /// <summary>
        /// Handler for received calibration data
        /// </summary>
        public delegate void ReceiveCalibrationDelegate(THCCalibrationData data);
        /// <summary>
        /// Handler for received Ident packet
        /// </summary>
        public delegate void ReceiveIdentDelegate(IPDevDescr device);

        /// <summary>
        /// Has the same signature as UDPReaderProc so the reader can be started with the delegate's
        /// BeginInvoke.
        /// </summary>
        private delegate void UDPReaderDelegate(THCControl instance);

        /// <summary>
        /// Receive data event handler.
        /// Fired when data was received
        /// </summary>
        public event ReceiveDataDelegate OnReceive;
        /// <summary>
        /// Receive calibration event handler.
        /// Fired when calibration data was received
        /// </summary>
        public event ReceiveCalibrationDelegate OnCalibrationData;
        /// <summary>
        /// Receive Ident event handler.
        /// Fired when Ident packet was received
        /// </summary>
        public event ReceiveIdentDelegate OnIdentData;

        /// <summary>
        /// If THC is connected
        /// </summary>
        public bool online { get { return state == ConnectionState.Online; } }
        /// <summary>
        /// If device is trying to connect
        /// </summary>
        public bool connecting { get { return state == ConnectionState.Connecting; } }

        /// <summary>
        /// Replaced with a new client on each Connect, and closed by ClearDeviceData.
        /// </summary>
        private UdpClient device = new UdpClient();
        /// <summary>
        /// Only datagrams whose sender address equals this one are handled by the reader.
        /// </summary>
        private IPAddress DestIP;
        /// <summary>
        /// Read and written by both the reader and the calling thread without locking.
        /// </summary>
        private ConnectionState state;
        /// <summary>
        /// Handle from starting the reader; Disconnect waits on it until the reader has returned.
        /// </summary>
        private IAsyncResult asyncresult;
        /// <summary>
        /// Created on a background thread, so it can still be null just after construction or after
        /// Logging(true); every use checks it for null first.
        /// </summary>
        private THCLogger logger;
        /// <summary>
        /// Holds only the last thread started to build a logger; nothing waits on it.
        /// </summary>
        private Thread instance_thread;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="a_logging">Enable logging for device class</param>
        /// <param name="a_first_string">First string for logger log</param>
        public THCControl(bool a_logging, string a_first_string)
        {
            // With logging off, no thread is started and logger stays null, so all log calls do
            // nothing.
            if (a_logging == true)
            {
                instance_thread = new Thread(delegate() {
                    logger = new THCLogger("THCControl", a_first_string);
                });
                instance_thread.Start();
            }
        }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="a_logname">Name for log file</param>
        /// <param name="a_first_string">First string for logger log</param>
        public THCControl(string a_logname, string a_first_string)
        {
            // A null log name means no logging. Any other name starts a thread that builds the
            // logger under that name.
            if (a_logname != null)
            {
                instance_thread = new Thread(delegate()
                {
                    logger = new THCLogger(a_logname, a_first_string);
                });
                instance_thread.Start();
            }
        }

        /// <summary>
        /// For UDP read thread proc
        /// </summary>
        /// <param name="instance"></param>
        static public void UDPReaderProc(THCControl instance)
        {
            // EndReceive fills sender_ep with the address of the datagram's sender.
            IPEndPoint sender_ep = null;
            byte[] packet = null;

            if (instance.logger != null)
                instance.logger.AddString("Opening reply");

            // The loop stops only when Disconnect sets Disconnected or when an exception returns
            // early. A timeout clears the device but stays in the loop.
            while (instance.state != ConnectionState.Disconnected)
            {
                try
                {
                    // Each pass waits at most 1500 ms for one datagram. If none arrives in that
                    // time, the device is treated as lost.
                    IAsyncResult result = instance.device.BeginReceive(null, null);

                    if (result.AsyncWaitHandle.WaitOne(1500, false))
                    {
                        packet = instance.device.EndReceive(result, ref sender_ep);

                        // Datagrams from any other sender are dropped. The first one accepted from
                        // DestIP is what moves the state from Connecting to Online.
                        if (packet != null && sender_ep.Address.Equals(instance.DestIP))
                        {
                            instance.state = ConnectionState.Online;
                            instance.ProcessReceivedPacket(packet, sender_ep);
                        }
                    }
                    else
                    {
                        if (instance.logger != null)
                            instance.logger.AddString("Reply timeout");
                        // Sets Offline and closes the client while the loop is still running.
                        instance.ClearDeviceData();
                    }
                }
                catch (Exception ex)
                {
                    if (instance.logger != null)
                        instance.logger.AddString("Exception : " + ex.Message + " in read UDP");
                    // Any receive error closes the link and ends the thread.
                    instance.ClearDeviceData();
                    return;
                }
            }
            if(instance.logger != null)
                instance.logger.AddString("End UDP thread");
            // Runs after Disconnect stops the loop, so the link ends Offline and the client is
            // closed. Disconnect's wait returns only after this point.
            instance.ClearDeviceData();
        }

        /// <summary>
        /// ReceiveData handler provider
        /// </summary>
        private void ProcessReceivedPacket(byte[] packet, IPEndPoint sender)
        {
            // The packet is tried as a measurement, then as calibration data, then as an Ident
            // reply. A packet that matches none of these, or any exception here, clears the device
            // and takes the link offline.
            try
            {
                // Rejects packets that are short, have a bad signature, carry the calibration
                // marker or fail the checksum. Calibration replies therefore fall through to the
                // next check.
                THCData data = CreateTHCPacket(packet);
                if(null!=data)
                {
                    if (logger != null)
                        logger.AddTHCData(data);

                    if(OnReceive != null)
                        OnReceive(data);
                    return;
                }
                else
                {
                    THCCalibrationData calibration = CreateTHCCalibrationData(packet);
                    if(null!=calibration)
                    {
                        if (logger != null)
                            logger.AddTHCCalibration(calibration);
                        if (null != OnCalibrationData)
                            OnCalibrationData(calibration);
                        return;
                    }
                    else
                    {
                        // Ident replies are accepted only at exactly cIdentPackSize bytes. They
                        // carry no checksum check.
                        IPDevDescr ident = BuildIPDevDescr(packet, packet.Length, sender);

                        if (ident != null)
                        {
                            if (null != OnIdentData) //Ident
                                OnIdentData(ident);
                        }
                        else
                            ClearDeviceData();
                    }
                }
            }
            catch
            {
                ClearDeviceData();
            }
        }

        /// <summary>
        /// Return current computer system all time in milliseconds
        /// </summary>
        /// <returns></returns>
        static private double GetTimeNow()
        {
            // Milliseconds since 1970-01-01 UTC, as a double with a fractional part.
            return DateTime.UtcNow.Subtract(new DateTime(1970, 1, 1)).TotalMilliseconds;
        }

        #region DiscoveryFunctions
        /// <summary>
        /// Search active devices in network
        /// </summary>
        /// <returns></returns>
        static public IPDevDescr[] DiscoverDevices()
        {
            // Devices found by the shared DiscoveryUDP search come first. Devices found by this
            // method's own broadcast are added after them.
            List<DevDescr> l = DiscoveryUDP.Search(DevFamily.THC);

            IPHostEntry ipHostInfo = Dns.GetHostEntry(Dns.GetHostName());
            // One slot for each local address. Slots for addresses that are not IPv4 stay null and
            // are skipped when reading.
            Socket[] s = new Socket[ipHostInfo.AddressList.Length];

            int i = 0;

            // The same checksummed discovery packet is broadcast from each local IPv4 address.
            byte[] data = SetChecksum(CreateDiscoveryPacket());

            try
            {
                foreach (IPAddress ip in ipHostInfo.AddressList)
                {
                    if (ip.AddressFamily == AddressFamily.InterNetwork)
                    {
                        // Each socket is bound to its local address on a port the system picks, so
                        // replies come back through the interface that sent the request.
                        s[i] = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
                        EndPoint ep = new IPEndPoint(ip, 0);
                        s[i].Bind(ep);
                        s[i].EnableBroadcast = true;
                        // Non-blocking, so the read loop below does not wait once no more
                        // datagrams are queued.
                        s[i].Blocking = false;
                        s[i].SendTo(data, new IPEndPoint(IPAddress.Broadcast, THCConstants.cADCPort));
                    }
                    else
                        s[i] = null;
                    i++;
                }
            }
            catch (Exception ex)
            {
                throw new Exception("Discovery error : " + ex.Message);
            }
            // Replies have only these 200 ms to arrive before the sockets are read.
            Thread.Sleep(200);

            ArrayList found = new ArrayList();
            byte[] buf = new byte[3000];
            IPDevDescr d;

            for (i = 0; i < s.Length; i++)
            {
                if(s[i] == null)
                    continue;

                try
                {
                    int num;
                    EndPoint ep = new IPEndPoint(IPAddress.Any, THCConstants.cADCPort);
                    // Reads every datagram already queued on this socket. With none left, a
                    // non-blocking socket throws a SocketException, which is caught and moves on
                    // to the next socket.
                    while ((num = s[i].ReceiveFrom(buf, ref ep)) != 0)
                    {
                        // Datagrams that are not valid Ident replies give null and are not added.
                        d = BuildIPDevDescr(buf, num, ep);
                        if (d != null && found.BinarySearch(d) < 0)
                        {
                            found.Add(d);
                        }
                        ep = new IPEndPoint(IPAddress.Any, 5001);
                    }
                }
                catch (SocketException)
                {
                }
                catch (Exception ex)
                {
                    throw new Exception("Discovery error : " + ex.Message);
                }
            }

            // Adds broadcast results that are not already in the DiscoveryUDP list, compared with
            // List.Contains.
            foreach (object item in found)
            {
                IPDevDescr dev = item as IPDevDescr;
                if (l.Contains(dev))
                    continue;
                l.Add(dev);
            }

            IPDevDescr[] list = new IPDevDescr[l.Count];
            l.CopyTo(list);
            return list;

        }

        /// <summary>
        /// Search connected device in network
        /// </summary>
        /// <param name="a_device"></param>
        /// <param name="a_logger"></param>
        /// <returns></returns>
        static public IPDevDescr SearchDevice(DevDescr a_device, THCLogger a_logger)
        {
            // Runs a full network discovery on each call, including the 200 ms wait.
            IPDevDescr[] l = DiscoverDevices();

            IPDevDescr d;
            for (int i = 0; i < l.Length; i++)
            {
                d = l[i];
                if (a_logger != null)
                {
                    a_logger.AddString("Search device " + d.ToString());
                }
                // Returns the first match that is not in BLMode. Matching devices in BLMode are
                // passed over, and null is returned if nothing qualifies.
                if (d.Equals(a_device))
                {
                    if (!d.BLMode)
                    {
                        return d;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Search connected device in network
        /// </summary>
        /// <param name="a_device"></param>
        /// <returns></returns>
        static public IPDevDescr SearchDevice(DevDescr a_device)
        {
            return SearchDevice(a_device, null);
        }

        #endregion

        #region UDPFunctions
        /// <summary>
        /// Connect UDP to device with specified description
        /// </summary>
        /// <param name="device"></param>
        public void Connect(DevDescr device)
        {
            if (logger != null)
                logger.AddString("Connecting to device " + device.ToString());
            IPDevDescr d = SearchDevice(device);
            // If the device is not found, the method returns with no connection and the state
            // unchanged.
            if (d == null)
            {
                return;
            }
            Connect(d.Address);
        }

        /// <summary>
        /// Connect UDP to device with specified IP address
        /// </summary>
        /// <param name="destIP"></param>
        public void Connect(IPAddress destIP)
        {
            // Calls made while Connecting, Online or Disconnected are ignored, so a link must be
            // Offline before it can be reconnected.
            if (state != ConnectionState.Offline)
                return;
            if (logger != null)
                logger.AddString("Connecting to device with IP " + destIP.ToString());

            device = new UdpClient();
            DestIP = destIP;
            try
            {
                // The state is set before the reader starts, so the reader's loop condition sees
                // Connecting rather than a leftover state.
                state = ConnectionState.Connecting;
                device.Connect(DestIP, THCConstants.cADCPort);

                UDPReaderDelegate reader = new UDPReaderDelegate(UDPReaderProc);
                // The reader is already listening before the discovery and subscribe packets ask
                // the device to reply.
                asyncresult = reader.BeginInvoke(this, null, null);

                SendDiscoveryPacket();
                // Sends subscribe with address and port 0, three times.
                SendSubscribePacket(true);
            }
            catch (Exception ex)
            {
                if (logger != null)
                    logger.AddString("Exception : " + ex.Message + " in read UDP");
                // Any failure during setup closes the new client and returns to Offline.
                ClearDeviceData();
            }
        }

        /// <summary>
        /// Send discovery packet to connected device
        /// </summary>
        private void SendDiscoveryPacket()
        {
            Log("send discovery");
            byte[] b = CreateDiscoveryPacket();
            // SetChecksum writes into b itself, so the length of b still matches the array that is
            // sent.
            device.Send(SetChecksum(b), b.Length);
        }

        /// <summary>
        /// Terminate UDP channel
        /// </summary>
        public void Disconnect()
        {
            if (state != ConnectionState.Offline)
            {
                try
                {
                    // Unsubscribe is sent only while a link is active or being set up.
                    if ((state == ConnectionState.Online) || (state == ConnectionState.Connecting))
                    {
                        SendSubscribePacket(false);
                    }
                    state = ConnectionState.Disconnected;
                    // Blocks until the reader leaves its loop. That takes up to about 1500 ms, the
                    // length of one receive wait. Exceptions are swallowed.
                    asyncresult.AsyncWaitHandle.WaitOne();
                }
                catch
                {

                }
            }
        }
        #endregion

        /// <summary>
        /// Clear device
        /// </summary>
        private void ClearDeviceData()
        {
            if (logger != null)
                logger.AddString("Device data cleared");

            // Offline lets Connect run again. Closing the client makes any further send on it
            // fail; SendPacket swallows that failure.
            state = ConnectionState.Offline;
            device.Close();
        }

        /// <summary>
        /// Write message to log
        /// </summary>
        /// <param name="a_message"></param>
        public void Log(string a_message)
        {
            if(logger != null)
                logger.AddString(a_message);
        }

        /// <summary>
        /// Logger managment
        /// </summary>
        /// <param name="a_enabled"></param>
        /// <param name="a_log_name"></param>
        /// <param name="a_first_string"></param>
        public void Logging(bool a_enabled, string a_log_name, string a_first_string)
        {
            if(a_enabled == false)
            {
                // Logging stops at once. A new logger from Logging(true) appears only after its
                // thread has run, and until then the previous logger, if any, is still used.
                logger = null;
            }
            else
            {
                instance_thread = new Thread(delegate()
                {
                    logger = new THCLogger(a_log_name, a_first_string);
                });
                instance_thread.Start();
            }
        }

        #region SendCommands
        /// <summary>
        /// Send voltage packet to THC
        /// </summary>
        /// <param name="SetVoltage"></param>
        /// <param name="MaxVoltage"></param>
        /// <param name="Hysteresis"></param>
        /// <param name="TableNumber"></param>
        public void SendVoltagePacket(double SetVoltage, double MaxVoltage, double Hysteresis, uint TableNumber)
        {
            if (logger != null)
                logger.AddTHCVoltage(SetVoltage, MaxVoltage, Hysteresis);
            // Sent three times through the connected client, with send errors ignored.
            SendPacketRepeated(CreateVoltagePacket(SetVoltage, MaxVoltage, Hysteresis, TableNumber));
        }

        /// <summary>
        /// Send torch on/off packet to THC
        /// </summary>
        /// <param name="TorchOn"></param>
        /// <param name="arc_ok_used"></param>
        /// <param name="arc_fail_ms"></param>
        /// <param name="pierce_delay_ms"></param>
        /// <param name="reg_delay_ms"></param>
        public void SendControlPacket(bool TorchOn, bool arc_ok_used, int reg_delay_ms, int arc_fail_ms, int pierce_delay_ms)
        {
            if (logger != null)
                logger.AddTHCTorch(TorchOn, arc_ok_used, reg_delay_ms, arc_fail_ms, pierce_delay_ms );
            // Sends the torch flags and the three delays, each cut to 16 bits, three times.
            SendPacketRepeated(CreateControlPacket(TorchOn, arc_ok_used, reg_delay_ms, arc_fail_ms, pierce_delay_ms ));
        }

        /// <summary>
        /// Send ip change packet to THC
        /// </summary>
        /// <param name="Serial"></param>
        /// <param name="addr"></param>
        /// <param name="mask"></param>
        /// <param name="gw"></param>
        public void SendChangeIPPacket(uint Serial, uint addr, uint mask, uint gw)
        {
            Log("Send change IP");
            // Broadcast rather than sent to DestIP, so it works without a connection. The packet
            // carries the serial at offset 8, then address, mask and gateway.
            SendRawPacket(CreateChangeIPPacket(Serial, addr, mask, gw));
        }

        /// <summary>
        /// Send change IP support logic packet
        /// </summary>
        /// <param name="Serial"></param>
        public void SendChangeIPPacket(uint Serial)
        {
            Log("Send change IP");
            // Same broadcast with address, mask and gateway all zero.
            SendRawPacket(CreateChangeIPPacket(Serial, 0, 0, 0));
        }

        /// <summary>
        /// Send settings IP to default
        /// </summary>
        /// <param name="Serial"></param>
        public void SendIPDefault(uint Serial)
        {
            Log("Send change IP");
            // Same broadcast for the given serial, with fixed address and mask values and a zero
            // gateway.
            SendRawPacket(CreateChangeIPPacket(Serial, 0x0C0AA8C0, 0x00FFFFFF, 0x00000000));//Change to broadcast
        }

        /// <summary>
        /// Send Change IP to broadcast
        /// </summary>
        static public void SendIPDefaultBCast()
        {
            // Static broadcast that uses UInt32.MaxValue in the serial field with the same fixed
            // values.
            SendRawPacket(CreateChangeIPPacket(UInt32.MaxValue, 0x0C0AA8C0, 0x00FFFFFF, 0x00000000));//Change to broadcast
        }

        /// <summary>
        /// Old style IP default broadcast
        /// </summary>
        static public void SendIPDefaultBCastOldStyle()
        {
            // Uses the layout without a serial field, so the address sits at offset 8.
            SendRawPacket(CreateChangeIPPacket(0x0C0AA8C0, 0x00FFFFFF, 0x00000000));//Change to broadcast
        }

        /// <summary>
        /// Send subscribe packet
        /// </summary>
        /// <param name="subcsribe"></param>
        public void SendSubscribePacket(bool subcsribe)
        {
            Log("Subscribing");
            // Address and port 0 in the packet.
            SendSubscribePacket(0,0,subcsribe);
        }

        /// <summary>
        /// Send subscribe packet with alternize IP and port configuration
        /// </summary>
        /// <param name="addr1"></param>
        /// <param name="port1"></param>
        /// <param name="subcsribe"></param>
        public void SendSubscribePacket(uint addr1, ushort port1, bool subcsribe)
        {
            Log("Subscribing");
            // The flag picks CMD_SUBSCRIBE or CMD_UNSUBSCRIBE. Both use the same packet size and
            // layout.
            SendPacketRepeated(CreateSubscribePacket(addr1, port1, subcsribe));
        }

        /// <summary>
        /// Send flush calibration storage
        /// </summary>
        /// <param name="TableNumber"></param>
        public void SendCalibrationFlushPacket(uint TableNumber)
        {
            Log("Flushing calibration");
            // Sent three times with bit 0 of byte 7 set, which marks a flush rather than a stored
            // value.
            SendPacketRepeated(CreateCalibrationFlushPacket(TableNumber));
        }

        /// <summary>
        /// Send calibration storage
        /// </summary>
        /// <param name="CurrVoltage"></param>
        /// <param name="TableNumber"></param>
        public void SendCalibrationPacket(double CurrVoltage, uint TableNumber)
        {
            Log("Putting calibration");
            // Sent only once, unlike the flush and table packets.
            SendPacket(CreateCalibrationPacket(CurrVoltage, TableNumber));
        }

        /// <summary>
        /// Send bootloader request packet
        /// </summary>
        /// <param name="a_device"></param>
        static public void SendBootloaderPacket(IPDevDescr a_device)
        {
            // Broadcast with the device's serial at offset 8. The device's address is not used.
            SendRawPacket(CreateBootloaderPacket(a_device));
        }

        /// <summary>
        /// Send calibration get packet
        /// </summary>
        /// <param name="TableNumber"></param>
        public void SendCalibrationGetPacket(uint TableNumber)
        {
            Log("Getting calibration");
            // Sent once. The reply arrives through the reader as calibration data and raises
            // OnCalibrationData.
            SendPacket(CreateCalibrationGetPacket(TableNumber));
        }

        /// <summary>
        /// Send calibration table
        /// </summary>
        /// <param name="a_table"></param>
        /// <param name="TableNumber"></param>
        public void SendCalibrationTablePacket(THCCalTable a_table, uint TableNumber)
        {
            Log("Setting calibration table");
            // The table's bytes follow an 8-byte header built in CreateTableWritePacket, not
            // CreateBasicPacket.
            SendPacketRepeated(CreateTableWritePacket(a_table.GetPacketData(), TableNumber));
        }
        #endregion
        #region PacketCreationFunctions

        /// <summary>
        /// Create base packet for UDP protocol
        /// </summary>
        /// <param name="a_command"></param>
        /// <returns></returns>
        static private byte[] CreateBasicPacket(Commands a_command)
        {
            // Header layout shared by every command: bytes 0-3 hold the signature, byte 4 the
            // command, byte 5 the packet size, byte 6 the checksum (filled in by SetChecksum), and
            // byte 7 command flags or a table number. Payload starts at offset 8.
            int packetsize = 0;
            byte[] SendData;
            switch (a_command)
            {
                case Commands.CMD_SET_VOLTAGE:
                    packetsize = THCConstants.cVoltagePackSize;
                    break;
                case Commands.CMD_DISCOVER:
                    packetsize = THCConstants.cDiscoverPackSize;
                    break;
                case Commands.CMD_SUBSCRIBE:
                    packetsize = THCConstants.cSubscribePackSize;
                    break;
                case Commands.CMD_UNSUBSCRIBE:
                    packetsize = THCConstants.cSubscribePackSize;
                    break;
                case Commands.CMD_CALIBRATION:
                    packetsize = THCConstants.cCalibrationPackSize;
                    break;
                case Commands.CMD_CONTROL:
                    packetsize = THCConstants.cControlPackSize;
                    break;
                case Commands.CMD_CHANGE_IP:
                    packetsize = THCConstants.cChangeIPPackSize;
                    break;
                case Commands.CMD_BOOTLOADER:
                    packetsize = THCConstants.cBootloaderPackSize;
                    break;
                case Commands.CMD_CALIBRATION_GET:
                    packetsize = THCConstants.cCalibrationGetPackSize;
                    break;
                // The table command has a variable size, so asking for it here throws.
                // CreateTableWritePacket builds that packet instead.
                case Commands.CMD_CALIBRATION_TAB_SET:
                default:
                    throw new Exception("Bad command");
            }

            SendData = new byte[packetsize];
            Convertor.UInt32ToArray(THCConstants.cTHCSignature, SendData, 0);
            SendData[4] = (byte)a_command;
            // Only the low 8 bits of the size fit in this byte.
            SendData[5] = (byte)packetsize;

            return SendData;
        }

        /// <summary>
        /// Create discovery packet sequence
        /// </summary>
        /// <returns></returns>
        static public byte[] CreateDiscoveryPacket()
        {
            return CreateBasicPacket(Commands.CMD_DISCOVER);
        }

        /// <summary>
        /// Create Torch control sequence
        /// </summary>
        /// <param name="TorchOn"></param>
        /// <param name="UseArcOk"></param>
        /// <param name="arc_fail_ms"></param>
        /// <param name="pierce_delay_ms"></param>
        /// <param name="reg_delay_ms"></param>
        static private byte[] CreateControlPacket(bool TorchOn, bool UseArcOk, int reg_delay_ms, int arc_fail_ms, int pierce_delay_ms)
        {
            byte[] SendData = CreateBasicPacket(Commands.CMD_CONTROL);

            // Bit 0 turns the torch on and bit 1 enables arc OK. For example, torch on with arc OK
            // gives 0x03.
            SendData[7] = 0x00;

            if (TorchOn)
            {
                SendData[7] |= 0x01;
            }

            if (UseArcOk == true)
            {
                SendData[7] |= 0x02;
            }

            // The int delays are cut to UInt16. A value of 70000 would be sent as 4464 (70000 -
            // 65536).
            Convertor.UInt16ToArray((UInt16)reg_delay_ms, SendData, 8);
            Convertor.UInt16ToArray((UInt16)arc_fail_ms, SendData, 10);
            Convertor.UInt16ToArray((UInt16)pierce_delay_ms, SendData, 12);

            return SendData;
        }

        /// <summary>
        /// Create change IP packet sequence
        /// </summary>
        /// <param name="Serial"></param>
        /// <param name="addr"></param>
        /// <param name="mask"></param>
        /// <param name="gw"></param>
        /// <returns></returns>
        static private byte[] CreateChangeIPPacket(uint Serial, uint addr, uint mask, uint gw)
        {
            byte[] SendData = CreateBasicPacket(Commands.CMD_CHANGE_IP);

            // New layout: serial at 8, address at 12, mask at 16, gateway at 20, each as a 32-bit
            // value.
            Convertor.UInt32ToArray(Serial, SendData, 8);
            Convertor.UInt32ToArray(addr, SendData, 12);
            Convertor.UInt32ToArray(mask, SendData, 16);
            Convertor.UInt32ToArray(gw, SendData, 20);

            return SendData;
        }

        /// <summary>
        /// Create change IP packet sequence old style
        /// </summary>
        /// <param name="addr"></param>
        /// <param name="mask"></param>
        /// <param name="gw"></param>
        /// <returns></returns>
        static private byte[] CreateChangeIPPacket(uint addr, uint mask, uint gw)
        {
            byte[] SendData = CreateBasicPacket(Commands.CMD_CHANGE_IP);

            // Layout without a serial: address at 8, mask at 12, gateway at 16.
            Convertor.UInt32ToArray(addr, SendData, 8);
            Convertor.UInt32ToArray(mask, SendData, 12);
            Convertor.UInt32ToArray(gw, SendData, 16);

            return SendData;
        }

        /// <summary>
        /// Create change IP packet sequence reset
        /// </summary>
        /// <returns></returns>
        static private byte[] CreateChangeIPPacketReset()
        {
            byte[] SendData = CreateBasicPacket(Commands.CMD_CHANGE_IP); 
            // Writes zero into the first payload field; the rest of the payload stays zero from
            // array creation.
            Convertor.UInt32ToArray(0, SendData, 8); 
            return SendData;
        }

        /// <summary>
        /// Create bootloader request packet
        /// </summary>
        /// <param name="a_device"></param>
        /// <returns></returns>
        static private byte[] CreateBootloaderPacket(IPDevDescr a_device)
        {
            byte[] SendData = CreateBasicPacket(Commands.CMD_BOOTLOADER);

            Convertor.UInt32ToArray(a_device.Serial, SendData, 8);

            return SendData;
        }

        /// <summary>
        /// Create subscribe packet sequence and magage write/subscribe
        /// </summary>
        /// <param name="addr1"></param>
        /// <param name="port1"></param>
        /// <param name="subscribe"></param>
        /// <returns></returns>
        static private byte[] CreateSubscribePacket(uint addr1, ushort port1, bool subscribe)
        {
            byte[] SendData;

            if (subscribe)
            {
                SendData = CreateBasicPacket(Commands.CMD_SUBSCRIBE);
            }
            else               
            {
                SendData = CreateBasicPacket(Commands.CMD_UNSUBSCRIBE);
            }
            
            Convertor.UInt32ToArray(addr1, SendData, 8);
            // The 16-bit port is written as a full 32-bit field at offset 12.
            Convertor.UInt32ToArray(port1, SendData, 12);

            return SendData;
        }

        /// <summary>
        /// Create voltage packet sequence
        /// </summary>
        /// <param name="Voltage"></param>
        /// <param name="VoltageMax"></param>
        /// <param name="VoltageHyst"></param>
        /// <param name="TableNumber"></param>
        /// <returns></returns>
        static private byte[] CreateVoltagePacket(double Voltage, double VoltageMax, double VoltageHyst, uint TableNumber)
        {
            byte[] SendData = CreateBasicPacket(Commands.CMD_SET_VOLTAGE);

            // Each voltage goes through THCData.ConvertDoubleToInternal and is stored as a 32-bit
            // value at offsets 8, 12 and 16.
            Convertor.UInt32ToArray(THCData.ConvertDoubleToInternal(Voltage), SendData, 8);
            Convertor.UInt32ToArray(THCData.ConvertDoubleToInternal(VoltageMax), SendData, 12);
            Convertor.UInt32ToArray(THCData.ConvertDoubleToInternal(VoltageHyst), SendData, 16);

            // Only tables 0-3 can be addressed. A TableNumber of 5 keeps its low two bits and
            // selects table 1.
            SendData[7] = (byte)(TableNumber & 3);

            return SendData;
        }

        /// <summary>
        /// Create calibration flush packet sequence
        /// </summary>
        /// <param name="TableNumber"></param>
        /// <returns></returns>
        static private byte[] CreateCalibrationFlushPacket(uint TableNumber)
        {
            byte[] SendData = CreateBasicPacket(Commands.CMD_CALIBRATION);

            // The table goes in bits 1-2 and bit 0 marks a flush. For example, table 2 gives (2 <<
            // 1) | 1 = 5.
            SendData[7] = (byte)(((TableNumber & 3) << 1) | 1);

            return SendData;
        }

        /// <summary>
        /// Create calibration packet sequence
        /// </summary>
        /// <param name="CurrVoltage"></param>
        /// <param name="TableNumber"></param>
        /// <returns></returns>
        static private byte[] CreateCalibrationPacket(double CurrVoltage, uint TableNumber)
        {
            byte[] SendData = CreateBasicPacket(Commands.CMD_CALIBRATION);

            Convertor.UInt32ToArray(THCData.ConvertDoubleToInternal(CurrVoltage), SendData, 8);
            // Same table position as the flush, but with bit 0 clear. For example, table 2 gives
            // 4.
            SendData[7] = (byte)((TableNumber & 3) << 1);
            return SendData;
        }

        /// <summary>
        /// Create calibration get packet seq
        /// </summary>
        /// <param name="TableNumber"></param>
        /// <returns></returns>
        static private byte[] CreateCalibrationGetPacket(uint TableNumber)
        {
            byte[] SendData = CreateBasicPacket(Commands.CMD_CALIBRATION_GET);
            // The table number is masked to 0-3, like the voltage packet.
            SendData[7] = (byte)(TableNumber & 3);
            return SendData;
        }

        /// <summary>
        /// Create table write packet
        /// </summary>
        /// <param name="a_table_data"></param>
        /// <param name="TableNumber"></param>
        /// <returns></returns>
        static private byte[] CreateTableWritePacket(byte[] a_table_data, uint TableNumber)
        {
            int packetsize;
            byte[] SendData;

            // The header is 2 x 2 + 4 = 8 bytes, so the table data starts at offset 8. For
            // example, 100 table bytes make a 108-byte packet.
            packetsize = (sizeof(UInt16) * 2) + sizeof(UInt32) + a_table_data.Length;

            SendData = new byte[packetsize];
            Convertor.UInt32ToArray(THCConstants.cTHCSignature, SendData, 0);
            SendData[4] = (byte)Commands.CMD_CALIBRATION_TAB_SET;
            SendData[5] = (byte)packetsize;

            // Byte 6 is left zero here. SetChecksum fills it when the packet is sent.
            SendData[7] = (byte)(TableNumber & 3);

            Array.Copy(a_table_data, 0, SendData, (sizeof(UInt16) * 2) + sizeof(UInt32), a_table_data.Length);

            return SendData;
        }
        #endregion

        /// <summary>
        /// Sum of all packet bytes
        /// </summary>
        /// <param name="packet"></param>
        /// <returns></returns>
        static private byte ComputeChecksum(byte[] packet)
        {
            // The byte sum wraps in the default unchecked context, so the result is the sum modulo
            // 256.
            byte b = 0;
            for (int i = 0; i < packet.Length; i++)
            {
                b += packet[i];
            }
            return b;
        }

        /// <summary>
        /// Put checksum into packet
        /// </summary>
        /// <param name="packet"></param>
        /// <returns></returns>
        static internal byte[] SetChecksum(byte[] packet)
        {
            // Zeroing the checksum byte first makes repeated calls give the same result.
            // SendPacketRepeated relies on this when it checksums the same array three times.
            packet[6] = 0;
            // Makes the whole packet sum to 0 modulo 256. For example, if the other bytes sum to
            // 0x35, byte 6 becomes 0xCB and the total becomes 0x100, which wraps to 0. A sum of 0
            // gives 256, which the cast turns into 0. Received packets are checked by testing
            // ComputeChecksum for 0.
            packet[6] = (byte)(256 - ComputeChecksum(packet));
            return packet;
        }

        #region low_level_net
        static private void SendRawPacket(byte[] o)
        {
            // Broadcast to cADCPort through CommUDP, separate from the connected client. This lets
            // static callers and Change IP commands reach devices without a link.
            new CommUDP().send_bcast(SetChecksum(o), THCConstants.cADCPort);
        }

        private void SendPacket(byte[] o)
        {
            try
            {
                // Send errors are swallowed, so a closed or failed client makes commands fail with
                // no sign to the caller.
                device.Send(SetChecksum(o), o.Length);
            }
            catch
            {

            }
        }
        #endregion

        #region low_level_internal
        static private void SendToDevice(byte[] o, IPDevDescr a_device)
        {
            // Sends to the device's address on cADCPort through a new UdpClient, without using the
            // connected client.
            IPEndPoint ep = new IPEndPoint(a_device.Address, THCConstants.cADCPort);
            new UdpClient().Send(SetChecksum(o), o.Length, ep);
        }

        private void SendPacketRepeated(byte[] o)
        {
            // Each send is independent. Because errors are ignored, a failed send does not stop
            // the next two.
            SendPacket(o);
            SendPacket(o);
            SendPacket(o);
        }

        /// <summary>
        /// Create IP description object
        /// </summary>
        /// <param name="packet"></param>
        /// <param name="packetsize"></param>
        /// <param name="endpoint"></param>
        /// <returns></returns>
        static internal IPDevDescr BuildIPDevDescr(byte[] packet, int packetsize, EndPoint endpoint)
        {
            FlashVer version;
            UInt32 serial;
            UInt32 address;
            bool address_reported;

            // The buffer must hold at least packetsize bytes, and packetsize must equal
            // cIdentPackSize exactly. During discovery packetsize is the received count, not the
            // length of the 3000-byte buffer.
            if (packet.Length < packetsize)
            {
                return null;
            }
            else if (packetsize != THCConstants.cIdentPackSize)
            {
                return null;
            }
            else if (Convertor.ToUInt32(packet, 0) != THCConstants.cTHCSignature)
            {
                return null;
            }

            // Payload fields: a version word at 4, the serial at 8 and the device's reported
            // address at 12.
            version = new FlashVer(Convertor.ToUInt32(packet, 4));
            serial = Convertor.ToUInt32(packet, 8);
            address = Convertor.ToUInt32(packet, 12);
            // An address of 0 means the device reported none, so the sender's address from the
            // endpoint is used. The last constructor argument is set in that case.
            address_reported = address != 0;
            if (!address_reported)
            {
                address = Convertor.StringToUIntIp(((IPEndPoint)endpoint).Address.ToString());
            }

            // The serial is printed as eight uppercase hex digits. For example, 0x1A2B becomes
            // 00001A2B.
            string t = "Solberio KCA " + version.VerStr + " " + serial.ToString("X8") + ") IP";
            return new IPDevDescr(t, new IPAddress(address), null, null, null, !address_reported);
        }

        /// <summary>
        /// Create device response
        /// </summary>
        /// <param name="packet">Device packet</param>
        /// <returns></returns>
        private THCData CreateTHCPacket(byte[] packet)
        {
            // The length only needs to reach cMeasurementPackSize, so longer packets are accepted.
            if(packet.Length < THCConstants.cMeasurementPackSize)
            {
                return null;
            }
            else if(Convertor.ToUInt32(packet, 0) != THCConstants.cTHCSignature)
            {
                return null;
            }
            else if(Convertor.ToUInt32(packet, 4) == THCConstants.cCalibrationDataMarker)
            {
                return null;
            }
            else if(ComputeChecksum(packet) != 0)
            {
                return null;
            }
            return new THCData(packet);
        }

        /// <summary>
        /// Create calibration response
        /// </summary>
        /// <param name="packet"></param>
        /// <returns></returns>
        private THCCalibrationData CreateTHCCalibrationData(byte[] packet)
        {
            // There is no length check here. The signature, the calibration marker at offset 4 and
            // a zero checksum decide whether the packet is calibration data.
            if(Convertor.ToUInt32(packet, 0) != THCConstants.cTHCSignature)
            {
                return null;
            }
            else if(Convertor.ToUInt32(packet, 4) != THCConstants.cCalibrationDataMarker)
            {
                return null;
            }
            else if(ComputeChecksum(packet) != 0)
            {
                return null;
            }
            return new THCCalibrationData(packet);
        }
        #endregion
    }
}
