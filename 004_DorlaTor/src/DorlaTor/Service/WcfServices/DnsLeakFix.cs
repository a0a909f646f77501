/*
 * Keeps DNS traffic inside the VPN tunnel by installing network filter rules while a connection is
 * up. BindCallbacks records the physical default gateway and hooks the connection's events. The
 * resolved VPN server address is stored for later use. State changes remove the rules on Stopped,
 * Stopping or Reconnecting and build a fresh set on Connected. The list in dnsLeakFixRules is
 * swapped under Netfilter.SyncRoot, the same lock KillSwitch takes, so this class's apply and
 * remove steps run one at a time.
 */
using System.Collections.Generic;
using System.Net;
using System.Net.NetworkInformation;
using System.Threading;
using NLog;
using DorlaTor.Core;
using DorlaTor.Core.Vpn;
using DorlaTor.Service.NetworkFiltering;
using DorlaTor.Service.Vpn;
using DorlaTor.Service.Vpn.RasVPN;

namespace DorlaTor.Service.WcfServices
{
    public class DnsLeakFix
    {
        private const string NfRulesGroup = nameof(DnsLeakFix);
        /// <summary>
        /// Rules currently installed by this instance. The list is empty when nothing is applied
        /// and is always replaced as a whole rather than edited.
        /// </summary>
        private List<NfRule> dnsLeakFixRules = new List<NfRule>();
        private IPAddress vpnServerAddress;

        /// <summary>
        /// Defaults to on for Windows 7 or later. It is checked again at each Connected event, so
        /// turning it off after binding stops new rules from being applied.
        /// </summary>
        public bool IsEnabled { get; set; } = WinVersions.IsWin7OrHigher();

        public void BindCallbacks(Connection conn)
        {
            if (!IsEnabled)
            {
                Logger.Info($"Skipped binding {nameof(DnsLeakFix)} callbacks since the {nameof(DnsLeakFix)} is disabled");
                return;
            }

            // make sure this rule is removed when our service starts
            UnApplyNetfilterRules();

            // Captured at bind time, before the tunnel is up, so it reflects the physical
            // network's gateway. On any failure it stays null, and the rule blocking DNS to the
            // gateway is then skipped.
            IPAddress origDefaultGatewayAddress;
            try
            {
                var ni = NetworkInterfaceHelper.GetBestInterfaceForAddress(IPAddress.Any);
                origDefaultGatewayAddress = GetFirstGatewayAddress(ni);
            }
            catch (System.Exception e)
            {
                Logger.Warn(e, "Failed to set origDefaultGatewayAddress");
                origDefaultGatewayAddress = null;
            }

            conn.VpnServerAddressResolved += args =>
            {
                vpnServerAddress = args.IpAddress;
            };


            conn.StateChanged += args =>
            {
                // Stopping and Reconnecting lift the rules just like Stopped, so none are in force
                // until the next Connected builds a new set against the current adapter.
                if (args.NewState == VPNConnectionState.Stopped ||
                    args.NewState == VPNConnectionState.Stopping ||
                    args.NewState == VPNConnectionState.Reconnecting)
                    UnApplyNetfilterRules();

                if (args.NewState == VPNConnectionState.Connected && IsEnabled)
                    ApplyNetfilterRules(conn, origDefaultGatewayAddress);

                if (args.NewState == VPNConnectionState.Connected && !IsEnabled)
                {
                    Logger.Info(
                        "Skipping DNS leak fix rules - since DNS leak fix is disabled.");
                }
            };
        }

        public void UnApply()
        {
            UnApplyNetfilterRules();
        }

        /// <summary>
        /// Builds the set in this order: block DNS to the original gateway, block IPv6 TCP, allow
        /// the VPN adapter's own addresses, allow the adapter's DNS servers for RAS connections,
        /// allow the VPN server on any port, then block port 53 to any other remote address.
        /// </summary>
        private void ApplyNetfilterRules(Connection conn, IPAddress origDefaultGatewayAddress)
        {
            const short dnsPort = 53;

            var rules = new List<NfRule>();

            if (origDefaultGatewayAddress != null && !IPAddress.Any.Equals(origDefaultGatewayAddress) &&
                !IPAddress.IPv6Any.Equals(origDefaultGatewayAddress))
            {
                rules.Add(Netfilter.NewBlockRemoteRule(origDefaultGatewayAddress, dnsPort, NfRulesGroup));
            }

            rules.Add(new NfRule
            {
                Action = NfRuleAction.Block,
                Protocol = NfProtocol.Tcp,
                AddressFamily = NfAddressFamily.InterNetworkV6,
                RulesGroup = NfRulesGroup,
            });


            var ni = conn.GetNetworkInterface();
            if (ni != null)
            {
                foreach (var ipAddressInfo in ni.GetIPProperties().UnicastAddresses)
                    rules.Add(Netfilter.NewAllowLocalRule(ipAddressInfo.Address, 0, NfRulesGroup));

                if (conn is RasVPNConnection) // because the DNS server could be changed via Control Panel RAS VPN GUI dialog
                {
                    foreach (var ipAddress in ni
                        .GetIPProperties()
                        .DnsAddresses)
                        rules.Add(Netfilter.NewAllowRemoteRule(ipAddress, dnsPort, NfRulesGroup));
                }
            }

            // Holds whatever the last VpnServerAddressResolved event carried, and may be null if
            // that event never fired.
            rules.Add(Netfilter.NewAllowRemoteRule(vpnServerAddress, 0, NfRulesGroup));
            rules.Add(Netfilter.NewBlockRemoteRule(null, dnsPort, NfRulesGroup));

            lock (Netfilter.SyncRoot)
            {
                Logger.Info("Applying DNS leak fix rules");

                // Swapping the field before removing the old list means a later
                // UnApplyNetfilterRules sees only the new list, so each old list is removed once.
                var prevRules = Interlocked.Exchange(ref dnsLeakFixRules, rules);
                if (prevRules.Count > 0)
                    Netfilter.RemoveNetworkFilteringRules(prevRules);

                Netfilter.ApplyRules(rules, false);
            }
        }

        /// <summary>
        /// Returns the interface's first gateway, or null after logging a warning when it has none.
        /// </summary>
        private static IPAddress GetFirstGatewayAddress(NetworkInterface ni)
        {
            var gatewayAddress = ni.GetIPProperties().GatewayAddresses;
            if (gatewayAddress == null || gatewayAddress.Count == 0)
            {
                Logger.Warn($"No gateway addresses found on NetworkInterface {ni.Description}");
                return null;
            }

            return gatewayAddress[0].Address;
        }

        private void UnApplyNetfilterRules()
        {
            lock(Netfilter.SyncRoot)
            {
                // Swapping in an empty list makes repeat calls do nothing; for example, Stopping
                // followed by Stopped removes the rules only once.
                var rules = Interlocked.Exchange(ref dnsLeakFixRules, new List<NfRule>());
                if (rules.Count == 0)
                    return;

                Logger.Info("Removing DNS leak fix rules");
                Netfilter.RemoveNetworkFilteringRules(rules);
            }
        }

        private static Logger Logger = LogManager.GetCurrentClassLogger();
    }
}
