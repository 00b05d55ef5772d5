using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using ZennoRix.Devices;
using ZennoRix.THC;

namespace ZennoRix.Communication
{
    /// <summary>
    /// Discovery of devices by broadcast
    /// </summary>
    public static class DiscoveryUDP
    {
        /// <summary>
        /// Broadcast the discovery request of a family and collect the devices that answer
        /// </summary>
        /// <param name="a_family">Device family, THC is the only one</param>
        /// <returns>Each device found once</returns>
        public static List<DevDescr> Search(DevFamily a_family)
        {
            List<DevDescr> found = new List<DevDescr>();
            byte[] request = THCControl.SetChecksum(THCControl.CreateDiscoveryPacket());

            using (UdpClient client = new UdpClient(new IPEndPoint(IPAddress.Any, 0)))
            {
                client.EnableBroadcast = true;
                client.Send(request, request.Length, new IPEndPoint(IPAddress.Broadcast, THCConstants.cADCPort));
                Thread.Sleep(200);

                while (client.Available > 0)
                {
                    IPEndPoint sender = null;
                    byte[] reply = client.Receive(ref sender);
                    IPDevDescr device = THCControl.BuildIPDevDescr(reply, reply.Length, sender);
                    if (device != null && !found.Contains(device))
                        found.Add(device);
                }
            }
            return found;
        }
    }
}
