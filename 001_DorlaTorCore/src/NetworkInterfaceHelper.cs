using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;

namespace DorlaTor.Core
{
    /// <summary>
    /// Static helpers for the machine's network interfaces (Windows IP Helper API).
    /// </summary>
    public static class NetworkInterfaceHelper
    {
        [DllImport("iphlpapi.dll")]
        private static extern int GetBestInterface(uint dwDestAddr, out uint pdwBestIfIndex);

        public static INetworkAdapter[] GetAllInterfaces() => AdapterAddressesLoader.GetAdapters();

        /// <summary>
        /// The IPv4 mask of a prefix length, e.g. 24 gives 255.255.255.0; null when the length is
        /// not 0 to 32.
        /// </summary>
        public static IPAddress NetmaskValueToIPAddress(int netmaskValue)
        {
            if (netmaskValue < 0 || netmaskValue > 32)
                return null;

            uint mask = netmaskValue == 0 ? 0u : uint.MaxValue << (32 - netmaskValue);
            return new IPAddress(new[] { (byte)(mask >> 24), (byte)(mask >> 16), (byte)(mask >> 8), (byte)mask });
        }

        /// <summary>
        /// The interface the routing table sends traffic for the IPv4 address through (for
        /// 0.0.0.0, the default route's), or null when no interface has that index.
        /// </summary>
        public static NetworkInterface GetBestInterfaceForAddress(IPAddress addr)
        {
            if (addr.AddressFamily != AddressFamily.InterNetwork)
                throw new ArgumentException("Only IPv4 addresses are supported: " + addr, nameof(addr));

            int rc;
            uint index;
            try
            {
                rc = GetBestInterface(BitConverter.ToUInt32(addr.GetAddressBytes(), 0), out index);
            }
            catch (DllNotFoundException) when (addr.Equals(IPAddress.Any))
            {
                // No IP Helper (Mono off Windows): the default route's interface is the one that is up with a gateway.
                return NetworkInterface.GetAllNetworkInterfaces().FirstOrDefault(ni =>
                    ni.OperationalStatus == OperationalStatus.Up && ni.GetIPProperties().GatewayAddresses.Count > 0);
            }
            if (rc != 0)
                throw new NetworkInformationException(rc);

            return NetworkInterface.GetAllNetworkInterfaces().FirstOrDefault(ni =>
                ni.Supports(NetworkInterfaceComponent.IPv4) && ni.GetIPProperties().GetIPv4Properties()?.Index == index);
        }
    }
}
