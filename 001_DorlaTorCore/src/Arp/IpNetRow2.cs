using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;

namespace DorlaTor.Core.Arp;

/// <summary>
/// Related to a Windows API data structure.
/// </summary>
public class IpNetRow2
{
    public IpNetRow2()
    {
    }

    /// <summary>
    /// Constructs an instance of <see cref="IpNetRow2"/> using the highly marshaled <see cref="MIB_IPNET_ROW2"/> structure.
    /// </summary>
    public IpNetRow2(nint unmanagedRawData)
    {
        // The row starts with a SOCKADDR_INET, so the address family sits in its first 16-bit
        // field.
        var rawData = Marshal.PtrToStructure<MIB_IPNET_ROW2>(unmanagedRawData);
        var addressFamily = (AddressFamily)Marshal.ReadInt16(unmanagedRawData);
        // The same pointer is read as the address union, which is valid because the address is the
        // first member of the row.
        var addrInet = Marshal.PtrToStructure<SOCKADDR_INET>(unmanagedRawData);

        // Other families keep the default address, which is zero.
        switch (addressFamily)
        {
            case AddressFamily.InterNetwork:
                Address = new IPAddress(addrInet.Ipv4.sin_addr);
                break;
            case AddressFamily.InterNetworkV6:
                Address = new IPAddress(addrInet.Ipv6.sin6_addr.Byte);
                break;
        }

        InterfaceIndex = rawData.InterfaceIndex;
        InterfaceLuid = rawData.InterfaceLuid;

        // Only the reported length is copied, for example 6 bytes for Ethernet out of the larger
        // fixed buffer.
        if (rawData.PhysicalAddressLength > 0)
        {
            PhysAddr = new byte[rawData.PhysicalAddressLength];
            Array.Copy(rawData.PhysicalAddress, PhysAddr, rawData.PhysicalAddressLength);
        }
        else
        {
            // An entry with no hardware address gets six zero bytes, which lookups treat as
            // unresolved.
            PhysAddr = new byte[6];
        }

        State = (NL_NEIGHBOR_STATE)rawData.State;
        Flags = rawData.Flags;
        ReachabilityTime = rawData.ReachabilityTime;
    }

    /// <summary>
    /// IP address of the neighbor.
    /// </summary>
    public IPAddress Address { get; set; } = new(0);

    /// <summary>
    /// Interface through which this neighbor was reached.
    /// </summary>
    public uint InterfaceIndex { get; set; } = 0;

    /// <summary>
    /// Interface through which this neighbor was reached.
    /// </summary>
    public ulong InterfaceLuid { get; set; } = 0;

    /// <summary>
    /// Physical (MAC) address for this neighbor.
    /// </summary>
    public byte[] PhysAddr { get; set; }

    /// <summary>
    /// Neighbor reachability state.
    /// </summary>
    public NL_NEIGHBOR_STATE State { get; set; }

    /// <summary>
    /// Flags that describe attributes of the neighbor cache entry.
    /// </summary>
    public byte Flags { get; set; }

    /// <summary>
    /// Time in milliseconds since last neighbor reachability detection confirmation.
    /// </summary>
    public uint ReachabilityTime { get; set; }
}
