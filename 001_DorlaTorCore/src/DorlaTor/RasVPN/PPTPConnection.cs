/*
 * Builds a PPTP-only DotRas phone-book entry addressed by the host IP resolved in the base class.
 * It adds the entry to the phone book and disables preview, dialing progress, alternate promotion
 * and reconnecting after a drop.
 */
using System;
using System.Net;

using DotRas;

namespace DorlaTor.RasVPN
{
    public class PPTPConnection : RasVPNConnection
    {
        public PPTPConnection(RasVPNConfig config) : base(config) { }

        protected override RasEntry CreateEntry(RasVPNConfig cfg, RasPhoneBook phoneBook)
        {
            RasEntry newEntry = CreateVpnEntry(cfg);
            phoneBook.Entries.Add(newEntry);
            newEntry.Options.PreviewDomain = false;
            newEntry.Options.ShowDialingProgress = false;
            newEntry.Options.PromoteAlternates = false;
            newEntry.Options.DoNotNegotiateMultilink = false;
            newEntry.Options.ReconnectIfDropped = false;
            
            return newEntry;
        }

        protected override bool IsValidEntry(RasEntry entry)
        {
            // An entry counts as valid when a freshly built entry, using the host's current
            // resolution, has the same IP address.
            return CreateVpnEntry(config).IPAddress.Equals(entry.IPAddress);
        }

        private RasEntry CreateVpnEntry(RasVPNConfig cfg)
        {
            IPAddress resolvedIP = ResolveHostIpAddress();
            return RasEntry.CreateVpnEntry(cfg.Name, resolvedIP.ToString(), RasVpnStrategy.PptpOnly, GetRasVpnDevice("(PPTP)"));
        }
    }
}
