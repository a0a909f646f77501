using System;
using System.Collections.Generic;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using NLog;

namespace DorlaTor.Core
{
    /// <summary>
    /// Fetches the machine's network adapters via iphlpapi GetAdaptersAddresses.
    ///
    /// The native buffer is allocated via Marshal.AllocHGlobal (a documented, stable
    /// CLR contract) and read at fixed offsets computed from the Windows IP_ADAPTER_
    /// ADDRESSES_LH and SOCKET_ADDRESS struct layouts on win-x64 / win-arm64.
    ///
    /// Struct layout dependencies (do not change without auditing every offset below):
    ///   - Windows Vista+ exports GetAdaptersAddresses; win-x64 / win-arm64 only.
    ///   - IP_ADAPTER_ADDRESSES_LH layout depends on sizeof(IntPtr) = 8 (Win x64 ABI).
    ///   - SOCKET_ADDRESS layout depends on PVOID = 8 bytes (Win x64 ABI).
    /// </summary>
    internal static class AdapterAddressesLoader
    {
        // ------------------------------------------------------------------
        // Flags
        // ------------------------------------------------------------------

        private const GaaFlags GAA_FLAGS =
            GaaFlags.SkipAnycast
            | GaaFlags.SkipMulticast
            | GaaFlags.IncludeGateways;

        // ------------------------------------------------------------------
        // Address family constants
        // ------------------------------------------------------------------

        private const uint AF_UNSPEC = 0;
        private const uint AF_INET = 2;
        private const uint AF_INET6 = 23;

        // ------------------------------------------------------------------
        // Win32 error codes returned by GetAdaptersAddresses
        // ------------------------------------------------------------------

        private const uint ERROR_SUCCESS = 0;
        private const uint ERROR_NO_DATA = 232;
        private const uint ERROR_BUFFER_OVERFLOW = 111;

        /// <summary>Initial buffer size; retried on overflow with the size the OS reports.</summary>
        private const int INITIAL_BUFFER_SIZE = 16 * 1024;

        /// <summary>Maximum times we reallocate-and-retry before giving up.</summary>
        private const int MAX_TRIES = 4;

        // ------------------------------------------------------------------
        // IP_ADAPTER_ADDRESSES_LH field offsets (win-x64, Vista+ ABI):
        //
        //     +0   UINT   Length
        //     +4   DWORD  IfIndex                    (IPv4 Interface Index)
        //     +8   struct _IP_ADAPTER_ADDRESSES* Next
        //     +16  PCHAR  AdapterName
        //     +24  PIP_ADAPTER_UNICAST_ADDRESS_LH FirstUnicastAddress
        //     +32  FirstAnycast            (skipped: GAA_FLAG_SKIP_ANYCAST)
        //     +40  FirstMulticast          (skipped: GAA_FLAG_SKIP_MULTICAST)
        //     +48  FirstDnsServer
        //     +56  PWCHAR DnsSuffix
        //     +64  PWCHAR Description
        //     +72  PWCHAR FriendlyName
        //     +80  BYTE  PhysicalAddress[8]
        //     +88  DWORD PhysicalAddressLength
        //     +92  ULONG Flags
        //     +96  ULONG Mtu
        //     +100 DWORD IfType
        //     +104 IF_OPER_STATUS OperStatus
        //     +108 IPV6_IF_INDEX
        //     +112 DWORD ZoneIndices[16]
        //     +176 FirstPrefix
        //     +184 ULONG64 TransmitLinkSpeed
        //     +192 ULONG64 ReceiveLinkSpeed
        //     +200 FirstWinsServerAddress
        //     +208 FirstGatewayAddress
        // ------------------------------------------------------------------

        private const int OFFSET_IF_INDEX = 4;
        private const int OFFSET_NEXT = 8;
        private const int OFFSET_ADAPTER_NAME = 16;
        private const int OFFSET_FIRST_UNICAST = 24;
        private const int OFFSET_FIRST_DNS_SERVER = 48;
        private const int OFFSET_DESCRIPTION = 64;
        private const int OFFSET_FRIENDLY_NAME = 72;
        private const int OFFSET_PHYSICAL_ADDRESS = 80;
        private const int OFFSET_PHYSICAL_ADDRESS_LENGTH = 88;
        private const int OFFSET_IF_TYPE = 100;
        private const int OFFSET_OPER_STATUS = 104;
        private const int OFFSET_IPV6_IF_INDEX = 108;
        private const int OFFSET_FIRST_GATEWAY = 208;

