using System.Net;
using System.Net.Sockets;

namespace DorlaTor.Core.Arp;

/// <summary>
/// Resolves registered IP addresses from ARP table.
/// </summary>
public class ArpResolver
{
    /// <summary>
    /// This object is also the lock, so it is never replaced, only refreshed in place.
    /// </summary>
    private ArpTable _arpTable = new();

    private bool _refreshLocked;

    public ArpResolver()
    {
    }

    /// <summary>
    /// Locks the internal ARP table until calling <see cref="EndResolve"/> thus making <see cref="Resolve(IPAddress)"/> and <see cref="Resolve(List{IPAddress})"/> faster to work on.
    /// </summary>
    public void BeginResolve()
    {
        // While locked, Resolve reuses one snapshot instead of querying the system on every call.
        lock (_arpTable)
        {
            if (!_refreshLocked)
            {
                _refreshLocked = true;
                _arpTable.Refresh();
            }
        }
    }

    /// <summary>
    /// Unlocks the internal ARP table to allow <see cref="Resolve(IPAddress)"/> and <see cref="Resolve(List{IPAddress})"/> to refresh the table.
    /// </summary>
    public void EndResolve()
    {
        lock (_arpTable)
        {
            if (_refreshLocked)
            {
                _refreshLocked = false;
            }
        }
    }

    /// <summary>
    /// Resolves the MAC address of an IP address.
    /// </summary>
    public byte[] Resolve(IPAddress address)
    {
        var result = Resolve([address]);
        // An empty result yields six zero bytes; with a non-empty input the list always has one
        // entry, so index 0 is safe.
        return result?.Count == 0 ? new byte[6] : result![0].Item2;
    }

    /// <summary>
    /// Resolves the list of <see cref="IPAddress"/>(s) into their MAC addresses.
    /// This function tries default system resolver when couldn't find the MAC address in the ARP table.
    /// This can take a while to execute. Resolve it before applying your kill-switch firewall.
    /// </summary>
    public List<Tuple<IPAddress, byte[]>> Resolve(List<IPAddress> addresses)
    {
        var result = new List<Tuple<IPAddress, byte[]>>();

        if (addresses == null)
            return result;

        if (addresses.Count == 0)
            return result;

        // The whole lookup runs under the lock, so a slow system resolve blocks other callers.
        lock (_arpTable)
        {
            if (!_refreshLocked)
                _arpTable.Refresh();

            foreach (var address in addresses)
            {
                var row = _arpTable.FindPhysicalAddressByIPAddress(address);
                try
                {
                    // A missing row counts as all zeros, so both cases fall back to the system
                    // resolver.
                    bool allBytesAreZero = true;
                    if (row != null)
                        allBytesAreZero = Array.FindIndex(row, (byte byteVal) => byteVal != 0x00) == -1;
                    if (allBytesAreZero)
                        row = InternalResolveMacAddress(address);
                }
                catch { }
                // Each input yields exactly one output in the same order, with six zero bytes when
                // unresolved.
                result.Add(new(address, row ?? new byte[6]));
            }
        }

        return result;
    }

    private byte[]? InternalResolveMacAddress(IPAddress ipAddress)
    {
        if (ipAddress == null)
            throw new ArgumentException("IP address cannot be null", nameof(ipAddress));

        if (ipAddress.AddressFamily != AddressFamily.InterNetwork && ipAddress.AddressFamily != AddressFamily.InterNetworkV6)
            throw new NotSupportedException("Address should be either a IPv4 or IPv6 address");

        var target = new MIB_IPNET_ROW2();
        // Starts as IPv4 and is switched to IPv6 for IPv6 targets.
        var addressType = System.Net.NetworkInformation.NetworkInterfaceComponent.IPv4;

        target.PhysicalAddressLength = 0;
        target.InterfaceIndex = 0;
        target.InterfaceLuid = 0;

        switch (ipAddress.AddressFamily)
        {
            case AddressFamily.InterNetwork:
                // GetAddressBytes is in network order, and ToUInt32 reads it in host order,
                // keeping the bytes as sin_addr expects them in memory.
                target.Address.Ipv4.sin_family = (ushort)AddressFamily.InterNetwork;
                target.Address.Ipv4.sin_addr = BitConverter.ToUInt32(ipAddress.GetAddressBytes());
                addressType = System.Net.NetworkInformation.NetworkInterfaceComponent.IPv4;
                break;
            case AddressFamily.InterNetworkV6:
                target.Address.Ipv6.sin_family = (ushort)AddressFamily.InterNetworkV6;
                ipAddress.GetAddressBytes().CopyTo(target.Address.Ipv6.sin6_addr.Byte, 0);
                addressType = System.Net.NetworkInformation.NetworkInterfaceComponent.IPv6;
                break;
            default:
                break;
        }

        var netInterfaces = NetworkInterfaceHelper.GetAllInterfaces();

        foreach (var netInterface in netInterfaces)
        {
            // Compares against zero, which relies on IPv4 being the enum's zero value.
            var interfaceIndex = addressType == 0 ? netInterface.Ipv4Index : netInterface.Ipv6Index;

            if (netInterface.OperationalStatus != System.Net.NetworkInformation.OperationalStatus.Up)
            {
                continue;
            }

            // A negative index means the interface has no index for this family.
            if (interfaceIndex < 0)
            {
                continue;
            }

            target.InterfaceIndex = (uint)interfaceIndex;
            // Tries each interface that is up and returns the first successful resolution; null if
            // none succeed.
            var result = NativeMethods.ResolveIpNetEntry2(ref target, IntPtr.Zero);
            if (result == 0)
            {
                var address = new byte[target.PhysicalAddressLength];
                Array.Copy(target.PhysicalAddress, address, target.PhysicalAddressLength); // PhysicalAddressLength is the size in bytes of the PhysicalAddress field
                return address;
            }
        }

        return null;
    }
}
