/*
 * Keeps a set of firewall rules, all tagged "KillSwitch", that restrict traffic while a VPN
 * connection is active. BindConnection subscribes to the events of one connection. When the
 * connection reports Connected, CreateRulesAndUpdate builds a full rule list: loopback, optional
 * private-network printer rules, the VPN server, the VPN adapter's own addresses, then IPv4 and
 * IPv6 block rules. It swaps that list into _killSwitchRules and removes the previously tracked
 * rules from the firewall. A stop or a temporary server address change swaps in an empty list and
 * removes the old rules, while the DNS and server-address handlers add single allow rules at the
 * head of the current list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Runtime.CompilerServices;
using System.Threading;
using FirewallRules;
using NLog;
using DorlaTor.Core;
using DorlaTor.Core.Vpn;
using DorlaTor.Service.NetworkFiltering;

namespace VpnKillSwitch
{
    /// <summary>
    ///     Provides kill switch capabilities
    /// </summary>
    public class KillSwitchManager
    {
        /// <summary>
        /// Supplies the DNS server address that OnVpnStateChanged allows on port 53.
        /// </summary>
        private readonly ConnectionContext _connectionContext;
        public static readonly Logger Log = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Set by OnVpnServerAddressChanged and read by CreateRulesAndUpdate, so a later Connected
        /// event keeps the server reachable. It is overwritten with null when resolution fails.
        /// </summary>
        private IPAddress _currentVpnServerAddress;
        /// <summary>
        /// Tracks the rules this manager has installed. Whole-list replacement uses
        /// Interlocked.Exchange, so a removal acts on exactly the list that was swapped out, while
        /// the single-rule handlers insert into whichever list is current.
        /// </summary>
        private List<FirewallRule> _killSwitchRules = new List<FirewallRule>();
        private bool _killSwitchEnabled;
        private bool _isLocalPrinterConnectionAllowed;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool IsKillSwitchEnabled()
        {
            // Below Windows 7 the stored flag is ignored and false is reported, so BindConnection
            // subscribes nothing there.
            if (!WinVersions.IsWin7OrHigher())
            {
                return false;
            }
            return this._killSwitchEnabled;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetKillSwitchEnabled(bool value)
        {
            // On older Windows the call is a no-op and the flag stays false.
            if (!WinVersions.IsWin7OrHigher())
            {
                return;
            }
            this._killSwitchEnabled = value;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public KillSwitchManager(ConnectionContext connectionContext)
        {
            _connectionContext = connectionContext;
        }

        public bool IsLocalPrinterConnectionAllowed
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                return this._isLocalPrinterConnectionAllowed;
            }
            [MethodImpl(MethodImplOptions.NoInlining)]
            set
            {
                this._isLocalPrinterConnectionAllowed = value;
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void BindConnection(VpnConnection conn)
        {
            // This is checked only at bind time, so enabling later does not subscribe connections
            // that were already bound.
            if (!IsKillSwitchEnabled())
            {
                Log.Info("Skipped binding KillSwitch callbacks since the KillSwitch is disabled");
                return;
            }
            conn.StateChanged += OnVpnStateChanged;
            conn.ConfiguredServerAddressChanged += OnVpnServerAddressChanged;
            conn.ConnectionProgressChanged += delegate(VpnStateChangedEventArgs args)
            {
                // During an OpenVPN reconnect, an allow rule for port 53 is put at the head of the
                // tracked list and a block rule at its tail. Both are created with a null address,
                // and each is added to the firewall right away.
                if (args.ConnState == VPNConnectionState.Reconnecting && conn is OpenVpnConnection)
                {
                    FirewallRule nfRule = FirewallManager.CreateAllowRule(null, 53, "KillSwitch");
                    this._killSwitchRules.Insert(0, nfRule);
                    List<FirewallRule> list = new List<FirewallRule>();
                    list.Add(nfRule);
                    FirewallManager.AddRules(list, true);
                    FirewallRule nfRule2 = FirewallManager.CreateBlockRule(null, 0, "KillSwitch");
                    this._killSwitchRules.Add(nfRule2);
                    List<FirewallRule> list2 = new List<FirewallRule>();
                    list2.Add(nfRule2);
                    FirewallManager.AddRules(list2, false);
                }
                // The enabled flag is read again here because it can change after binding;
                // disabling it then skips the rebuild.
                if (args.ConnState == VPNConnectionState.Connected && this.IsKillSwitchEnabled())
                {
                    this.CreateRulesAndUpdate(conn);
                }
                if (args.ConnState == VPNConnectionState.Connected && !this.IsKillSwitchEnabled())
                {
                    Log.Info("Skipping Kill Switch rules - since Kill Switch is disabled.");
                }
                // Stopped removes every tracked rule, including ones added by the single-rule
                // handlers, because they share the same list.
                if (args.ConnState == VPNConnectionState.Stopped)
                {
                    this.OnVpnStopped();
                }
            };
            // Only connections that implement IServerAddressProvider raise temporary address
            // changes.
            IServerAddressProvider serverAddressProvider = conn as IServerAddressProvider;
            if (serverAddressProvider != null)
            {
                serverAddressProvider.TemporaryConfiguredServerAddressChanged += OnVpnTempServerAddressChanged;
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnVpnStopped()
        {
            RemoveKillSwitchRules();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void CreateRulesAndUpdate(VpnConnection conn)
        {
            // Allow rules come first and the two block rules are appended last, so the list always
            // holds at least the two loopback and two block rules.
            var newRules = new List<FirewallRule>
            {
                FirewallManager.CreateAllowRule(IPAddress.Loopback, 0, "KillSwitch"),
                FirewallManager.CreateAllowRule(IPAddress.IPv6Loopback, 0, "KillSwitch")
            };
            if (_isLocalPrinterConnectionAllowed)
            {
                AllowLocalPrinterConnection(newRules);
            }
            // The server is allowed only when a resolved address has been recorded.
            if (_currentVpnServerAddress != null)
            {
                newRules.Add(FirewallManager.CreateAllowRule(_currentVpnServerAddress, 0, "KillSwitch"));
            }
            // Each unicast address on the VPN adapter gets an allow-from-source rule with port 0.
            // If no adapter is found, none of these rules are added.
            NetworkInterface intf = conn.GetVpnNetworkInterface();
            if (intf != null)
            {
                foreach (UnicastIPAddressInformation address in intf.GetIPProperties().UnicastAddresses)
                {
                    newRules.Add(FirewallManager.CreateAllowFromSourceRule(address.Address, 0, "KillSwitch"));
                }
            }
            // The block rules carry only a zone, an action and a comment, with no address or port.
            var blockIpv4 = new FirewallRule();
            blockIpv4.SetZone(FirewallDirection.IPv4);
            blockIpv4.SetAction(NfRuleAction.Block);
            blockIpv4.SetComment("KillSwitch");
            newRules.Add(blockIpv4);
            var blockIpv6 = new FirewallRule();
            blockIpv6.SetZone(FirewallDirection.IPv6);
            blockIpv6.SetAction(NfRuleAction.Block);
            blockIpv6.SetComment("KillSwitch");
            newRules.Add(blockIpv6);
            lock (FirewallManager.GetSyncRoot())
            {
                Log.Info("Applying Kill Switch rules.");
                // The new list is swapped in before the old rules are removed and the new ones
                // added, all under the firewall sync root. For example, three earlier rules are
                // removed and at least four new ones are added in their place.
                List<FirewallRule> oldRules = Interlocked.Exchange(ref this._killSwitchRules, newRules);
                if (oldRules.Count > 0)
                {
                    FirewallManager.RemoveRules(oldRules);
                }
                FirewallManager.AddRules(newRules, false);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void AllowLocalPrinterConnection(IList<FirewallRule> newRules)
        {
            // The printer rules are labelled with the spooler executable under the system folder.
            var driverPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "spoolsv.exe");
            // There are three IPv4 private network bases, each turned into bytes and given its own
            // TCP allow rule tied to the spooler. SetMask receives only the network address bytes.
            foreach (var ip in new[] { "10.0.0.0", "172.16.0.0", "192.168.0.0" }.Select(s => IPAddress.Parse(s).GetAddressBytes()))
            {
                var printerRule = new FirewallRule();
                printerRule.SetProtocol(NfProtocol.Tcp);
                printerRule.SetZone(FirewallDirection.IPv4);
                printerRule.SetMask(ip);
                printerRule.SetLabel(driverPath);
                printerRule.SetAction(NfRuleAction.Allow);
                newRules.Add(printerRule);
            }
            var ipv6PrinterRule = new FirewallRule();
            ipv6PrinterRule.SetProtocol(NfProtocol.Tcp);
            ipv6PrinterRule.SetZone(FirewallDirection.IPv6);
            // fc00:: is the base of the IPv6 unique local address range.
            ipv6PrinterRule.SetMask(IPAddress.Parse("fc00:0:0:0:0:0:0:0").GetAddressBytes());
            ipv6PrinterRule.SetLabel(driverPath);
            ipv6PrinterRule.SetAction(NfRuleAction.Allow);
            newRules.Add(ipv6PrinterRule);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void RemoveKillSwitchRules()
        {
            lock (FirewallManager.GetSyncRoot())
            {
                // Exchanging in an empty list leaves nothing tracked. If nothing was tracked, it
                // returns without calling RemoveRules.
                var killSwitchRules = Interlocked.Exchange(ref _killSwitchRules, new List<FirewallRule>());
                if (killSwitchRules.Count == 0)
                {
                    return;
                }
                Log.Info("Removing Kill Switch rules");
                FirewallManager.RemoveRules(killSwitchRules);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void OnVpnStateChanged()
        {
            // On every state change, port 53 to the context's DNS server is allowed. The rule is
            // inserted at the head of the tracked list so a later removal also deletes it.
            var dnsRule = FirewallManager.CreateAllowRule(_connectionContext.GetDnsServerAddress(), 53, "KillSwitch");
            _killSwitchRules.Insert(0, dnsRule);
            var newRules = new List<FirewallRule>();
            newRules.Add(dnsRule);
            FirewallManager.AddRules(newRules, true);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void OnVpnServerAddressChanged(ServerResolvedEventArgs args)
        {
            // The field is assigned before the null check, so a failed resolution also clears the
            // address that CreateRulesAndUpdate would allow.
            _currentVpnServerAddress = args.ResolveIP();
            if (_currentVpnServerAddress == null)
            {
                Log.Warn("Could not resolve vpn server ip address");
                return;
            }
            var vpnServerAllow = FirewallManager.CreateAllowRule(_currentVpnServerAddress, 0, "KillSwitch");
            _killSwitchRules.Insert(0, vpnServerAllow);
            var newRules = new List<FirewallRule>();
            newRules.Add(vpnServerAllow);
            FirewallManager.AddRules(newRules, true);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void OnVpnTempServerAddressChanged(IPAddress serverAddress)
        {
            // All tracked rules are dropped so the OpenVPN adapter can connect. The full set
            // returns on the next Connected event.
            var killSwitchRules = Interlocked.Exchange(ref _killSwitchRules, new List<FirewallRule>());
            if (killSwitchRules.Count > 0)
            {
                Log.Info("Removing current Kill Switch rules - to let OpenVPN adapter initialize connection.");
                FirewallManager.RemoveRules(killSwitchRules);
            }
        }
    }
}
