/*
 * Exposes OpenVPN connections to a client process as a single-instance WCF service that accepts
 * concurrent calls. Each time a connection starts connecting or disconnecting, it is wired to the
 * caller's callback channel, the DNS leak fixer, the DNS server's state handler and the connection
 * recorder. AddConnection builds the OpenVPN config text from ConfigTemplate or from the per-user
 * config cache and hands the connection to the base class. ResumeConnection waits for the DNS
 * server's remote address to answer pings before connecting again.
 */
using System;
using System.Collections.Concurrent;
using System.ComponentModel.Design;
using System.Linq;
using System.Net;
using DorlaTor.Core.Vpn;
using System.ServiceModel;
using NLog;
using ConnectionManagement;
using DnsLeakFix;

namespace OpenVpnService
{
	[ServiceBehavior (IncludeExceptionDetailInFaults = true, InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Multiple)]
	public class OpenVpnConnectionService : ConnectionServiceBase<OpenVpnConnection>, DorlaTor.Core.InterProcCommunication.IOpenVpnConnectionSvc, DorlaTor.Core.InterProcCommunication.IVpnConnectionSvc
	{
		private static readonly NLog.Logger log = NLog.LogManager.GetCurrentClassLogger ();

		private readonly ConnectionRecorder connectionRecorder;
		private readonly DnsServer dnsServer;
		private readonly DnsLeakFixer dnsLeakFix;
		private readonly ConfigCache configCache;

		/// <summary>
		/// Valid only while a WCF operation is running, because each access reads
		/// OperationContext.Current.
		/// </summary>
		private DorlaTor.Core.InterProcCommunication.IOpenVpnConnectionCallback callback => OperationContext.Current.GetCallbackChannel<DorlaTor.Core.InterProcCommunication.IOpenVpnConnectionCallback> ();

		public string ConfigTemplate { get; set; }

		public OpenVpnConnectionService (ConnectionRecorder connectionRecorder, DnsServer dnsServer, DnsLeakFixer dnsLeakFix, ConfigCache configCache)
		{
			this.connectionRecorder = connectionRecorder;
			this.dnsServer = dnsServer;
			this.dnsLeakFix = dnsLeakFix;
			this.configCache = configCache;
		}

		public override VPNConnectionState GetConnectionState (string connName)
		{
			// Locks the base class's connections map; an unknown name reports Stopped rather than
			// failing.
			lock (connections) {
				OpenVpnConnection conn;
				if (!connections.TryGetValue (connName, out conn))
					return DorlaTor.Core.Vpn.VPNConnectionState.Stopped;

				return conn.Adapter.State;
			}
		}

		protected override void OnConnecting (OpenVpnConnection conn)
		{
			base.OnConnecting (conn);
			OnConnectingOrDisconnecting (conn);
		}

		protected override void OnDisconnecting (OpenVpnConnection conn)
		{
			base.OnDisconnecting (conn);
			OnConnectingOrDisconnecting (conn);
		}

		private void OnConnectingOrDisconnecting (OpenVpnConnection desc)
		{
			BindCallbacks (desc);
			// The leak fixer's binding first clears any rules it had applied, so this also resets
			// its filters on each connect or disconnect.
			dnsLeakFix.BindConnectionEvents (desc);
			BindConnectionStateHandler (desc, dnsServer);
			connectionRecorder.BindConnection (desc);
		}

		public void AddConnection (DorlaTor.Core.WebApiInterface.OpenVPNConfig creds)
		{
			var configContent = GetConfigContent (creds);
			// Missing content is only logged; the connection is still added or replaced with null
			// content.
			if (configContent == null)
				log.Warn ($"Failed to add (or replace) OpenVpnConnection ${creds.Name} - no config file content");

			AddOrReplaceConnection (new OpenVpnConnection (creds, configContent));
		}

		public void BindCallbacks (OpenVpnConnection desc)
		{
			// Read once so the reconnect check and callbacks keep this caller's channel after the
			// current operation ends.
			var callbackRef = callback;
			desc.AllowReconnect (() => DorlaTor.Core.InterProcCommunication.Wcf.InvokeWcf (callbackRef, cb => cb.CanReconnect ()));
			BindCallbacks (desc, callbackRef);
		}

		protected override void ResumeConnection (OpenVpnConnection conn)
		{
			// Polls for up to two minutes; a failed try costs up to 1 s of ping timeout plus 5 s
			// of sleep, so about 20 tries, and Connect runs whether or not a ping succeeded.
			var start = DateTime.Now;
			while ((DateTime.Now - start).TotalMinutes < 2) {
				if (PingMyGW (dnsServer.RemoteAddress))
					break;
				System.Threading.Thread.Sleep (5000);
			}
			conn.Connect ();
		}

		private bool PingMyGW (IPAddress dest)
		{
			try {
				var pingResult = new System.Net.NetworkInformation.Ping ().Send (dest, 1000);
				log.Info ("Ping result {0} - status: {1}, time: {2}", dest, pingResult.Status, pingResult.RoundtripTime);
				return pingResult.Status == System.Net.NetworkInformation.IPStatus.Success;
			} catch (Exception ex) {
				// Any ping exception counts as unreachable, so the resume loop keeps waiting
				// instead of failing.
				log.TraceException ($"Unexpected exception hapened while pinging {dest}", ex);
				return false;
			}
		}

		private string GetConfigContent (DorlaTor.Core.WebApiInterface.OpenVPNConfig creds)
		{
			// A non-blank template takes precedence over the cache; every "{$DNS}" in it is
			// replaced by DomainName, so "remote {$DNS}" becomes "remote " followed by that name.
			if (!string.IsNullOrWhiteSpace (ConfigTemplate))
				return ConfigTemplate.Replace ("{$DNS}", creds.DomainName);

			// Cached configs are looked up by username, then by connection name; a missing cache
			// entry, config map or name yields null.
			var cachedConfigs = configCache.GetCachedConfigs (creds.Username);
			string configContent;
			if (cachedConfigs?.Configs == null || !cachedConfigs.Configs.TryGetValue (creds.Name, out configContent))
				return null;
			return configContent;
		}
	}
}
