/*
 * Sets up an IKEv2-only DotRas phone-book entry that dials the configured address as given. It
 * adds the entry to the supplied phone book. After authentication, it reports the server IP
 * address taken from the connection's IP projection. ResolveHostIpAddress yields null here,
 * because this entry never resolves the host ahead of dialing.
 */
using System;
using System.Net;

using DotRas;

namespace DorlaTor.RasVPN
{
    public class IKEv2Connection : RasVPNConnection
    {
        public IKEv2Connection(RasVPNConfig config) : base(config) { }

        protected override RasEntry CreateEntry(RasVPNConfig cfg, RasPhoneBook phoneBook)
        {
            RasEntry newEntry = CreateVpnEntry(cfg);
            phoneBook.Entries.Add(newEntry);
            return newEntry;
        }

        protected override bool IsValidEntry(RasEntry entry)
        {
            return CreateVpnEntry(config).IPAddress.Equals(entry.IPAddress);
        }

        private RasEntry CreateVpnEntry(RasVPNConfig cfg)
        {
            return RasEntry.CreateVpnEntry(cfg.Name, cfg.Address, RasVpnStrategy.IkeV2Only, GetRasVpnDevice("(IKEv2)"));
        }

        protected override IPAddress ResolveHostIpAddress()
        {
            return null;
        }

        protected override void OnConnecting(RasDialer dialer)
        {
            base.OnConnecting(dialer);
            // Removing before adding keeps one subscription even if OnConnecting runs repeatedly
            // on the same dialer.
            dialer.StateChanged -= OnAuthenticated;
            dialer.StateChanged += OnAuthenticated;
        }

        private void OnAuthenticated(object sender, StateChangedEventArgs args)
        {
            // Only the Authenticated state matters, and the handler detaches itself, so it fires
            // once per dial.
            if (args.State == RasConnectionState.Authenticated)
            {
                ((RasDialer)sender).StateChanged -= OnAuthenticated;  // unsubscribe

                RasConnection rasConnection = GetRasConnectionIfActive();
                if (rasConnection != null)
                {
                    // The IP projection holds the server address negotiated for this connection,
                    // and that address is raised as the resolved VPN server address.
                    RasIPInfo ipInfo = (RasIPInfo)rasConnection.GetProjectionInfo(RasProjectionType.IP);
                    if (ipInfo != null)
                    {
                        RaiseVpnServerAddressResolved(ipInfo.ServerIPAddress);
                    }
                }
            }
        }
    }
}
