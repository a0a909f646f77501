/*
 * Keeps DNS queries from leaving outside a VPN tunnel by installing firewall filter rules while a
 * connection is up. BindConnectionEvents clears any earlier rules, records the current default
 * gateway and subscribes to the connection. A DNS address change is stored in dnsAddress,
 * Connected builds and applies a rule set, and Stopped, Stopping or Reconnecting removes it. The
 * applied set lives in filterRules and is swapped atomically under FirewallRuleHelper.Lock, and
 * each swap removes the set it replaces.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace DnsLeakFix
{
	public class DnsLeakFixer
	{
		private static NLog.Logger log = NLog.LogManager.GetCurrentClassLogger ();
		/// <summary>
		/// Set only by the connection's DNS address event and read when the Connected rules are
		/// built.
		/// </summary>
		private IPAddress dnsAddress;

		/// <summary>
		/// Rules currently applied; an empty list means none are installed, which
		/// RemoveDnsLeakFixRules uses to skip work.
		/// </summary>
		private List<FirewallRule> filterRules;
		private bool fEnabled = false;

		public bool IsEnabled
		{
			get { return fEnabled; }
			set { this.fEnabled = value; }
		}

		public void BindConnectionEvents (VpnConnection conn)
		{
			if (!IsEnabled) {
				log.Info ("Skipped binding DnsLeakFix callbacks since the DnsLeakFix is disabled");
				return;
			}
			// Starts from a clean state so rules from an earlier binding are not left in place.
			RemoveDnsLeakFixRules ();
			IPAddress origDefaultGatewayAddress;
			try {
				// The gateway is read once, at binding time, and the same value is reused by every
				// later Connected event of this connection.
				var iface = DorlaTor.Core.NetworkInterfaceHelper.GetBestInterfaceForAddress (IPAddress.Any);
				origDefaultGatewayAddress = GetDefaultGatewayAddress (iface);
			} catch (Exception ex) {
				// On failure the gateway stays null, and the gateway-specific block rule is then
				// not added.
				log.Warn (ex, "Failed to set origDefaultGatewayAddress");
				origDefaultGatewayAddress = null;
			}
			conn.OnDnsAddressChange += SetDnsAddress;
			// IsEnabled is checked again when the event fires, so disabling the fixer after
			// binding stops new rules, while removal still runs.
			conn.OnVpnStateChange += args => {
				if (args.State () == DorlaTor.Core.Vpn.VPNConnectionState.Stopped || args.State () == DorlaTor.Core.Vpn.VPNConnectionState.Stopping || args.State () == DorlaTor.Core.Vpn.VPNConnectionState.Reconnecting)
					RemoveDnsLeakFixRules ();
				if (args.State () == DorlaTor.Core.Vpn.VPNConnectionState.Connected && IsEnabled)
					AddFilterRulesUsingWinDivert (conn, origDefaultGatewayAddress);
				if (args.State () == DorlaTor.Core.Vpn.VPNConnectionState.Connected && !IsEnabled)
					log.Info ("Skipping DNS leak fix rules - since DNS leak fix is disabled.");
			};
		}

		public void ClearRules ()
		{
			RemoveDnsLeakFixRules ();
		}

		private void AddFilterRulesUsingWinDivert (VpnConnection conn, IPAddress origDefaultGatewayAddress)
		{
			const int dns_port = 53;
			List<FirewallRule> rules = new List<FirewallRule> ();
			// Only a concrete gateway gets its own port 53 block; null, IPv4 Any and IPv6 Any are
			// skipped.
			if (origDefaultGatewayAddress != null && !IPAddress.Any.Equals (origDefaultGatewayAddress) && !IPAddress.IPv6Any.Equals (origDefaultGatewayAddress))
				rules.Add (FirewallRuleHelper.Block (origDefaultGatewayAddress, dns_port, "DnsLeakFix"));
			var vpnIface = conn.CurrentInterface ();
			if (vpnIface != null) {
				// Allow own addresses incase the machine is the gateway
				foreach (var address in vpnIface.GetIPProperties ().UnicastAddresses)
					rules.Add (FirewallRuleHelper.Allow (address.Address, 0, "DnsLeakFix"));
			}
			// The VPN-supplied DNS server recorded by SetDnsAddress is allowed before the
			// catch-all block.
			rules.Add (FirewallRuleHelper.AllowAddress (dnsAddress, 0, "DnsLeakFix"));
			// Ensure block rule is added last to ensure all allow filters are parsed prior to block rule is parsed
			rules.Add (FirewallRuleHelper.Block (null, dns_port, "DnsLeakFix"));
			lock (FirewallRuleHelper.Lock) {
				log.Info ("Applying DNS leak fix rules");
				// Exchange returns the previously applied list, which is removed before the new
				// set is applied, so this instance keeps one set installed.
				var oldFilteringRules = System.Threading.Interlocked.Exchange (ref filterRules, rules);
				if (oldFilteringRules.Count > 0) {
					FirewallRuleHelper.RemoveFilterRules (oldFilteringRules);
				}
				FirewallRuleHelper.ApplyFilterRules (rules, false);
			}
		}

		private static IPAddress GetDefaultGatewayAddress (System.Net.NetworkInformation.NetworkInterface connIface)
		{
			// Uses the first listed gateway and returns null when the interface reports none.
			System.Net.NetworkInformation.GatewayIPAddressInformationCollection gwAddresses = connIface.GetIPProperties ().GatewayAddresses;
			if (gwAddresses == null || gwAddresses.Count == 0) {
				log.Warn ("No gateway addresses found on NetworkInterface " + connIface.Description);
				return null;
			}
			return gwAddresses [0].Address;
		}

		private void RemoveDnsLeakFixRules ()
		{
			lock (FirewallRuleHelper.Lock) {
				// Swapping in an empty list makes repeated calls cheap: the second call finds zero
				// rules and returns without touching the firewall.
				var oldFilteringRules = System.Threading.Interlocked.Exchange (ref filterRules, new List<FirewallRule> ());
				if (oldFilteringRules.Count == 0)
					return;
				log.Info ("Removing DNS leak fix rules");
				FirewallRuleHelper.RemoveFilterRules (oldFilteringRules);
			}
		}

		public DnsLeakFixer ()
		{
			filterRules = new List<FirewallRule> ();
			// Enabled by default only on Windows 7 or later; IsEnabled can change this afterward.
			fEnabled = DorlaTor.Core.WinVersions.IsWin7OrHigher ();
		}

		private void SetDnsAddress (DnsAddressEventArgs args)
		{
			dnsAddress = args.Address;
		}
	}
}