        // ------------------------------------------------------------------
        // PIP_ADAPTER_UNICAST_ADDRESS_LH layout (each entry):
        //
        //     +0   Length
        //     +4   Flags
        //     +8   struct _IP_ADAPTER_UNICAST_ADDRESS_LH* Next
        //     +16  SOCKET_ADDRESS Address (8-byte ptr + 4-byte length + 4 pad)
        //     +32  IP_PREFIX_ORIGIN PrefixOrigin
        //     +36  IP_SUFFIX_ORIGIN SuffixOrigin
        //     +40  IP_DAD_STATE DadState
        //     +44  ULONG ValidLifetime
        //     +48  ULONG PreferredLifetime
        //     +52  ULONG LeaseLifetime
        //     +56  UINT8  OnLinkPrefixLength
        //     +57  (pad to 8-byte alignment)
        // ------------------------------------------------------------------

        private const int UNICAST_NEXT = 8;
        private const int UNICAST_SOCKET_ADDRESS = 16;
        private const int UNICAST_ON_LINK_PREFIX_LENGTH = 56;

        // ------------------------------------------------------------------
        // Gateway / DNS server linked-list entry:
        //
        //     +0   ULONG Length, DWORD Reserved
        //     +8   Next
        //     +16  SOCKET_ADDRESS Address (8-byte ptr + 4-byte length + 4 pad)
        // ------------------------------------------------------------------

        private const int LIST_NEXT = 8;
        private const int LIST_SOCKET_ADDRESS = 16;

        // SOCKET_ADDRESS struct layout (16 bytes on win-x64):
        //
        //   +0  PVOID   lpSockAddr              pointer to inner sockaddr_in / sockaddr_in6
        //   +8  INT     iSockaddrLength
        //   +12 (4 bytes padding)
        //
        // Inner sockaddr_in (IPv4):
        //   +0  sa_family (uint16, little-endian)
        //   +2  sin_port  (uint16, big-endian)
        //   +4  sin_addr  (4 bytes, network byte order)
        //
        // Inner sockaddr_in6 (IPv6):
        //   +0  sa_family (uint16)
        //   +2  sin6_port (uint16)
        //   +4  sin6_flowinfo (uint32)
        //   +8  sin6_addr (16 bytes)
        //   +24 sin6_scope_id (uint32)

        private const int SOCKADDR_PTR = 0;
        private const int SOCKADDR_LEN = 8;
        private const int SOCKADDR_IN_MIN_LEN = 8;
        private const int SOCKADDR_IN_ADDR_OFFSET = 4;
        private const int IPV4_ADDR_LEN = 4;

        private const int SOCKADDR_IN6_MIN_LEN = 28;
        private const int SOCKADDR_IN6_ADDR_OFFSET = 8;
        private const int SOCKADDR_IN6_SCOPE_OFFSET = 24;
        private const int IPV6_ADDR_LEN = 16;

        // ------------------------------------------------------------------
        // Safety caps
        // ------------------------------------------------------------------

        private const int MAX_ADAPTER_ADDRESS_LENGTH = 8;
        private const int MAX_ADAPTERS = 2048;
        private const int MAX_ADDRESSES_PER_ADAPTER = 4096;

        // ------------------------------------------------------------------
        // P/Invoke
        // ------------------------------------------------------------------

        [DllImport("iphlpapi.dll", SetLastError = true, CharSet = CharSet.Unicode, ExactSpelling = true)]
        private static extern uint GetAdaptersAddresses(
            uint family,
            GaaFlags flags,
            IntPtr reserved,
            IntPtr adapterAddresses,
            ref uint sizePointer);

        [Flags]
        private enum GaaFlags : uint
        {
            None = 0,
            SkipUnicast = 0x0001,
            SkipAnycast = 0x0002,
            SkipMulticast = 0x0004,
            SkipDnsServer = 0x0008,
            IncludePrefix = 0x0010,
            SkipFriendlyName = 0x0020,
            IncludeGateways = 0x0080,
        }

        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();

