/*
 * Builds the PPTP version of the RAS connection. The entry dials the resolved IP address and turns
 * off preview, progress display, alternate promotion and RAS's own reconnect-if-dropped.
 */
using DorlaTor.Core.WebApiInterface;
using DorlaTor.Service.RasApi;

namespace DorlaTor.Service.Vpn.RasVPN
{
	public class PPTPConnection : RasVPNConnection
	{
		public PPTPConnection(RasVPNConfig config, ConnectionWatcher connWatcher)
			: base(config, connWatcher)
		{ }

		protected override Entry CreateEntry(RasVPNConfig cfg, PhoneBook phoneBook)
		{
			var e = CreateVpnEntry(cfg);
			if (phoneBook != null)
			{
				phoneBook.Entries.Add(e);
			}
			// These options are saved only by a later Update, which the caller performs when it
			// added the entry to the phonebook.
			e.Opts.PreviewDomain = false;
			e.Opts.ShowDialingProgress = false;
			e.Opts.PromoteAlternates = false;
			e.Opts.DoNotNegotiateMultilink = false;
			e.Opts.ReconnectIfDropped = false;

			return e;
		}
		private Entry CreateVpnEntry(RasVPNConfig cfg)
		{
			var address = ResolveHostIpAddress();
			Entry entry = Entry.CreateVpnEntry(
				cfg.Name,
				address.ToString(),
				VpnStrategy.PptpOnly,
				GetRasVpnDevice("(PPTP)"));
			return entry;
		}
	}
}
