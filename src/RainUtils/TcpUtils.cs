using System.Configuration;
using System.Linq;
using System.Net;
using System.Net.Sockets;

namespace RainUtils
{
    /// <summary>
    /// Settings and helpers of the local socket server the add-ins connect to.
    /// </summary>
    public static class TcpUtils
    {
        /// <summary>Milliseconds between two checks for silent add-in connections.</summary>
        public const int HeartbeatInterval = 10000;

        /// <summary>Seconds without a message after which an add-in connection is closed.</summary>
        public const int ReceiveMsgMaxInterval = 30;

        /// <summary>
        /// The ports the add-in server tries in order: appSettings ADDIN_PORTS (comma-separated).
        /// </summary>
        public static readonly int[] AppServerPorts = ConfigurationManager.AppSettings["ADDIN_PORTS"].Split(',').Select(p => int.Parse(p.Trim())).ToArray();

        /// <summary>
        /// Loopback when useLocalhost is true, else this machine's first IPv4 address (loopback when
        /// it has none).
        /// </summary>
        public static IPAddress GetLocalIPAddress(bool useLocalhost)
        {
            if (useLocalhost)
                return IPAddress.Loopback;

            return Dns.GetHostEntry(Dns.GetHostName()).AddressList
                .FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork) ?? IPAddress.Loopback;
        }
    }
}
