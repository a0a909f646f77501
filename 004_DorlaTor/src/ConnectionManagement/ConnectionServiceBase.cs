using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using NLog;
using DorlaTor.Core.InterProcCommunication;
using DorlaTor.Core.Vpn;
using anMyxcsaoQGph7xoxH;
using ChTg3gi1WTccu6Iwbu;
using ConnectionStates;
using i2faaRFXQNbGbuCI6Y;
using nSJORjHioajlHxdCJL;
using RGKtdFO6CpFfejLF2u;

namespace ConnectionManagement
{
    /// <summary>
    /// Keeps named connections, runs connect, disconnect, suspend and resume on them, and forwards
    /// their events to a client callback. Every access to the dictionary takes a lock on it.
    /// </summary>
    public abstract class ConnectionServiceBase<TConnection> : IVpnConnectionSvc where TConnection : VpnConnection
    {
        protected readonly Dictionary<string, TConnection> connections;
        private string suspendedConnectionName;
        protected string activeConnectionName;

        private static Logger logger = LogManager.GetCurrentClassLogger();

        protected ConnectionServiceBase()
        {
            // Keys compare without regard to case, so "Home" and "home" name the same connection
            // in every lookup and replacement.
            connections = new Dictionary<string, TConnection>(StringComparer.OrdinalIgnoreCase);
        }

        public abstract VPNConnectionState GetConnectionState(string name);

        protected abstract void ResumeConnection(TConnection connection);

        public void BindCallbacks(VpnConnection conn, IVpnConnectionCallback callback)
        {
            // A resolver is installed only when the client says it can resolve hosts. Otherwise
            // HostResolver stays as it was, so BindConnectionStateHandler can still fill it from
            // the DNS server.
            if (Wcf.InvokeWcf<IVpnConnectionCallback, bool>(callback, c => c.CanResolveHostAddresses()))
            {
                conn.HostResolver = new DnsResolveHandler(hostname =>
                {
                    // A null reply from the client is treated as an empty list, so both cases
                    // throw below instead of returning no addresses.
                    List<byte[]> addresses = Wcf.InvokeWcf<IVpnConnectionCallback, List<byte[]>>(callback, c => c.ResolveHostAddresses(hostname)) ?? new List<byte[]>();
                    if (addresses.Count == 0)
                        throw new ApplicationException("Failed to resolve ip addresses for: " + hostname);

                    // Each entry must be 4 or 16 bytes for an IPv4 or IPv6 address.
                    return addresses.Select(ipBytes => new IPAddress(ipBytes)).ToArray();
                });
            }

            conn.OnServerResolving = () => Wcf.InvokeWcf<IVpnConnectionCallback>(callback, c => c.OnVpnServerAddressResolving());

            conn.OnServerAddressResolved = (DnsAddressEventArgs args) =>
                Wcf.InvokeWcf<IVpnConnectionCallback>(callback, c => c.OnVpnServerAddressResolved(args.Address.GetAddressBytes()));

            conn.OnConnectionError = (ConnectionErrorArgs args) =>
                Wcf.InvokeWcf<IVpnConnectionCallback>(callback, c => c.OnConnectionError(args.ErrorType));

            // This handler is assigned with "=", so it replaces any handler already attached.
            // BindConnectionStateHandler adds with "+=", so it must run after this method or its
            // handler is lost.
            conn.OnConnectionStateChanged = (ConnectionStateEventArgs args) =>
                Wcf.InvokeWcf<IVpnConnectionCallback>(callback, c =>
                {
                    logger.Info("OnConnectionStateChanged: {0} {1}", conn.Name, args.State);
                    c.OnConnectionStateChanged(args.State);
                });
        }

        /// <summary>
        /// Falls back to the local DNS server only when no client resolver is set. On reaching
        /// Connected, it records this connection as the active one.
        /// </summary>
        public void BindConnectionStateHandler(VpnConnection conn, DnsServer dnsServer)
        {
            if (conn.HostResolver == null)
                conn.HostResolver = new DnsResolveHandler(dnsServer.Resolve);

            conn.OnConnectionStateChanged += (ConnectionStateEventArgs args) =>
            {
                logger.Trace(conn.Name + " state changed: " + args.State);
                if (args.State == VPNConnectionState.Connected)
                {
                    activeConnectionName = conn.Name;
                    ConnectionTracker.NotifyConnected();
                }
            };
        }

