/*
 * Builds an L2TP-only DotRas phone-book entry addressed by the host IP resolved through the base
 * class. It adds the entry to the phone book and sets its preview, progress, alternate and
 * multilink options off. When a pre-shared key is configured, it switches to key-based
 * authentication requiring PAP and MS-CHAPv2, stores the key as client credentials and saves the
 * entry.
 */
using System;
using System.Net;

using DotRas;

namespace DorlaTor.RasVPN
{
    public class L2TPConnection : RasVPNConnection
    {
        public L2TPConnection(RasVPNConfig config) : base(config) { }

        protected override RasEntry CreateEntry(RasVPNConfig cfg, RasPhoneBook phoneBook)
        {
            RasEntry newEntry = CreateVpnEntry(cfg);
            phoneBook.Entries.Add(newEntry);
            newEntry.Options.PreviewDomain = false;
            newEntry.Options.ShowDialingProgress = false;
            newEntry.Options.PromoteAlternates = false;
            newEntry.Options.DoNotNegotiateMultilink = false;

            // A null or empty key leaves the entry without pre-shared-key settings.
            if(!String.IsNullOrEmpty(cfg.L2tpSec))
            {
                newEntry.Options.UsePreSharedKey = true;
                newEntry.Options.RequirePap = true;
                newEntry.Options.RequireChap = false;                
                newEntry.Options.RequireMSChap2 = true;
                newEntry.Options.RequireEncryptedPassword = false;            
                newEntry.UpdateCredentials(RasPreSharedKey.Client, cfg.L2tpSec);
                newEntry.Update();
            }

            return newEntry;
        }

        protected override bool IsValidEntry(RasEntry entry)
        {
            return CreateVpnEntry(config).IPAddress.Equals(entry.IPAddress);
        }

        private RasEntry CreateVpnEntry(RasVPNConfig cfg)
        {
            IPAddress resolvedIP = ResolveHostIpAddress();
            // ResolveHostIpAddress must return a non-null address, since ToString is called on it
            // directly.
            return RasEntry.CreateVpnEntry(cfg.Name, resolvedIP.ToString(), RasVpnStrategy.L2tpOnly, GetRasVpnDevice("(L2TP)"));
        }
    }
}
