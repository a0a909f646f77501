/*
 * Event data for a VPN state report: an optional error, a recoverable flag, the last handshake
 * time, the adapter's identity and the tunnel instance id, all set only during initialization.
 */
using System;
using Perimeter81.VpnManager;

namespace DorlaTor.Core.Vpn
{
	
	public sealed class StatusEvent : EventArgs
	{
		public VpnState State { get; init; }

		
		public ConnectionErrorType? Error { get; init; }

		
		public bool Recoverable { get; init; }

		public DateTime? LastHandshakeTime { get; init; }

		
		public string AdapterName { get; init; } = string.Empty;

		
		public ulong AdapterLuid { get; init; }

		public long? TunnelInstanceId { get; init; }
	}
}