        // ------------------------------------------------------------------
        // Public entry point
        // ------------------------------------------------------------------

        public static INetworkAdapter[] GetAdapters()
        {
            uint bufferSize = INITIAL_BUFFER_SIZE;
            IntPtr buffer = IntPtr.Zero;

            try
            {
                for (int attempt = 0; attempt < MAX_TRIES; attempt++)
                {
                    // The earlier buffer is freed before a larger one is allocated; the finally
                    // block frees whichever buffer is current.
                    if (buffer != IntPtr.Zero)
                    {
                        Marshal.FreeHGlobal(buffer);
                        buffer = IntPtr.Zero;
                    }

                    // On overflow the native call overwrites bufferSize with the required size, so
                    // the next attempt allocates exactly that.
                    buffer = Marshal.AllocHGlobal((int)bufferSize);
                    uint rc = GetAdaptersAddresses(
                        AF_UNSPEC,
                        GAA_FLAGS,
                        IntPtr.Zero,
                        buffer,
                        ref bufferSize);

                    if (rc == ERROR_SUCCESS)
                    {
                        // Parsing must finish here, because the native strings and lists point
                        // into this buffer, which the finally block frees.
                        return ParseAdapterList(buffer);
                    }

                    if (rc == ERROR_NO_DATA)
                    {
                        // ERROR_NO_DATA means the machine reports no adapters, which is a normal
                        // empty result and not an error.
                        return Array.Empty<INetworkAdapter>();
                    }

                    if (rc != ERROR_BUFFER_OVERFLOW)
                    {
                        throw new System.Net.NetworkInformation.NetworkInformationException((int)rc);
                    }

                    // ERROR_BUFFER_OVERFLOW: bufferSize now holds the needed size. Retry.
                }

                // Reached only after every attempt overflowed, for example when adapters keep
                // being added between calls.
                throw new System.Net.NetworkInformation.NetworkInformationException((int)ERROR_BUFFER_OVERFLOW);
            }
            finally
            {
                if (buffer != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(buffer);
                }
            }
        }

        // ------------------------------------------------------------------
        // Native-list parsing
        // ------------------------------------------------------------------

        private static INetworkAdapter[] ParseAdapterList(IntPtr head)
        {
            // Walks the Next chain; an adapter that fails to parse is logged and skipped so the
            // rest are still returned.
            List<INetworkAdapter> adapters = new List<INetworkAdapter>();
            int guard = 0;
            IntPtr node = head;
            while (node != IntPtr.Zero)
            {
                // Caps the walk at MAX_ADAPTERS so that a corrupt or cyclic Next chain cannot loop
                // forever.
                if (guard++ >= MAX_ADAPTERS)
                {
                    _logger.Warn($"Adapter list walk exceeded {MAX_ADAPTERS} entries; truncating to avoid wedging the cache");
                    break;
                }

                try
                {
                    adapters.Add(ParseAdapter(node));
                }
                catch (Exception e)
                {
                    _logger.Error(e, "Failed to parse adapter; skipping");
                }

                // Next is read only after parsing so that a failed adapter still advances the
                // walk.
                node = Marshal.ReadIntPtr(node, OFFSET_NEXT);
            }

            return adapters.ToArray();
        }

