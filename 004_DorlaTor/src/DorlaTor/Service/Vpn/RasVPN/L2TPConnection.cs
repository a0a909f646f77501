/*
 * Builds the L2TP version of the RAS connection. The entry dials the resolved IP address rather
 * than the host name, with preview, progress display and alternate promotion turned off.
 */
using DorlaTor.Core.WebApiInterface;
using DorlaTor.Service.RasApi;

namespace DorlaTor.Service.Vpn.RasVPN
{
	public class L2TPConnection : RasVPNConnection
	{
		public L2TPConnection(RasVPNConfig config, ConnectionWatcher connWatcher)
			: base(config, connWatcher)
		{ }

		protected override Entry CreateEntry(RasVPNConfig cfg, PhoneBook phoneBook)
		{
			var e = CreateVpnEntry(cfg);
			if (phoneBook != null)
			{
				phoneBook.Entries.Add(e);
			}
			e.Opts.PreviewDomain = false;
			e.Opts.ShowDialingProgress = false;
			e.Opts.PromoteAlternates = false;
			e.Opts.DoNotNegotiateMultilink = false;
			// When config.L2tpSec is set, a pre-shared key is used, with PAP and MS-CHAP v2
			// required. The key is stored and the entry saved only when the entry was added to a
			// phonebook, not for a throwaway comparison entry.
			if (!string.IsNullOrEmpty(cfg.L2tpSec))
			{
				e.Opts.UsePreSharedKey = true;
				e.Opts.RequirePap = true;
				e.Opts.RequireChap = false;
				e.Opts.RequireMSChap2 = true;
				e.Opts.RequireEncryptedPassword = false;

				if (phoneBook != null)
				{
					e.UpdateCredentials(PreSharedKey.Client, cfg.L2tpSec);
					e.Update();
				}
			}

			return e;
		}
		private Entry CreateVpnEntry(RasVPNConfig cfg)
		{
			var address = ResolveHostIpAddress();
			Entry entry = Entry.CreateVpnEntry(
				cfg.Name,
				address.ToString(),
				VpnStrategy.L2tpOnly,
				GetRasVpnDevice("(L2TP)"));
			return entry;
		}
	}
}
