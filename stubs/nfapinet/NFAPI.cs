// Stand-in for the nfapinet wrapper of the NetFilter SDK kernel driver (not served by any
// registry; the driver is a device this machine lacks). Only the members the service calls;
// here the "driver" keeps its state in memory: the event handler it was given and its rule table.
// TcpConnect and UdpSend stand for the driver seeing outgoing traffic: they match it against the
// rule table and, for NF_FILTER rules, hand it to the event handler, whose decision comes out.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Threading;

namespace nfapinet
{
	public enum NF_STATUS
	{
		NF_STATUS_SUCCESS = 0,
		NF_STATUS_FAIL = -1,
		NF_STATUS_INVALID_ENDPOINT_ID = -2,
		NF_STATUS_NOT_INITIALIZED = -3,
		NF_STATUS_IO_ERROR = -4
	}

	public enum NF_DIRECTION
	{
		NF_D_IN = 1,
		NF_D_OUT = 2,
		NF_D_BOTH = 3
	}

	[Flags]
	public enum NF_FILTERING_FLAG
	{
		NF_ALLOW = 0,
		NF_BLOCK = 1,
		NF_FILTER = 2
	}

	/// <summary>
	/// A driver rule. Zero or null fields match anything; ports are in network byte order.
	/// </summary>
	public struct NF_RULE
	{
		public int protocol;
		public int direction;
		public int ip_family;
		public uint filteringFlag;
		public byte[] localIpAddress;
		public byte[] remoteIpAddress;
		public ushort localPort;
		public ushort remotePort;
	}

	/// <summary>
	/// Addresses are sockaddr buffers (family, port in network order, address).
	/// </summary>
	public struct NF_TCP_CONN_INFO
	{
		public uint filteringFlag;
		public uint processId;
		public int direction;
		public int ip_family;
		public byte[] localAddress;
		public byte[] remoteAddress;
	}

	public struct NF_UDP_CONN_INFO
	{
		public uint processId;
		public int ip_family;
		public byte[] localAddress;
	}

	public struct NF_UDP_CONN_REQUEST
	{
		public uint filteringFlag;
		public uint processId;
		public int ip_family;
		public byte[] localAddress;
		public byte[] remoteAddress;
	}

	/// <summary>
	/// Callbacks the driver makes into user mode for the connections its rules filter.
	/// </summary>
	public interface NF_EventHandler
	{
		void threadStart();
		void threadEnd();
		void tcpConnectRequest(ulong id, ref NF_TCP_CONN_INFO pConnInfo);
		void tcpConnected(ulong id, NF_TCP_CONN_INFO pConnInfo);
		void tcpClosed(ulong id, NF_TCP_CONN_INFO pConnInfo);
		void tcpReceive(ulong id, IntPtr buf, int len);
		void tcpSend(ulong id, IntPtr buf, int len);
		void tcpCanReceive(ulong id);
		void tcpCanSend(ulong id);
		void udpCreated(ulong id, NF_UDP_CONN_INFO pConnInfo);
		void udpConnectRequest(ulong id, ref NF_UDP_CONN_REQUEST pConnReq);
		void udpClosed(ulong id, NF_UDP_CONN_INFO pConnInfo);
		void udpReceive(ulong id, IntPtr remoteAddress, IntPtr buf, int len, IntPtr options, int optionsLen);
		void udpSend(ulong id, IntPtr remoteAddress, IntPtr buf, int len, IntPtr options, int optionsLen);
		void udpCanReceive(ulong id);
		void udpCanSend(ulong id);
	}

	public static class NFAPI
	{
		private static readonly object syncRoot = new object();
		private static readonly List<NF_RULE> rules = new List<NF_RULE>();
		private static NF_EventHandler handler;
		private static readonly HashSet<ulong> closedTcp = new HashSet<ulong>();
		private static readonly HashSet<ulong> postedUdp = new HashSet<ulong>();
		private static long lastId;

		/// <summary>The handler given to nf_init; null when the driver is not initialized.</summary>
		public static NF_EventHandler EventHandler => handler;

		/// <summary>A copy of the driver's rule table, in matching order.</summary>
		public static NF_RULE[] Rules
		{
			get { lock (syncRoot) return rules.ToArray(); }
		}

