/*
 * Hosts a single, concurrently called WCF service that manages RAS VPN connections (L2TP, PPTP,
 * IKEv2) by name, using the dictionary in its base class. Adding a connection replaces any
 * existing entry with the same name. The connect and disconnect hooks bind the calling client's
 * callbacks and then the DNS leak fix, DNS and kill switch handlers. SetAlreadyConnected takes
 * over a connection that the OS already reports as up. The remaining methods query active RAS
 * connections or edit the phonebook.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.ServiceModel;
using NLog;
using DorlaTor.Core;
using DorlaTor.Core.InterProcCommunication;
using DorlaTor.Core.Vpn;
using DorlaTor.Core.WebApiInterface;
using DorlaTor.Service.RasApi;
using DorlaTor.Service.Vpn;
using DorlaTor.Service.Vpn.RasVPN;

namespace DorlaTor.Service.WcfServices
{
	[ServiceBehavior(IncludeExceptionDetailInFaults = true, InstanceContextMode = InstanceContextMode.Single,
					 ConcurrencyMode = ConcurrencyMode.Multiple)]
	public class RasVpnConnectionSvc : VpnConnectionSvc<RasVPNConnection>, IRasVpnConnectionSvc
	{
		private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

		private readonly ConnectionWatcher connWatcher;
		private readonly KillSwitch killSwitch;
		private readonly Dns dns;
		private readonly DnsLeakFix dnsLeakFix;

		public TimeSpan? ReconnectDelay { get; set; }

		public int? Ikev2NetworkOutageSeconds { get; set; }

		public RasVpnConnectionSvc(KillSwitch killSwitch, Dns dns, DnsLeakFix dnsLeakFix)
		{
			this.killSwitch = killSwitch;
			this.dns = dns;
			this.dnsLeakFix = dnsLeakFix;

			// Every connection created here shares this one watcher. Its handlers here only write
			// trace logs.
			connWatcher = new ConnectionWatcher {EnableEvents = true};

			connWatcher.Connected += (s, args) =>
			{
				Logger.Trace("Ras Connected event received: " + args.Connection.EntryName);
			};
			connWatcher.Disconnected += (s, args) =>
			{
				Logger.Trace("Ras Disconnected event received: " + args.Connection.EntryName);
			};
		}

		/// <summary>
		/// Read inside each operation, so the callbacks are bound to whichever client made the
		/// current call. Outside a WCF operation, OperationContext.Current is null.
		/// </summary>
		private IVpnConnectionCallback Callback => OperationContext.Current.GetCallbackChannel<IVpnConnectionCallback>();

		public void AddL2tpConnection(RasVPNConfig config)
		{
			AddOrReplaceConnection(new L2TPConnection(config, connWatcher));
		}

		public void AddPptpConnection(RasVPNConfig config)
		{
			AddOrReplaceConnection(new PPTPConnection(config, connWatcher));
		}

		public void AddIkev2Connection(RasVPNConfig config)
		{
			AddOrReplaceConnection(new IKEv2Connection(config, connWatcher));
		}

		public string[] GetActiveRasConnections()
		{
			return RasVPNConnection.GetActiveRasConnections().Select(c => c.EntryName).ToArray();
		}

		public override VPNConnectionState GetConnectionState(string connectionName)
		{
			lock (connections)
			{
				if (!connections.TryGetValue(connectionName, out RasVPNConnection connection))
				{
					return VPNConnectionState.Stopped;
				}

				return connection.State.ConnectionState;
			}
		}

		protected override void OnConnecting(RasVPNConnection conn)
		{
			base.OnConnecting(conn);
			if (conn is IKEv2Connection connection)
			{
				// If the setting is null, the connection gets
				// IKEv2Connection.DefaultNetworkOutageSeconds.
				connection.NetworkOutageSeconds = Ikev2NetworkOutageSeconds ?? IKEv2Connection.DefaultNetworkOutageSeconds;
			}

			// When no delay is configured, the connection keeps its own ReconnectDelay.
			if (ReconnectDelay != null)
			{
				conn.ReconnectDelay = ReconnectDelay.Value;
			}

			BindCallbacks(conn);
		}

		protected override void OnDisconnecting(RasVPNConnection conn)
		{
			base.OnDisconnecting(conn);
			BindCallbacks(conn);
		}

		/// <summary>
		/// The order matters. BindClientCallbacks assigns the delegates with =, which overwrites
		/// them. BindServiceCallbacks then adds to StateChanged with += and sets GetHostAddresses
		/// only if the client left it null. Running the client binding last would wipe out the
		/// service handlers.
		/// </summary>
		private void BindCallbacks(RasVPNConnection conn)
		{
			/* If the calling application does not provide its own callbacks, the connection will resolve hostnames itself
			 * and won't apply necessary workarounds on some OSs */
			var callback = Callback;
			BindClientCallbacks(conn, callback);

			dnsLeakFix.BindCallbacks(conn);
			BindServiceCallbacks(conn, dns);
			killSwitch.BindCallbacks(conn);
		}

		/// <summary>
		/// Returns true only if the OS lists an active entry with this name whose status is
		/// Connected, and the service holds a connection with the same name. If the service already
		/// sees it as Connected, it returns true without rebinding anything.
		/// </summary>
		public bool SetAlreadyConnected(string connectionName)
		{
			// Check actual OS state
			var phoneBookEntry = RasVPNConnection.GetActiveRasConnections()
				.FirstOrDefault(c => String.Equals(c.EntryName, connectionName));
			if (phoneBookEntry == null)
			{
				Logger.Warn(
					"Could not set RasConnection as Already Connected - since active RAS connection named was not found" +
					connectionName);

				return false;
			}

			ConnectionState connectionStatus;
			try
			{
				// A failure to read the status is treated as not connected, and false is returned.
				connectionStatus = phoneBookEntry.GetConnectionStatus().State;
			}
			catch (Exception ex)
			{
				Logger.ErrorException(
					"Error while checking RAS connection state. Assuming that RasConnection is not in Connected state", ex);

				return false;
			}

			if (connectionStatus != ConnectionState.Connected)
			{
				return false;
			}

			// Check service's state
			RasVPNConnection connection;
			lock (connections)
			{
				if (!connections.TryGetValue(connectionName, out connection))
				{
					Logger.Error(
						"Could not set RasConnection as Already Connected - connection with name {0} not found",
						connectionName);
					return false;
				}

				if (connection.State.ConnectionState == VPNConnectionState.Connected)
				{
					Logger.Info(
						"No need to set RasConnection as Already Connected - service knows that connection with name {0} it is connected",
						connectionName);
					return true;
				}

				// The old delegates are cleared while the lock is held; rebinding happens after
				// the lock is released.
				UnbindCallbacks(connection);
			}

			// Set already connected
			var callback = Callback;
			// The client callbacks are in place before setAlreadyConnected, so the client's
			// delegates are already set if that call raises anything.
			BindClientCallbacks(connection, callback);

			connection.setAlreadyConnected(phoneBookEntry);

			dnsLeakFix.BindCallbacks(connection);
			BindServiceCallbacks(connection, dns);
			killSwitch.BindCallbacks(connection);

			// Recorded as current so that a later Suspend disconnects this connection and Resume
			// brings it back.
			currentConnectionName = connectionName;
			return true;
		}

		/// <summary>
		/// Reads the duration from the OS's active RAS connection, not from the service's
		/// dictionary. Returns TimeSpan.Zero when no active entry has this name.
		/// </summary>
		public TimeSpan GetConnectionDuration(string connectionName)
		{
			var connection = RasVPNConnection.GetActiveRasConnections()
				.FirstOrDefault(c => String.Equals(c.EntryName, connectionName));

			if (connection == null)
			{
				Logger.Warn(
					"Could not get connection duration - since active RAS connection named was not found" + connectionName);

				return TimeSpan.Zero;
			}

			return connection.GetConnectionDuration();
		}

		public List<string> GetPhonebookEntries()
		{
			List<string> entries = null;
			// entries is assigned inside the callback, so the method returns whatever that
			// callback last stored.
			RasVPNConnection.UsingPhonebook(pbk =>
				entries = pbk.Entries.Select(entry => entry.Name).ToList());

			return entries;
		}

		public void RemovePhonebookEntries(List<string> entriesToRemove)
		{
			RasVPNConnection.UsingPhonebook(pbk =>
			{
				// Each removal has its own try block, so one failing entry doesn't stop the rest.
				// Both a false result and an exception are only traced.
				foreach (string entryToRemove in entriesToRemove)
				{
					try
					{
						var removed = pbk.Entries.Remove(entryToRemove);
						if (removed)
						{
							Logger.Trace(
								"Successfully removed unused RAS entry {0} from the phonebook (and hence from windows networks list)",
								entryToRemove);
						}
						else
						{
							Logger.Trace(
								"Could not remove RAS entry {0} from the phonebook (and hence from windows networks list)",
								entryToRemove);
						}
					}
					catch (Exception ex)
					{
						Logger.Trace(ex, "Could not remove RAS entry {0} from the phonebook (and hence from windows networks list)",
							entryToRemove);
					}
				}
			});
		}

		/// <summary>
		/// Resumes through BeginReconnects, not Connect. Suspend disconnected with callbacks left
		/// bound, so the existing bindings stay in effect.
		/// </summary>
		protected override void ResumeConnection(RasVPNConnection connToResume)
		{
			connToResume.BeginReconnects();
		}
	}
}
