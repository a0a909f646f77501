/*
 * Sets up the RAS base connection for IKEv2. Entries use the server host name from the config and
 * require EAP. On version 6.1 (Win7) or later they also carry a network outage time. On systems
 * newer than 6.1, the entry's IPsec settings are changed by a PowerShell call just before dialing,
 * unless config.IsJ2Servers is set; failures there are only logged. While dialing, a one-shot
 * StateChanged handler waits for the Authenticated state and then reports the server's actual
 * remote IP.
 */
using NLog;
using Dorlator.Core.V2RayLib;
using DorlaTor.Core.WebApiInterface;
using DorlaTor.Pilevpn;
using DorlaTor.Service.RasApi;
using static DorlaTor.Service.Utils;
using System;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;

namespace DorlaTor.Service.Vpn.RasVPN
{
	public class IKEv2Connection : RasVPNConnection
	{

		public static readonly Logger Logger = LogManager.GetCurrentClassLogger();
		public static readonly int DefaultNetworkOutageSeconds = 60;

		public int NetworkOutageSeconds { get; set; } = DefaultNetworkOutageSeconds;

		public IKEv2Connection(RasVPNConfig config, ConnectionWatcher connWatcher)
			: base(config, connWatcher)
		{
		}

		/// <summary>
		/// Unlike the base match, no gateway address is required: it returns the first adapter that
		/// is up and whose description begins with the entry name.
		/// </summary>
		public override NetworkInterface GetNetworkInterface()
		{
			return NetworkInterface.GetAllNetworkInterfaces()
				.FirstOrDefault(ni => ni.OperationalStatus == OperationalStatus.Up &&
					ni.Description != null &&
					ni.Description.StartsWith(Name, StringComparison.OrdinalIgnoreCase));
		}

		protected override Entry CreateEntry(RasVPNConfig cfg, PhoneBook phoneBook)
		{
			var e = CreateVpnEntry(cfg);
			if (phoneBook != null)
			{
				phoneBook.Entries.Add(e);
			}
			return e;
		}

		/// <summary>
		/// Raises the resolving and resolved events itself, because the override below does not.
		/// The entry is still created with cfg.Address rather than the resolved address.
		/// </summary>
		private Entry CreateVpnEntry(RasVPNConfig cfg)
		{
			RaiseVpnServerAddressResolving();
			var address = ResolveHostIpAddress();
			RaiseVpnServerAddressResolved(address);
			Entry entry = Entry.CreateVpnEntry(
				cfg.Name,
				cfg.Address,
				VpnStrategy.IkeV2Only,
				GetRasVpnDevice("(IKEv2)"),
				true);
			entry.Opts.RequireEap = true;
			entry.Opts.RequireMSChap2 = false;
			// The outage time is set only on version 6.1 (Win7) or later; older systems leave it
			// unset.
			if (Environment.OSVersion.Version >= Win7)
			{
				entry.NetworkOutageTime = NetworkOutageSeconds;
			}
			return entry;
		}

		protected override IPAddress ResolveHostIpAddress()
		{
			return Dns.GetHostAddresses(config.Address).FirstOrDefault();
		}

		/// <summary>
		/// Runs only above version 6.1, so 6.2 or 10.0 qualify but 6.1 itself does not. Any
		/// exception from the PowerShell call is logged as a warning, and dialing still continues
		/// through the base hook.
		/// </summary>
		protected override void OnEntryIsReadyToDial(Entry entry)
		{
			Version osVersion = Environment.OSVersion.Version;
			if (osVersion.Major > 6 || (osVersion.Major == 6 && osVersion.Minor > 1))
			{
				try
				{
					if (!this.config.IsJ2Servers)
					{
						UpdateIPsecConfig(entry.Name);
					}
				}
				catch (Exception ex)
				{
					Logger.Warn(ex, "Failed to update IPSec config to use advanced cipher suits. Default (and less secure) cipher suits will be used.");
				}
			}

			base.OnEntryIsReadyToDial(entry);
		}
		/// <summary>
		/// Runs Set-VpnConnectionIPsecConfiguration for the named connection with a fixed cipher
		/// set. Errors and warnings written by the script are logged but never thrown.
		/// </summary>
		static void UpdateIPsecConfig(string cfgName)
		{
			using (var powershell = System.Management.Automation.PowerShell.Create())
			{
				powershell
					.AddScript(
						"param($connName) Set-VpnConnectionIPsecConfiguration " +
						"-ConnectionName $connName " +
						"-AuthenticationTransformConstants GCMAES128 " +
						"-CipherTransformConstants GCMAES128 " +
						"-EncryptionMethod AES128 " +
						"-IntegrityCheckMethod SHA384 " +
						"-DHGroup ECP256 " +
						"-PfsGroup ECP256 " +
						"-Force")
					.AddParameter("connName", cfgName);
				var psOutput = powershell.Invoke();
				if (powershell.Streams.Error.Count > 0)
				{
					foreach (var error in powershell.Streams.Error)
					{
						Logger.Error(error.Exception);
					}
				}
				if (powershell.Streams.Warning.Count > 0)
				{
					foreach (var warning in powershell.Streams.Warning)
					{
						Logger.Warn(warning.Message);
					}
				}
			}
		}

		/// <summary>
		/// Removing the handler before adding it keeps a single OnAuthenticated subscription when
		/// the same dialer comes through here again, as it does on each reconnect attempt.
		/// </summary>
		protected override void OnConnecting(Dialer dialer)
		{
			base.OnConnecting(dialer);

			dialer.StateChanged -= OnAuthenticated;
			dialer.StateChanged += OnAuthenticated;
		}

		/// <summary>
		/// Ignores every state except Authenticated, then detaches itself so it reports once per
		/// dial. It raises the resolved event with the remote IP of the active connection.
		/// </summary>
		private void OnAuthenticated(object sender, RasApi.StateChangedEventArgs args)
		{
			if (args.State != ConnectionState.Authenticated)
			{
				return;
			}

			Dialer dialer = (Dialer)sender;
			dialer.StateChanged -= OnAuthenticated;

			VpnConnection vpnConnection = GetRasConnectionIfActive();
			if (vpnConnection != null)
			{
				var remoteIpResult = vpnConnection.GetConnectionStatus().RemoteIp;
				RaiseVpnServerAddressResolved(remoteIpResult);
			}
		}
	}
}
