/*
 * Interop declarations for the Windows IP Helper neighbor and ARP functions. The structs copy
 * native layouts byte for byte. SendARP resolves one IPv4 address, ResolveIpNetEntry2 fills one
 * row, and GetIpNetTable2 returns a table that FreeMibTable must release. Every offset and size
 * below must stay in step with the native headers.
 */
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security;

namespace DorlaTor.Core.Arp;

internal static class NativeConsts
{
    public const int IF_MAX_PHYS_ADDRESS_LENGTH = 32;
    public const int MAXLEN_PHYSADDR = 8;
}

/// <summary>
/// The ordinal order matches the native enum, so a row's State byte casts directly; for example, 5
/// is NlnsReachable.
/// </summary>
public enum NL_NEIGHBOR_STATE
{
    NlnsUnreachable,
    NlnsIncomplete,
    NlnsProbe,
    NlnsDelay,
    NlnsStale,
    NlnsReachable,
    NlnsPermanent,
    NlnsMaximum
}

internal struct IN6_ADDR
{
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)] public byte[] Byte;
}

[StructLayout(LayoutKind.Explicit, Size = 28)]
internal struct SOCKADDR_IN6
{
    [FieldOffset(0), MarshalAs(UnmanagedType.U2)]
    public ushort sin_family;
    [FieldOffset(2), MarshalAs(UnmanagedType.U2)]
    public ushort sin6_port;
    [FieldOffset(4), MarshalAs(UnmanagedType.U4)]
    public uint sin6_flowinfo;
    [FieldOffset(8)]
    public IN6_ADDR sin6_addr;
    [FieldOffset(24), MarshalAs(UnmanagedType.U4)]
    public uint sin6_scope_id;
}

/// <summary>
/// Both views start at offset 0, and the size is fixed at the larger IPv6 form. An IPv4 address
/// uses only the first 16 bytes, and sin_family tells which view holds data.
/// </summary>
[StructLayout(LayoutKind.Explicit, Size = 28)]
internal struct SOCKADDR_INET
{
    [FieldOffset(0)]
    public SOCKADDR_IN Ipv4;

    [FieldOffset(0)]
    public SOCKADDR_IN6 Ipv6;
}

/// <summary>
/// The 88 bytes add up as follows: address 28, interface index to 32, LUID to 40, physical address
/// to 72, length to 76, State plus 3 padding bytes to 80, and Flags at 80. ReachabilityTime is
/// aligned to 84 and ends at 88.
/// </summary>
[StructLayout(LayoutKind.Sequential, Size = 88)]
internal struct MIB_IPNET_ROW2
{
    [MarshalAs(UnmanagedType.Struct)]
    public SOCKADDR_INET Address;
    [MarshalAs(UnmanagedType.U4)]
    public uint InterfaceIndex;
    [MarshalAs(UnmanagedType.U8)]
    public ulong InterfaceLuid;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = NativeConsts.IF_MAX_PHYS_ADDRESS_LENGTH)]
    public byte[] PhysicalAddress;
    [MarshalAs(UnmanagedType.U4)]
    public uint PhysicalAddressLength;
    [MarshalAs(UnmanagedType.U1)]
    public byte State;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 3)]
    private byte[] StatePadding;
    [MarshalAs(UnmanagedType.U1)]
    public byte Flags;
    [MarshalAs(UnmanagedType.U4)]
    public uint ReachabilityTime;
}

internal struct MIB_IPNET_TABLE2
{
    public uint NumEntries;
    /// <summary>
    /// This is declared with one row only. Marshaling the struct copies just that row, so further
    /// entries lie in native memory at 88-byte steps after the first.
    /// </summary>
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 1)]
    public MIB_IPNET_ROW2[] Table;
}

[StructLayout(LayoutKind.Explicit)]
internal struct SOCKADDR_IN
{
    [FieldOffset(0), MarshalAs(UnmanagedType.U2)]
    public ushort sin_family;
    [FieldOffset(2), MarshalAs(UnmanagedType.U2)]
    public ushort sin_port;
    [FieldOffset(4), MarshalAs(UnmanagedType.U4)]
    public uint sin_addr;
    [FieldOffset(8), MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)]
    public byte[] sin_zero;
}

internal static class NativeMethods
{
    const string IphlpApi = "iphlpapi.dll";

    /// <summary>
    /// On entry, physicalAddrLength holds the macAddress buffer size; on return, it holds the
    /// number of bytes written. A return of 0 means success.
    /// </summary>
    [DllImport(IphlpApi, ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
    internal static extern int SendARP(
        [In, MarshalAs(UnmanagedType.U4)] uint destinationIp,
        [In, MarshalAs(UnmanagedType.U4)] uint sourceIp,
        [In, Out, MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 3)]
        byte[] macAddress,
        [In, Out, MarshalAs(UnmanagedType.U4)] ref uint physicalAddrLength
    );

    /// <summary>
    /// The row must carry the target address and interface before the call; a zero SourceAddress
    /// lets the system choose the source.
    /// </summary>
    [DllImport(IphlpApi, ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
    internal static extern int ResolveIpNetEntry2([In, Out] ref MIB_IPNET_ROW2 Row, IntPtr SourceAddress);

    [SecurityCritical]
    [DllImport(IphlpApi, ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
    [return: MarshalAs(UnmanagedType.U4)]
    internal static extern uint GetIpNetTable(
        [In] IntPtr pIpNetTable,
        [In, Out, MarshalAs(UnmanagedType.U4)] ref int pdwSize,
        [In] bool bOrder
        );

    [SecurityCritical]
    [DllImport(IphlpApi, ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
    [return: MarshalAs(UnmanagedType.U4)]
    internal static extern uint GetIpNetTable2(
        [In] AddressFamily Family,
        out IntPtr TablePtr
    );

    [DllImport(IphlpApi, ExactSpelling = true, SetLastError = true, CallingConvention = CallingConvention.StdCall)]
    [SecurityCritical]
    internal static extern void FreeMibTable(
        IntPtr memory);
}
