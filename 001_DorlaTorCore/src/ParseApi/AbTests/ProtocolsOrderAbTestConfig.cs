/*
 * Reads the chosen A/B variant as a comma-separated list of VPN protocol names, turns it into an
 * ordered list of connection types, and maps a connection back to its name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DorlaTor.Core.Vpn;

namespace DorlaTor.Core.ParseApi.AbTests
{
	public class ProtocolsOrderAbTestConfig : AbTestConfig
	{
		public string EventName { get { return "abtest_protocolsOrder"; } }

		static readonly Dictionary<string, Type> ConnTypesByProtocol =
			new Dictionary<string, Type>
			{
				{ "l2tp", typeof(L2TPConnection) },
				{ "pptp", typeof(PPTPConnection) },
				{ "openvpn", typeof(OpenVPNConnection) },
				{ "ikev2", typeof(IKEv2Connection) }
			};

		/// <summary>
		/// Reverse lookup built from the table above. It depends on each connection type appearing
		/// only once there.
		/// </summary>
		static readonly Dictionary<Type, string> ProtocolsByConnType =
			ConnTypesByProtocol.ToDictionary(kv => kv.Value, kv => kv.Key);

		public Type[] Order
		{
			get
			{
				// For example, "openvpn,,foo,l2tp" gives OpenVPNConnection then L2TPConnection.
				// Empty entries and unknown names are dropped and the order is kept.
				var keys =
					from protocol
						in SelectedItem.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
					where ConnTypesByProtocol.ContainsKey(protocol)
					select protocol;

				return keys.Select(key => ConnTypesByProtocol[key])
					.ToArray();
			}
		}

		public string GetProtocol(Connection c)
		{
			string protocol;
			// The lookup matches the exact runtime type, so a subclass of a listed connection type
			// reports "unknown".
			if (!ProtocolsByConnType.TryGetValue(c.GetType(), out protocol))
			{
				protocol = "unknown";
			}
			return protocol;
		}
	}
}
