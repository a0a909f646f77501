/*
 * Reads the IPv4 interface index of a network adapter, returning false instead of throwing when
 * the adapter is null or reports no IPv4 properties.
 */
using System;
using System.Net.NetworkInformation;

namespace DorlaTor.Core.Extensions
{
    public static class NetworkInterfaceExtension
    {
        public static bool TryGetNetworkInterfaceIndex(this NetworkInterface ni, out int index)
        {
            // The index stays -1 whenever false is returned, so callers must check the result
            // before using it.
            index = -1;
            if (ni == null)
            {
                return false;
            }

            var niIpProperties = ni.GetIPProperties();
            var niIpv4Properties = niIpProperties.GetIPv4Properties();
            if (niIpv4Properties == null)
            {
                return false;
            }
            index = niIpv4Properties.Index;
            return true;
        }
    }
}