		public static NF_STATUS nf_init(string driverName, NF_EventHandler pHandler)
		{
			if (string.IsNullOrEmpty(driverName) || pHandler == null)
				return NF_STATUS.NF_STATUS_FAIL;

			lock (syncRoot)
				handler = pHandler;
			pHandler.threadStart();
			return NF_STATUS.NF_STATUS_SUCCESS;
		}

		public static void nf_free()
		{
			NF_EventHandler h;
			lock (syncRoot)
			{
				h = handler;
				handler = null;
				rules.Clear();
			}
			h?.threadEnd();
		}

		/// <summary>
		/// Adds a rule at the head (toHead != 0) or the tail of the table.
		/// </summary>
		public static NF_STATUS nf_addRule(NF_RULE rule, int toHead)
		{
			lock (syncRoot)
			{
				if (handler == null)
					return NF_STATUS.NF_STATUS_NOT_INITIALIZED;
				if (toHead != 0)
					rules.Insert(0, rule);
				else
					rules.Add(rule);
			}
			return NF_STATUS.NF_STATUS_SUCCESS;
		}

		public static NF_STATUS nf_deleteRules()
		{
			lock (syncRoot)
			{
				if (handler == null)
					return NF_STATUS.NF_STATUS_NOT_INITIALIZED;
				rules.Clear();
			}
			return NF_STATUS.NF_STATUS_SUCCESS;
		}

		public static NF_STATUS nf_tcpClose(ulong id) => Record(closedTcp, id);

		public static NF_STATUS nf_tcpPostReceive(ulong id, IntPtr buf, int len) => Initialized();

		public static NF_STATUS nf_tcpPostSend(ulong id, IntPtr buf, int len) => Initialized();

		public static NF_STATUS nf_udpPostReceive(ulong id, IntPtr remoteAddress, IntPtr buf, int len, IntPtr options) => Initialized();

		public static NF_STATUS nf_udpPostSend(ulong id, IntPtr remoteAddress, IntPtr buf, int len, IntPtr options) => Record(postedUdp, id);

		/// <summary>
		/// The full path of the process' executable, or an empty string when it can't be read.
		/// </summary>
		public static string nf_getProcessName(uint processId)
		{
			try
			{
				using (var process = Process.GetProcessById((int)processId))
					return process.MainModule.FileName;
			}
			catch (Exception)
			{
				return string.Empty;
			}
		}

		/// <summary>
		/// An outgoing TCP connection: a blocking rule refuses it, a filtering rule hands it to the
		/// event handler (connect request, then connected). True when it stays open.
		/// </summary>
		public static bool TcpConnect(IPEndPoint localEndpoint, IPEndPoint remoteEndpoint, uint processId)
		{
			var h = Filter(ProtocolType.Tcp, localEndpoint, remoteEndpoint, out bool blocked);
			if (h == null)
				return !blocked;

			var id = (ulong)Interlocked.Increment(ref lastId);
			var connInfo = new NF_TCP_CONN_INFO
			{
				processId = processId,
				direction = (int)NF_DIRECTION.NF_D_OUT,
				ip_family = (int)remoteEndpoint.AddressFamily,
				localAddress = ToSockaddr(localEndpoint),
				remoteAddress = ToSockaddr(remoteEndpoint)
			};
			h.tcpConnectRequest(id, ref connInfo);
			h.tcpConnected(id, connInfo);
			lock (syncRoot)
				return !closedTcp.Remove(id);
		}

		/// <summary>
		/// An outgoing UDP datagram from a new socket: a blocking rule drops it, a filtering rule
		/// hands the socket and the datagram to the event handler. True when it is sent.
		/// </summary>
		public static bool UdpSend(IPEndPoint localEndpoint, IPEndPoint remoteEndpoint, uint processId)
		{
			var h = Filter(ProtocolType.Udp, localEndpoint, remoteEndpoint, out bool blocked);
			if (h == null)
				return !blocked;

			var id = (ulong)Interlocked.Increment(ref lastId);
			var connInfo = new NF_UDP_CONN_INFO
			{
				processId = processId,
				ip_family = (int)localEndpoint.AddressFamily,
				localAddress = ToSockaddr(localEndpoint)
			};
			var remoteAddress = ToSockaddr(remoteEndpoint);
			var remotePtr = Marshal.AllocHGlobal(remoteAddress.Length);
			try
			{
				Marshal.Copy(remoteAddress, 0, remotePtr, remoteAddress.Length);
				h.udpCreated(id, connInfo);
				h.udpSend(id, remotePtr, IntPtr.Zero, 0, IntPtr.Zero, 0);
				h.udpClosed(id, connInfo);
			}
			finally
			{
				Marshal.FreeHGlobal(remotePtr);
			}
			lock (syncRoot)
				return postedUdp.Remove(id);
		}

