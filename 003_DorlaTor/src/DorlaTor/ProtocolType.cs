using System;
using System.Collections.Generic;
using DorlaTor.Core.Vpn;

namespace DorlaTor
{
	/// <summary>
	/// The VPN protocol the user picks; BEST_AVAILABLE tries them in the failover order.
	/// </summary>
	public enum ProtocolType
	{
		BEST_AVAILABLE,
		OPENVPN,
		IKEv2,
		L2TP,
		PPTP
	}

	public static class ProtocolTypesLookup
	{
		private static readonly Dictionary<Type, ProtocolType> ProtocolTypesByConnectionType = new Dictionary<Type, ProtocolType>
		{
			{ typeof(OpenVPNConnection), ProtocolType.OPENVPN },
			{ typeof(IKEv2Connection), ProtocolType.IKEv2 },
			{ typeof(L2TPConnection), ProtocolType.L2TP },
			{ typeof(PPTPConnection), ProtocolType.PPTP }
		};

		/// <summary>
		/// The protocol of a connection type (OpenVPNConnection, IKEv2Connection, ...).
		/// </summary>
		public static ProtocolType GetProtocolTypeByConnectionType(Type connectionType)
		{
			return ProtocolTypesByConnectionType[connectionType];
		}
	}
}
