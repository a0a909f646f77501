/*
 * Provides the generic base for a VPN service, holding connections by name in a dictionary that is
 * locked for every access. Connect and Disonnect look up the name, clear every connection's
 * delegates under the lock, call the subclass hook to rebind, then act on the connection outside
 * the lock. A service handler records the current connection when it becomes Connected. Suspend
 * remembers that name and disconnects everything without disposing or unbinding, and Resume passes
 * the remembered connection to ResumeConnection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using NLog;
using DorlaTor.Core;
using DorlaTor.Core.InterProcCommunication;
using DorlaTor.Core.Vpn;
using DorlaTor.Service.Vpn;

namespace DorlaTor.Service.WcfServices
{
	public abstract class VpnConnectionSvc<TConnection> : IVpnConnectionSvc
		where TConnection : Connection
	{
		private static Logger Logger = LogManager.GetCurrentClassLogger();

		/// <summary>
		/// Keys ignore case, so "VPN1" and "vpn1" are the same entry.
		/// </summary>
		protected readonly Dictionary<string, TConnection> connections = new Dictionary<string, TConnection>(StringComparer.OrdinalIgnoreCase);

		private string connectionToResume;

		protected string currentConnectionName;

		protected VpnConnectionSvc() { }

		public abstract VPNConnectionState GetConnectionState(string connectionName);

		protected abstract void ResumeConnection(TConnection conn);

		public void BindClientCallbacks(Connection conn, IVpnConnectionCallback callback)
		{
			// A resolver is installed only if the client says it can resolve. Otherwise
			// GetHostAddresses is left as it was, and BindServiceCallbacks can fill it with DNS.
			if (Wcf.InvokeWcf(callback, c => c.CanResolveHostAddresses()))
			{
				conn.GetHostAddresses = (hostname) =>
				{
					// A null result is treated as an empty list. An empty list throws, so a failed
					// resolution reaches the connection as an exception, not as an empty array.
					var resolvedAddresses = Wcf.InvokeWcf(callback, c => c.ResolveHostAddresses(hostname)) ?? new List<byte[]>();
					if (resolvedAddresses.Count == 0)
					{
						throw new ApplicationException("Failed to resolve ip addresses for: " + hostname);
					}

					return resolvedAddresses.Select(ipBytes => new IPAddress(ipBytes)).ToArray();
				};
			}

			// These are plain assignments, so they replace any handlers that were already bound.
			conn.VpnServerAddressResolving = () => Wcf.InvokeWcf(callback, c => c.OnVpnServerAddressResolving());
			conn.VpnServerAddressResolved =
				args => Wcf.InvokeWcf(callback, c => c.OnVpnServerAddressResolved(args.IpAddress.GetAddressBytes()));

			conn.ConnectionError = args => Wcf.InvokeWcf(callback, c => c.OnConnectionError(args.ErrorType));

			conn.StateChanged = args => Wcf.InvokeWcf(callback, c =>
			{
				Logger.Info("OnConnectionStateChanged: {0} {1}", conn.Name, args.NewState);

				c.OnConnectionStateChanged(args.NewState);
			});
		}

		public void BindServiceCallbacks(Connection conn, Dns dns)
		{
			if (conn.GetHostAddresses == null)
			{
				conn.GetHostAddresses = dns.GetIpsByDnsName;
			}

			// track which VPN connection is currently established
			conn.StateChanged += (args) =>
			{
				Logger.Trace(conn.Name + " state changed: " + args.NewState.ToString());

				if (args.NewState == VPNConnectionState.Connected)
				{
					currentConnectionName = conn.Name;
					IPConfigUtils.FlushDnsCache();
				}
			};
		}

		/// <summary>
		/// Assigning null removes every handler, the service's as well as the client's, so callers
		/// must rebind both afterwards.
		/// </summary>
		public void UnbindCallbacks(Connection conn)
		{
			conn.GetHostAddresses = null;
			conn.VpnServerAddressResolving = null;
			conn.VpnServerAddressResolved = null;
			conn.ConnectionError = null;
			conn.StateChanged = null;
		}

		public bool Exists(string connectionName)
		{
			lock (connections)
			{
				return connections.ContainsKey(connectionName);
			}
		}

		public bool Connect(string connectionName)
		{
			Logger.Trace("Connecting to : " + connectionName);

			TConnection conn;
			lock (connections)
			{
				if (!connections.TryGetValue(connectionName, out conn))
				{
					Logger.Error("Can't connect - connection with name {0} not found", connectionName);
					return false;
				}

				// After this, only the connection that the hook rebinds sends callbacks.
				foreach (TConnection c in connections.Values)
				{
					UnbindCallbacks(c);
				}
			}

			OnConnecting(conn);

			// Runs outside the lock, so other calls on the dictionary aren't held up while
			// connecting.
			conn.Connect();

			return true;
		}

		public void Disonnect(string connectionName)
		{
			Logger.Trace("Disconnecting from: " + connectionName);

			TConnection conn;
			lock (connections)
			{
				if (!connections.TryGetValue(connectionName, out conn))
				{
					Logger.Error("Can't disconnect connection - connection with name {0} not found", connectionName);
					return;
				}

				foreach (TConnection c in connections.Values)
				{
					UnbindCallbacks(c);
				}
			}

			OnDisconnecting(conn);

			conn.Disconnect();

			currentConnectionName = null;
		}

		public void DisonnectAll(bool supressCallbacks = true, bool disposeConnections = true)
		{
			Logger.Trace("Disconnecting all. supressCallbacks:{0}, disposeConnections:{1}", supressCallbacks, disposeConnections);

			lock (connections)
			{
				// Iterates over a copy because Remove inside the loop would break enumeration of
				// the live Values collection.
				foreach (TConnection conn in connections.Values.ToArray())
				{
					// avoid raising network enviroment events - its pointless and confusing
					if (supressCallbacks)
					{
						UnbindCallbacks(conn);
					}

					// Only connections that are not already Stopped or Stopping are disconnected.
					// Even with disposeConnections set, stopped entries stay in the dictionary.
					if (conn.State.ConnectionState != VPNConnectionState.Stopped &&
						conn.State.ConnectionState != VPNConnectionState.Stopping)
					{
						conn.Disconnect();
						if (disposeConnections)
						{
							conn.Dispose();
							connections.Remove(conn.Name);
						}
					}
				}
			}

			currentConnectionName = null;
		}

		protected virtual void OnConnecting(TConnection conn)
		{

		}

		protected virtual void OnDisconnecting(TConnection conn)
		{

		}

		protected void AddOrReplaceConnection(TConnection conn)
		{
			lock (connections)
			{
				TConnection oldConn;
				// remove old connection to avoid connecting to same server again when bypass traffic is added again
				if (connections.TryGetValue(conn.Name, out oldConn))
				{
					Logger.Info("Replacing old connection and unbinding callbacks: " + conn.Name);
					UnbindCallbacks(oldConn);
					oldConn.Dispose();
				}
				connections[conn.Name] = conn;
			}
		}

		public void Suspend()
		{
			var currentConnName = this.currentConnectionName;
			// Does nothing if nothing is current or a suspend is already pending, so a second
			// Suspend can't overwrite the saved name.
			if (currentConnName == null || connectionToResume != null)
			{
				return;
			}

			Logger.Info("Suspending connection " + currentConnName);

			this.connectionToResume = currentConnName;

			// With false, false, callbacks stay bound and the connection objects stay in the
			// dictionary, so Resume can find and restart them.
			DisonnectAll(false, false);
		}

		public void Resume()
		{
			lock (connections)
			{
				var connToResumeName = connectionToResume;
				if (connToResumeName == null)
				{
					return;
				}

				if (!connections.TryGetValue(connToResumeName, out var connToResume))
				{
					Logger.Error("Cannot find connection to resume - " + connToResumeName);
					return;
				}

				Logger.Info("Resuming connection " + connToResumeName);

				ResumeConnection(connToResume);

				// Cleared only after a successful hand-off. If the name is missing,
				// connectionToResume stays set, and later Suspend calls return early.
				connectionToResume = null;
			}
		}
	}
}
