using System;
using System.Net;
using System.Net.Sockets;

namespace ZennoRix.Communication
{
    /// <summary>
    /// UDP channel for packets to devices whose address may be out of reach
    /// </summary>
    public class CommUDP
    {
        /// <summary>
        /// Send a datagram once as a broadcast
        /// </summary>
        /// <param name="data">Datagram</param>
        /// <param name="port">Destination port</param>
        public void send_bcast(byte[] data, UInt16 port)
        {
            using (UdpClient client = new UdpClient())
            {
                client.EnableBroadcast = true;
                client.Send(data, data.Length, new IPEndPoint(IPAddress.Broadcast, port));
            }
        }
    }
}