		/// <summary>
		/// The handler when the first matching rule filters the traffic, else null; blocked when
		/// that rule blocks it. Unmatched traffic passes.
		/// </summary>
		private static NF_EventHandler Filter(ProtocolType protocol, IPEndPoint local, IPEndPoint remote, out bool blocked)
		{
			lock (syncRoot)
			{
				var rule = rules.FirstOrDefault(r =>
					(r.protocol == 0 || r.protocol == (int)protocol)
					&& (r.direction == 0 || (r.direction & (int)NF_DIRECTION.NF_D_OUT) != 0)
					&& (r.ip_family == 0 || r.ip_family == (int)remote.AddressFamily)
					&& Matches(r.localIpAddress, r.localPort, local)
					&& Matches(r.remoteIpAddress, r.remotePort, remote));
				var flag = (NF_FILTERING_FLAG)rule.filteringFlag;
				blocked = (flag & NF_FILTERING_FLAG.NF_BLOCK) != 0;
				return !blocked && (flag & NF_FILTERING_FLAG.NF_FILTER) != 0 ? handler : null;
			}
		}

		private static bool Matches(byte[] address, ushort port, IPEndPoint endpoint) =>
			(address == null || address.SequenceEqual(endpoint.Address.GetAddressBytes()))
			&& (port == 0 || port == (ushort)IPAddress.HostToNetworkOrder((short)endpoint.Port));

		private static byte[] ToSockaddr(IPEndPoint endpoint)
		{
			var sa = endpoint.Serialize();
			var buf = new byte[sa.Size];
			for (int i = 0; i < buf.Length; i++)
				buf[i] = sa[i];
			return buf;
		}

		private static NF_STATUS Record(HashSet<ulong> ids, ulong id)
		{
			lock (syncRoot)
			{
				if (handler == null)
					return NF_STATUS.NF_STATUS_NOT_INITIALIZED;
				ids.Add(id);
			}
			return NF_STATUS.NF_STATUS_SUCCESS;
		}

		private static NF_STATUS Initialized() =>
			handler != null ? NF_STATUS.NF_STATUS_SUCCESS : NF_STATUS.NF_STATUS_NOT_INITIALIZED;
	}

	/// <summary>
	/// Converts the driver's sockaddr buffers: a 2-byte address family (little-endian, Windows
	/// values), the port in network order, then the address.
	/// </summary>
	public static class NFUtil
	{
		private const int SockaddrIn6Size = 28;
		private const int SockaddrInSize = 16;

		public static SocketAddress convertToSocketAddress(byte[] buf)
		{
			if (buf == null || buf.Length < 2)
				return null;

			var family = (AddressFamily)(buf[0] | (buf[1] << 8));
			var sa = new SocketAddress(family, buf.Length);
			for (int i = 2; i < buf.Length; i++)
				sa[i] = buf[i];
			return sa;
		}

		public static IPEndPoint convertToIpEndpoint(SocketAddress sa)
		{
			if (sa == null)
				return null;

			var template = sa.Family == AddressFamily.InterNetworkV6
				? new IPEndPoint(IPAddress.IPv6Any, 0)
				: new IPEndPoint(IPAddress.Any, 0);
			return (IPEndPoint)template.Create(sa);
		}

		public static IPEndPoint convertToIpEndpoint(byte[] buf) => convertToIpEndpoint(convertToSocketAddress(buf));

		public static IPEndPoint convertToIpEndpoint(IntPtr addr)
		{
			if (addr == IntPtr.Zero)
				return null;

			var family = (AddressFamily)Marshal.ReadInt16(addr);
			var buf = new byte[family == AddressFamily.InterNetworkV6 ? SockaddrIn6Size : SockaddrInSize];
			Marshal.Copy(addr, buf, 0, buf.Length);
			return convertToIpEndpoint(buf);
		}
	}
}
