using System;
using System.Collections.Generic;
using DorlaTor.Core.Vpn;
using DorlaTor.Core.WebApiInterface;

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

	/// <summary>
	/// The order in which the best available protocol is looked for: the one the app config's A/B
	/// test gives.
	/// </summary>
	public static class ProtocolsFailoverOrder
	{
		/// <summary>
		/// The connection types in failover order; empty when the app config has none, and then
		/// LocationVm keeps its own order.
		/// </summary>
		public static Type[] GetConnectionTypesInFailoverOrder()
		{
			return WebApi.AppConfig?.ProtocolsFailoverOrder?.Order ?? new Type[0];
		}
	}
}