        /// <summary>
        /// Builds a NetworkAdapter from a native IP_ADAPTER_ADDRESSES_LH at the given pointer.
        /// Reads fixed fields at offsets, then walks the linked lists for per-entry data.
        /// </summary>
        private static NetworkAdapter ParseAdapter(IntPtr node)
        {
            // Capture raw indices. Win32 sets both IfIndex and Ipv6IfIndex to 0 for some
            // virtual / inactive adapters; normalise 0 → -1.
            int ipv4IfIndex = Marshal.ReadInt32(node, OFFSET_IF_INDEX);
            int ipv6IfIndex = Marshal.ReadInt32(node, OFFSET_IPV6_IF_INDEX);
            if (ipv4IfIndex == 0) ipv4IfIndex = -1;
            if (ipv6IfIndex == 0) ipv6IfIndex = -1;

            // AdapterName is an ANSI string, while FriendlyName and Description are UTF-16, hence
            // the different marshal calls.
            string? adapterId = Marshal.PtrToStringAnsi(Marshal.ReadIntPtr(node, OFFSET_ADAPTER_NAME));

            IntPtr friendlyNamePtr = Marshal.ReadIntPtr(node, OFFSET_FRIENDLY_NAME);
            string? friendlyName = Marshal.PtrToStringUni(friendlyNamePtr);

            IntPtr descriptionPtr = Marshal.ReadIntPtr(node, OFFSET_DESCRIPTION);
            string? description = Marshal.PtrToStringUni(descriptionPtr);

            uint rawIfType = (uint)Marshal.ReadInt32(node, OFFSET_IF_TYPE);
            uint rawOperStatus = (uint)Marshal.ReadInt32(node, OFFSET_OPER_STATUS);

            PhysicalAddress macAddress = ReadPhysicalAddress(node);

            IntPtr unicastHead = Marshal.ReadIntPtr(node, OFFSET_FIRST_UNICAST);
            IntPtr gatewayHead = Marshal.ReadIntPtr(node, OFFSET_FIRST_GATEWAY);
            IntPtr dnsHead = Marshal.ReadIntPtr(node, OFFSET_FIRST_DNS_SERVER);

            return new NetworkAdapter
            {
                Id = adapterId ?? string.Empty,
                Name = friendlyName ?? string.Empty,
                Description = description ?? string.Empty,
                InterfaceType = (NetworkInterfaceType)(int)rawIfType,
                OperationalStatus = (OperationalStatus)(int)rawOperStatus,
                Ipv4Index = ipv4IfIndex,
                Ipv6Index = ipv6IfIndex,
                PhysicalAddress = macAddress,
                UnicastAddresses = ParseUnicastList(unicastHead),
                GatewayAddresses = ParseSocketAddressList(gatewayHead),
                DnsAddresses = ParseSocketAddressList(dnsHead),
            };
        }

        /// <summary>
        /// Returns PhysicalAddress.None when the length is zero or negative, for example on
        /// adapters that have no hardware address.
        /// </summary>
        private static PhysicalAddress ReadPhysicalAddress(IntPtr node)
        {
            int length = Marshal.ReadInt32(node, OFFSET_PHYSICAL_ADDRESS_LENGTH);
            if (length <= 0)
            {
                return PhysicalAddress.None;
            }

            // The inline array holds 8 bytes, so a larger reported length is clamped to avoid
            // reading past it.
            if (length > MAX_ADAPTER_ADDRESS_LENGTH)
            {
                length = MAX_ADAPTER_ADDRESS_LENGTH;
            }

            byte[] bytes = new byte[length];
            Marshal.Copy(node + OFFSET_PHYSICAL_ADDRESS, bytes, 0, length);
            return new PhysicalAddress(bytes);
        }

        /// <summary>
        /// Walks IP_ADAPTER_UNICAST_ADDRESS_LH list and decodes the embedded SOCKET_ADDRESS.
        /// Entries with non-IPv4/IPv6 family or null sockaddr are skipped without aborting
        /// the walk.
        /// </summary>
        private static IReadOnlyList<UnicastAdapterAddress> ParseUnicastList(IntPtr head)
        {
            if (head == IntPtr.Zero)
            {
                return Array.Empty<UnicastAdapterAddress>();
            }

            List<UnicastAdapterAddress> addresses = new List<UnicastAdapterAddress>();
            int guard = 0;
            // The same cap and per-entry try/catch as the adapter walk, applied to this adapter's
            // unicast list.
            for (IntPtr node = head; node != IntPtr.Zero; node = Marshal.ReadIntPtr(node, UNICAST_NEXT))
            {
                if (guard++ >= MAX_ADDRESSES_PER_ADAPTER)
                {
                    _logger.Warn($"Unicast address list walk exceeded {MAX_ADDRESSES_PER_ADAPTER} entries; truncating");
                    break;
                }

                try
                {
                    IPAddress? ip = ReadSocketAddress(node + UNICAST_SOCKET_ADDRESS);
                    if (ip == null)
                    {
                        // Non-IPv4/IPv6 family or invalid sockaddr. Skip but continue walking.
                        continue;
                    }

                    // OnLinkPrefixLength is a single byte, so it ranges from 0 to 255. For IPv4,
                    // 24 yields the mask 255.255.255.0.
                    int prefix = Marshal.ReadByte(node, UNICAST_ON_LINK_PREFIX_LENGTH);
                    IPAddress? ipv4Mask = null;
                    // Only IPv4 addresses get a dotted mask; for IPv6 only the prefix length is
                    // kept.
                    if (ip.AddressFamily == AddressFamily.InterNetwork)
                    {
                        ipv4Mask = NetworkInterfaceHelper.NetmaskValueToIPAddress(prefix);
                    }

                    addresses.Add(new UnicastAdapterAddress
                    {
                        Address = ip,
                        IPv4Mask = ipv4Mask,
                        PrefixLength = prefix,
                    });
                }
                catch (Exception e)
                {
                    _logger.Warn(e, "Failed to parse unicast address; skipping");
                }
            }

            return addresses;
        }

