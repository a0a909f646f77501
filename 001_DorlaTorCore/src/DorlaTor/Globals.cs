/*
 * Declares a host-name resolver delegate and a connection error kind.
 */
using System.Net;

namespace DorlaTor
{
    public delegate IPAddress[] GetHostAddressesDelegate(string hostName);

    public enum ConnectionErrorType
    {
        Auth,
        Unknown
    }
}
