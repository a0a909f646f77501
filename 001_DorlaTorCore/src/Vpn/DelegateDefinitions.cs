/*
 * Delegate type for resolving a host name to its IP addresses.
 */
using System.Net;

namespace DorlaTor.Core.Vpn
{
    public delegate IPAddress[] GetHostAddressesDelegate(string hostName);
}
