/*
 * Declares the UDP callback signatures that native code invokes through cdecl function pointers:
 * connection requests, creation, and each received or sent datagram, identified by a 64-bit id.
 */
using System;
using System.Runtime.InteropServices;

namespace nfapinet {
	[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
	internal delegate void cbd_udpConnectRequest(UInt64 id, ref NF_UDP_CONN_REQUEST pConnReq);
	[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
	internal delegate void cbd_udpCreated(UInt64 id, ref NF_UDP_CONN_INFO pConnInfo);
	[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
	internal delegate void cbd_udpReceive(UInt64 id, IntPtr remoteAddress, IntPtr buf, int len, IntPtr options);
	[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
	internal delegate void cbd_udpSend(UInt64 id, IntPtr remoteAddress, IntPtr buf, int len, IntPtr options);
}
