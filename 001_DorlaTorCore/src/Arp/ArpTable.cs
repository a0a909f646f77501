using System.Net;
using System.Net.Sockets;

namespace DorlaTor.Core.Arp;

/// <summary>
/// A container of all the Address Resolution Protocol data.
/// </summary>
public class ArpTable
{
    /// <summary>
    /// Starts empty, so lookups before the first Refresh always return null.
    /// </summary>
    private IpNetTable2 _ipNetTable = new();

    /// <summary>
    /// Tries to find a MAC address by an IP address in the ARP table. Returns null if not found.
    /// </summary>
    public byte[]? FindPhysicalAddressByIPAddress(IPAddress address)
    {
        var row = _ipNetTable.GetRowByIp(address);
        return row?.PhysAddr;
    }

    /// <summary>
    /// Refreshes the ARP table by invoking GetIpNetTable2.
    /// </summary>
    public void Refresh()
    {
        nint tablePtr = IntPtr.Zero;
        // Unspecified asks for both IPv4 and IPv6 neighbours; the return code is not checked, so a
        // failed call leaves tablePtr at zero.
        NativeMethods.GetIpNetTable2(AddressFamily.Unspecified, out tablePtr);
        try
        {
            // Rows are copied into managed objects before the native table is freed, so nothing
            // keeps pointing into freed memory.
            _ipNetTable = new IpNetTable2(tablePtr);
        }
        finally
        {
            NativeMethods.FreeMibTable(tablePtr);
        }
    }
}
