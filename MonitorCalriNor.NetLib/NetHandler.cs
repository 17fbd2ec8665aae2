/*
 * Finds this machine's outbound IPv4 address and the MAC address of the first active non-loopback
 * network interface.
 */
using System.Configuration;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace MonitorCalriNor.NetLib
{
    public class NetHandler
    {
        public static string GetLocalIp()
        {
            using (Socket socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.IP))
            {
                IPAddress REMOTE_ENDPOINT = IPAddress.Parse(ConfigurationManager.AppSettings["RemoteEndpoint"] ?? "8.8.8.8");
                // Connecting a UDP socket sends nothing; it only makes the OS pick the local
                // address it would route through, and it throws if no route exists.
                socket.Connect(REMOTE_ENDPOINT, 65530);
                return ((IPEndPoint)socket.LocalEndPoint).Address.ToString();
            }
        }

        public static string GetMacAddress()
        {
            // Returns null when no interface qualifies; the MAC is given as hex digits with no
            // separators.
            return NetworkInterface.GetAllNetworkInterfaces()
            .Where(nic => nic.OperationalStatus == OperationalStatus.Up && nic.NetworkInterfaceType != NetworkInterfaceType.Loopback)
            .Select(nic => nic.GetPhysicalAddress().ToString())
            .FirstOrDefault();
        }
    }
}
