/*
 * Blocks traffic outside the VPN while a connection is up, using network filter rules tracked in
 * killSwitchRules. BindCallbacks works in stages. Before the VPN server name is resolved, the DNS
 * server is allowed. After resolution, the server address is allowed. On Reconnecting, DNS and the
 * server are allowed and everything else is blocked. Connected replaces all of this with the full
 * rule set, and Stopped removes every rule. For OpenVPN connections an assigned IP clears the
 * rules so the adapter can finish setting up, and Connected then applies the full set again.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.NetworkInformation;
using System.Threading;
using NLog;
using DorlaTor.Core;
using DorlaTor.Core.Vpn;
using DorlaTor.Service.NetworkFiltering;
using DorlaTor.Service.Vpn;
using DorlaTor.Service.Vpn.OpenVPN;

namespace DorlaTor.Service.WcfServices
{
    public class KillSwitch
    {
        public static readonly Logger Logger = LogManager.GetCurrentClassLogger();
        private const string NfRulesGroup = nameof(KillSwitch);
        /// <summary>
        /// Supplies DnsServerIp, which is allowed on port 53 while the VPN server name resolves.
        /// </summary>
        private readonly Dns dns;

        private IPAddress vpnServerAddress;

        /// <summary>
        /// Dynamically removable rules (that could be adjusted in runtime, without network "leak" during their removal/adding).
        /// </summary>
        private List<NfRule> killSwitchRules = new List<NfRule>();

        /// <summary>
        /// Backing value for IsEnabled, which reports false and ignores writes on systems older
        /// than Windows 7.
        /// </summary>
        private bool isEnabled;

        public bool IsEnabled
        {
            get => WinVersions.IsWin7OrHigher() && isEnabled;
            set
            {
                if (!WinVersions.IsWin7OrHigher())
                    return;

                isEnabled = value;
            }
        }

        /// <summary>
        /// Read only when the full rule set is built on Connected, so a change takes effect at the
        /// next connect.
        /// </summary>
        public bool IsLocalPrinterConnectionAllowed { get; set; }

        public KillSwitch(Dns dns)
        {
            this.dns = dns;
        }

        /// <summary>
        /// Nothing is hooked if the kill switch is disabled at bind time. Enabling it later does
        /// not affect this connection until it is bound again.
        /// </summary>
        public void BindCallbacks(Connection conn)
        {
            if (!IsEnabled)
            {
                Logger.Info($"Skipped binding {nameof(KillSwitch)} callbacks since the {nameof(KillSwitch)} is disabled");
                return;
            }

            conn.VpnServerAddressResolving += () =>
            {
                // The rule is tracked in killSwitchRules, so the next full apply or removal takes
                // it away as well.
                var rule = Netfilter.NewAllowRemoteRule(dns.DnsServerIp, 53, NfRulesGroup);
                killSwitchRules.Insert(0, rule);
                Netfilter.ApplyRules(new List<NfRule> { rule }, true);
            };

            conn.VpnServerAddressResolved += (args) =>
            {
                vpnServerAddress = args.IpAddress;
                // A null address gives nothing to allow, so no rule is added. The null is still
                // stored, and ApplyNetfilterRules later skips the VPN server rule.
                if (vpnServerAddress == null)
                {
                    Logger.Warn("Could not resolve vpn server ip address");
                    return;
                }

                var rule = Netfilter.NewAllowRemoteRule(vpnServerAddress, 0, NfRulesGroup);
                killSwitchRules.Insert(0, rule);
                Netfilter.ApplyRules(new List<NfRule> { rule }, true);
            };

            conn.StateChanged += args =>
            {
                if (args.NewState == VPNConnectionState.Reconnecting)
                {
                    // Allow DNS server (network) and block the rest
                    var allowDns = Netfilter.NewAllowRemoteRule(null, 53, NfRulesGroup);
                    var allowVpnHost = Netfilter.NewAllowRemoteRule(vpnServerAddress, 0, null);

                    killSwitchRules.Insert(0, allowDns);
                    killSwitchRules.Insert(0, allowVpnHost);
                    Netfilter.ApplyRules(new List<NfRule> { allowDns, allowVpnHost }, true);

                    // The block-all rule is installed only after the two allow rules. It is
                    // appended at the list's tail, while the allow rules go to its head.
                    var blockAll = Netfilter.NewBlockRemoteRule(null, 0, NfRulesGroup);
                    killSwitchRules.Add(blockAll);
                    Netfilter.ApplyRules(new List<NfRule> { blockAll }, false);
                }

                if (args.NewState == VPNConnectionState.Connected && IsEnabled)
                    ApplyNetfilterRules(conn);

                if (args.NewState == VPNConnectionState.Connected && !IsEnabled)
                    Logger.Info("Skipping Kill Switch rules - since Kill Switch is disabled.");

                // Only Stopped lifts the rules here; Stopping and Reconnecting leave the blocking
                // rules in place.
                if (args.NewState == VPNConnectionState.Stopped)
                    UnblockNetworkTraffic();
            };

            // Workaround for issue in Proton VPN - Windows 10 DNS resolution failure
            if (conn is OpenVPNConnection openVpnConn)
            {
                // Clears every tracked rule, including those added while resolving or
                // reconnecting; the Connected state later installs the full set again.
                openVpnConn.IpAssigned += ip =>
                {
                    var rules =
                        Interlocked.Exchange(ref killSwitchRules,
                            new List<NfRule>()); // remove Kill Switch rules, to let OpenVPN adapter initialize connection.
                    if (rules.Count > 0)
                    {
                        Logger.Info(
                            "Removing current Kill Switch rules - to let OpenVPN adapter initialize connection.");
                        Netfilter.RemoveNetworkFilteringRules(rules);
                    }
                };
            }
        }

        /// <summary>
        /// Removes all tracked rules. A second call finds an empty list and does nothing.
        /// </summary>
        public void UnblockNetworkTraffic()
        {
            UnApplyNetfilterRules();
        }

        /// <summary>
        /// Builds the full set: loopback IPv4 and IPv6, optional printer rules, the VPN server, the
        /// VPN adapter's local addresses, and finally block rules for IPv4 and IPv6 with no address
        /// or port.
        /// </summary>
        private void ApplyNetfilterRules(Connection conn)
        {
            var rules = new List<NfRule>();

            // Allow traffic via loopback interface  (127.0.0.1)
            rules.Add(Netfilter.NewAllowRemoteRule(IPAddress.Loopback, 0, NfRulesGroup));

            // Allow traffic via loopback interface  ([::1])
            rules.Add(Netfilter.NewAllowRemoteRule(IPAddress.IPv6Loopback, 0, NfRulesGroup));

            if (IsLocalPrinterConnectionAllowed)
                AddAllowLocalPrinterRules(rules);

            // Allow traffic to VPN server
            if (vpnServerAddress != null)
                rules.Add(Netfilter.NewAllowRemoteRule(vpnServerAddress, 0, NfRulesGroup));

            // Allow traffic to/from VPN adapter
            var ni = conn.GetNetworkInterface();
            if (ni != null)
            {
                foreach (var ipAddressInfo in ni.GetIPProperties().UnicastAddresses)
                    rules.Add(Netfilter.NewAllowLocalRule(ipAddressInfo.Address, 0, NfRulesGroup));
            }

            // Block all traffic otherwise
            rules.Add(new NfRule
            {
                AddressFamily = NfAddressFamily.InterNetwork,
                Action = NfRuleAction.Block,
                RulesGroup = NfRulesGroup,
            });

            rules.Add(new NfRule
            {
                AddressFamily = NfAddressFamily.InterNetworkV6,
                Action = NfRuleAction.Block,
                RulesGroup = NfRulesGroup,
            });

            lock (Netfilter.SyncRoot)
            {
                Logger.Info("Applying Kill Switch rules.");

                // The previous list may still hold the staged resolving and reconnect rules. It is
                // removed after the swap and before the new set is applied.
                var prevRules = Interlocked.Exchange(ref killSwitchRules, rules);
                if (prevRules.Count > 0)
                    Netfilter.RemoveNetworkFilteringRules(prevRules);

                Netfilter.ApplyRules(rules, false);
            }
        }

        /// <summary>
        /// Lets the print spooler executable in the system folder, such as
        /// C:\Windows\System32\spoolsv.exe, open TCP connections to private IPv4 and IPv6 ranges,
        /// so local network printers can still be reached.
        /// </summary>
        private static void AddAllowLocalPrinterRules(IList<NfRule> rules)
        {
            var spoolerExePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "spoolsv.exe");

            rules.Add(new NfRule
            {
                Protocol = NfProtocol.Tcp,
                AddressFamily = NfAddressFamily.InterNetwork,
                RemoteIpSubnets = IpNetwork.PrivateIPv4Range,
                ExePath = spoolerExePath,
                Action = NfRuleAction.Allow
            });

            rules.Add(new NfRule
            {
                Protocol = NfProtocol.Tcp,
                AddressFamily = NfAddressFamily.InterNetworkV6,
                RemoteIpSubnets = IpNetwork.PrivateIPv6Range,
                ExePath = spoolerExePath,
                Action = NfRuleAction.Allow
            });
        }


        private void UnApplyNetfilterRules()
        {
            lock (Netfilter.SyncRoot)
            {
                // Swapping in an empty list means a Stopped that follows an explicit unblock
                // removes nothing.
                var rules = Interlocked.Exchange(ref killSwitchRules, new List<NfRule>());
                if (rules.Count == 0)
                    return;

                Logger.Info("Removing Kill Switch rules");
                Netfilter.RemoveNetworkFilteringRules(rules);
            }
        }
    }
}
