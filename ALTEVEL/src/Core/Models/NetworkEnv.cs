using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace ALTEVEL.Core.Models
{
    public static class NetworkEnv
    {
        /// <summary>
        /// The IPv4 address of the first interface that is up and has a default gateway; null when
        /// there is none.
        /// </summary>
        public static IPAddress? LocalAddress => NetworkInterface.GetAllNetworkInterfaces()
            .Where(ni => ni.OperationalStatus == OperationalStatus.Up
                         && ni.NetworkInterfaceType is not (NetworkInterfaceType.Loopback or NetworkInterfaceType.Tunnel))
            .Select(ni => ni.GetIPProperties())
            .Where(p => p.GatewayAddresses.Any(g => g.Address.AddressFamily == AddressFamily.InterNetwork))
            .SelectMany(p => p.UnicastAddresses)
            .Select(u => u.Address)
            .FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork);
    }
}