        /// <summary>
        /// Generic linked-list walker for gateway and DNS server address lists.
        /// </summary>
        private static IReadOnlyList<IPAddress> ParseSocketAddressList(IntPtr head)
        {
            if (head == IntPtr.Zero)
            {
                return Array.Empty<IPAddress>();
            }

            List<IPAddress> addresses = new List<IPAddress>();
            int guard = 0;
            IntPtr node = head;
            while (node != IntPtr.Zero)
            {
                if (guard++ >= MAX_ADDRESSES_PER_ADAPTER)
                {
                    _logger.Warn($"Socket address list walk exceeded {MAX_ADDRESSES_PER_ADAPTER} entries; truncating");
                    break;
                }

                try
                {
                    IPAddress? ip = ReadSocketAddress(node + LIST_SOCKET_ADDRESS);
                    if (ip != null)
                    {
                        addresses.Add(ip);
                    }
                }
                catch (Exception e)
                {
                    _logger.Warn(e, "Failed to parse socket address; skipping");
                }

                // Next is read outside the try block, so a failed entry does not stop the walk.
                node = Marshal.ReadIntPtr(node, LIST_NEXT);
            }

            return addresses;
        }

        /// <summary>
        /// Reads a single SOCKET_ADDRESS struct at <paramref name="socketAddress"/>, dereferences
        /// its inner sockaddr, and produces an IPAddress for IPv4 / IPv6 families.
        /// Returns null for unknown families—caller skips.
        /// </summary>
        private static IPAddress? ReadSocketAddress(IntPtr socketAddress)
        {
            IntPtr sockAddrPtr = Marshal.ReadIntPtr(socketAddress, SOCKADDR_PTR);
            int sockAddrLen = Marshal.ReadInt32(socketAddress, SOCKADDR_LEN);

            // Rejects a null pointer or a length too short to contain the 2-byte family field
            // before anything is dereferenced.
            if (sockAddrPtr == IntPtr.Zero || sockAddrLen < 2)
            {
                return null;
            }

            ushort family = (ushort)Marshal.ReadInt16(sockAddrPtr);

            // Each family also requires the full sockaddr length, so the address bytes are never
            // read beyond what the OS declared.
            if (family == AF_INET && sockAddrLen >= SOCKADDR_IN_MIN_LEN)
            {
                byte[] ipBytes = new byte[IPV4_ADDR_LEN];
                Marshal.Copy(sockAddrPtr + SOCKADDR_IN_ADDR_OFFSET, ipBytes, 0, IPV4_ADDR_LEN);
                return new IPAddress(ipBytes);
            }

            if (family == AF_INET6 && sockAddrLen >= SOCKADDR_IN6_MIN_LEN)
            {
                byte[] ipBytes = new byte[IPV6_ADDR_LEN];
                Marshal.Copy(sockAddrPtr + SOCKADDR_IN6_ADDR_OFFSET, ipBytes, 0, IPV6_ADDR_LEN);
                // The mask treats the scope ID as an unsigned 32-bit value; for example,
                // 0xFFFFFFFF becomes 4294967295 rather than -1.
                long scopeId = Marshal.ReadInt32(sockAddrPtr, SOCKADDR_IN6_SCOPE_OFFSET) & 0xFFFFFFFFL;
                return new IPAddress(ipBytes, scopeId);
            }

            return null;
        }
    }
}