        /// <summary>
        /// Clearing every hook stops a connection that is not in use from reporting to the client.
        /// The same hooks are cleared together here.
        /// </summary>
        public void UnbindCallbacks(VpnConnection conn)
        {
            conn.HostResolver = null;
            conn.OnServerResolving = null;
            conn.OnServerAddressResolved = null;
            conn.OnConnectionError = null;
            conn.OnConnectionStateChanged = null;
        }

        public bool Exists(string name)
        {
            lock (connections)
            {
                return connections.ContainsKey(name);
            }
        }

        public bool Connect(string name)
        {
            logger.Trace("Connecting to : " + name);
            TConnection connection;
            lock (connections)
            {
                if (!connections.TryGetValue(name, out connection))
                {
                    logger.Error("Can't connect - connection with name {0} not found", name);
                    return false;
                }

                // Callbacks are cleared on all connections, including the target. The caller or
                // OnConnecting must bind them again if the client should receive events for this
                // attempt.
                foreach (TConnection other in connections.Values)
                    UnbindCallbacks(other);
            }

            // The hook and Connect run outside the lock so a slow connect does not block other
            // dictionary users.
            OnConnecting(connection);
            connection.Connect();
            return true;
        }

        public void Disonnect(string name)
        {
            logger.Trace("Disconnecting from: " + name);
            TConnection connection;
            lock (connections)
            {
                if (!connections.TryGetValue(name, out connection))
                {
                    logger.Error("Can't disconnect connection - connection with name {0} not found", name);
                    return;
                }

                foreach (TConnection other in connections.Values)
                    UnbindCallbacks(other);
            }

            OnDisconnecting(connection);
            connection.Disconnect();
            // Cleared whichever connection was named, even if another one was active.
            activeConnectionName = null;
        }

        public void DisconnectAll(bool suppressCallbacks = true, bool disposeConnections = true)
        {
            logger.Trace("Disconnecting all. supressCallbacks:{0}, disposeConnections:{1}", suppressCallbacks, disposeConnections);
            lock (connections)
            {
                // Iterates over a copy because entries may be removed inside the loop.
                foreach (TConnection connection in connections.Values.ToArray())
                {
                    if (suppressCallbacks)
                        UnbindCallbacks(connection);

                    // Connections already Stopped or Stopping are skipped: they are neither
                    // disconnected nor disposed, and they stay in the dictionary.
                    if (connection.Status.State != VPNConnectionState.Stopped && connection.Status.State != VPNConnectionState.Stopping)
                    {
                        connection.Disconnect();
                        if (disposeConnections)
                        {
                            connection.Dispose();
                            connections.Remove(connection.Name);
                        }
                    }
                }
            }
            // Cleared after the loop; SuspendConnection depends on reading the name before this
            // point.
            activeConnectionName = null;
        }

        protected virtual void OnConnecting(TConnection connection)
        {
        }

        protected virtual void OnDisconnecting(TConnection connection)
        {
        }

        /// <summary>
        /// The earlier connection with the same name is unbound and disposed before it is
        /// overwritten, so its events stop reaching the client.
        /// </summary>
        protected void AddOrReplaceConnection(TConnection connection)
        {
            lock (connections)
            {
                TConnection existing;
                if (connections.TryGetValue(connection.Name, out existing))
                {
                    logger.Info("Replacing old connection and unbinding callbacks: " + connection.Name);
                    UnbindCallbacks(existing);
                    existing.Dispose();
                }
                connections[connection.Name] = connection;
            }
        }

        public void SuspendConnection()
        {
            // The name is read once because a state callback may change activeConnectionName at
            // the same time.
            string name = activeConnectionName;
            // Nothing happens when no connection is active or one is already suspended, so only
            // the first suspension is kept.
            if (name == null || suspendedConnectionName != null)
                return;

            logger.Info("Suspending connection " + name);
            suspendedConnectionName = name;
            // Callbacks are kept and connections are not disposed, so the suspended connection
            // stays in the dictionary for resume.
            DisconnectAll(false, false);
        }

        public void ResumeSuspendedConnection()
        {
            lock (connections)
            {
                string name = suspendedConnectionName;
                if (name == null)
                    return;

                TConnection connection;
                // If the connection was replaced or removed while suspended, the suspended name is
                // kept and the call returns.
                if (!connections.TryGetValue(name, out connection))
                {
                    logger.Error("Cannot find connection to resume - " + name);
                    return;
                }

                logger.Info("Resuming connection " + name);
                ResumeConnection(connection);
                // Cleared only after ResumeConnection returns; if it throws, a later call tries
                // again.
                suspendedConnectionName = null;
            }
        }
    }
}
