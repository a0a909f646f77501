/*
 * Drives one OpenVPN client connection. The constructor picks a free loopback port for the
 * management interface and builds the process wrapper. Connect starts the process, then attaches
 * the management interface on a thread-pool delegate, and the completion callback arms a 40-second
 * timer that is stopped once the state reaches Connected. Disconnect, the timeout callback, the
 * process-closed handler and error move the shared state object through Stopping, Stopped and
 * Error. They coordinate with a connect attempt still in flight through lockvar, an abort flag and
 * the management stage. Each Connect call allows at most one timeout-driven reconnect.
 */
using NLog;
using DorlaTor.Core.Vpn;
using DorlaTor.Core.WebApiInterface;
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading;

namespace DorlaTor.Service.Vpn.OpenVPN
{
    /// <summary>
    /// This class represents a connection to an OpenVPN server.
    /// <para>It will create console process to start and configure the OpenVPN client.
    /// The OpenVPN client will connect to the OpenVPN server we selected.</para>
    /// </summary>
 public class OpenVPNConnection : Connection
    {
        /// <summary>
        /// A long rather than a bool so Interlocked can swap it. 1 means the next timeout may
        /// reconnect. Connect sets it back to 1, and the first reconnecting timeout sets it to 0.
        /// </summary>
        private long _reconnectOnTimeout = 1L;

        /// <summary>
        /// Number of management-interface connection attempts before ConnectMgmtToOpenVpnProcess
        /// gives up.
        /// </summary>
        private const int MAX_CONN_ATTEMPTS = 5;

        /// <summary>
        /// Idle timeout for connecting (reconnect if timed out)
        /// </summary>
        private const int _connectionTimeoutMs = 40000;
        /// <summary>
        /// One-shot timer. It is armed only after the management interface connects and is stopped
        /// by the StateChanged handler when the state becomes Connected.
        /// </summary>
        private readonly Timer _connectionTimeoutTimer;

        /// <summary>
        /// The OpenVPN config representation (server, port, etc...)
        /// </summary>
        private OpenVPNConfig _openVpnConfig;

        /// <summary>
        /// Encapsulates the OpenVPN management interface. Gives the possibility to
        /// control the OpenVPN process programmaticaly.
        /// </summary>
        private OpenVPNManagment _managmentInterface;

        /// <summary>
        /// Encapsulates the OpenVPN process. Used to start/stop the
        /// OpenVPN client.
        /// </summary>
        private OpenVPN _openVpnProcess;

        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Incremented per instance so each new connection starts its port search one higher than
        /// the previous one.
        /// </summary>
        private static int obj_count = 0;
        private bool _deleteLogFile;

        /// <summary>
        /// How far a connect attempt got. OnConnectMgmtToOpenVpnProcess reads it to decide how to
        /// undo an aborted attempt, and Disconnect reads it to decide whether a graceful quit is
        /// possible.
        /// </summary>
        private enum MgmtState
        {
            Initial = 1,
            ProcessStarted,
            MgmtConnected
        }

        private MgmtState _managementInterfaceConnectionState;

        /// <summary>
        /// Set by Disconnect when it cannot stop the connection directly. The management-connect
        /// callback then finishes the teardown.
        /// </summary>
        private bool _abortConnection;

        /// <summary>
        /// Defines the reconnect function delegate that returns if we can reconnect to the service or not.
        /// </summary>
        public Func<bool> CanReconnect { get; set; }

        public string Host { get; private set; }
        public int Port { get; private set; }

        /// <summary>
        /// Defaults to a no-op so callers can invoke it without a null check.
        /// </summary>
        public Action<IPAddress> IpAssigned { get; set; } = ip => { };

        public override GetHostAddressesDelegate GetHostAddresses
        {
            // Returns null after disposal because Dispose clears the process wrapper.
            get { return disposed ? null : _openVpnProcess.GetHostAddresses; }
            set
            {
                if (!disposed)
                {
                    _openVpnProcess.GetHostAddresses = value;
                }
            }
        }

        /// <summary>
        /// Initializes a new instance of the OpenVPNConnection class.
        /// </summary>
        public OpenVPNConnection(OpenVPNConfig config, string configFileTemplate) : base()
        {
            // Argument check; the exception message names the config as not valid or not selected.
            if (config == null)
            {
                throw new ArgumentNullException("config", "Config file is not valid/selected");
            }
            m_name = config.Name;

            if (!File.Exists(config.OpenVpnExePath))
            {
                throw new FileNotFoundException("OpenVPN binaries are not found", config.OpenVpnExePath);
            }

            string logPath = Path.Combine(config.OpenVpnLogPath, m_name + "_ovpn.log");
            _logFilePath = logPath;
            _deleteLogFile = false;

            _openVpnConfig = config;
            Host = IPAddress.Loopback.ToString();
            // E.g. the first instance searches from 22122 and the second from 22123, skipping
            // ports that already have a TCP listener.
            Port = GetFreePort(22122 + obj_count++);

            Init();

            // Once Connected is reached, the connect timeout is no longer needed, so the timer is
            // disabled.
            m_state.StateChanged += (sender, args) =>
            {
                if (args.NewState != VPNConnectionState.Connected)
                    return;
                _connectionTimeoutTimer.Change(Timeout.Infinite, Timeout.Infinite);
            };

            _managmentInterface = new OpenVPNManagment(this, Host, Port, true);
            // The Stopped change happens before the timer is created; the StateChanged handler
            // ignores it because it only reacts to Connected.
            m_state.ChangeState(VPNConnectionState.Stopped);

            _openVpnProcess = new OpenVPN(_openVpnConfig, configFileTemplate, Host, Port, logPath);
            _openVpnProcess.processClosed += m_ovpnProcess_closed;
            _openVpnProcess.VpnServerAddressResolving += (sender, args) => RaiseVpnServerAddressResolving();
            _openVpnProcess.VpnServerAddressResolved += (sender, args) => RaiseVpnServerAddressResolved(args.IpAddress);

            _connectionTimeoutTimer = new Timer(ReconnectOnTimeout, null, Timeout.Infinite, Timeout.Infinite);
        }

        /// <summary>
        /// Timer callback fired when a connect attempt has not reached Connected within 40 seconds.
        /// It does nothing if the connection already settled or is being stopped.
        /// </summary>
        private void ReconnectOnTimeout(object state)
        {
            var curState = State.ConnectionState;
            if (curState == VPNConnectionState.Connected || curState == VPNConnectionState.Stopping || curState == VPNConnectionState.Stopped || curState == VPNConnectionState.Error)
            {
                return;
            }

            // CanReconnect is evaluated first, so a false answer does not consume the one-shot
            // reconnect flag.
            bool reconnect = CanReconnect != null && CanReconnect() && Interlocked.Exchange(ref _reconnectOnTimeout, 0L) == 1L;

            Logger.Warn("OpenVPN connection timeout. " + (reconnect ? "Reconnecting" : "Disconnecting."));
            if (reconnect)//reconnect=>disconnect then connect
            {
                // Subscribed before the quit is sent, so the Stopped transition caused by shutting
                // down the process triggers the new attempt.
                State.StateChanged+=ReconnectOnStopped;
            }

            if (_managmentInterface != null)
            {
                _managmentInterface.sendQuit();
                _managmentInterface.disconnect();
            }

            // On the reconnect path Disconnect is not called here. Shutdown then proceeds from the
            // quit and disconnect sent above.
            if (!reconnect)
            {
                Disconnect();
            }
        }

        /// <summary>
        /// Unsubscribes itself before reconnecting so it fires once. It calls ConnectImpl rather
        /// than Connect, so the reconnect flag stays at 0 and a second timeout disconnects instead.
        /// </summary>
        private void ReconnectOnStopped(object sender,StateChangedEventArgs args)
        {
            if (args.NewState == VPNConnectionState.Stopped)
            { 
            State.StateChanged-=ReconnectOnStopped;
                ConnectImpl();
            }
        }

        /// <summary>
        /// Gets a free port to be used in OpenVPN.
        /// </summary>
        /// <param name="StartingPort">The port to start checking.</param>
        private static int GetFreePort(int StartingPort)
        {
            // Upper bound of the search; if every port from StartingPort to 44043 is listening,
            // StartingPort is returned unchanged.
            int maxPort = 44044;
            var ipGlobalProperties = IPGlobalProperties.GetIPGlobalProperties();
            var tcpConnInfoArray = ipGlobalProperties.GetActiveTcpListeners();

            // Only TCP listeners are checked, matching the TCP management port.
            var usedPorts = tcpConnInfoArray.Select(conn => conn.Port).ToList();

            int port = StartingPort;
            for (int i = StartingPort; i < maxPort; i++)
            {
                if (!usedPorts.Contains(i))
                {
                    port = i;
                    break;
                }
            }

            return port;
        }

        /// <summary>
        /// If the OpenVPN process is closed we should close the
        /// Management interface too as it won't be useful anymore.
        /// </summary>
        void m_ovpnProcess_closed(object sender, EventArgs e)
        {
            // Marks the management interface disconnected first so that waiting loops such as
            // KillVpnExe stop waiting on it.
            try
            {
                _managmentInterface?.setDisconnected();
                // An unexpected exit outside a requested stop is reported as Error after the
                // normal teardown reaches Stopped. The wait is bounded at 30 seconds, and Error is
                // set even if Stopped never arrives.
                if (State.ConnectionState != VPNConnectionState.Stopping && State.ConnectionState != VPNConnectionState.Stopped)
                {
                    Disconnect();
                    // Error follows Stopped, which KillVpnExe or the management callback sets.
                    SpinWait.SpinUntil(() => State.ConnectionState == VPNConnectionState.Stopped, TimeSpan.FromSeconds(30));
                    State.ChangeState(VPNConnectionState.Error);
                }
            }
            catch (InvalidOperationException)
            { }
        }

        /// <summary>
        /// Gets the username and passwords for the OpenVPN service.
        /// </summary>
        /// <param name="pwType">The password type. OpenVPN can generate different output here
        /// and depending on that we send either username or password to the service.</param>
        /// <returns>The username and the password</returns>
        internal string[] getLoginPass(string pwType, bool afterFailedAuthenticate)
        {
            // Both parameters are ignored; the same username and password pair from the config is
            // returned on every call.
            return new string[]
            {
                _openVpnConfig.VpnUsername,
                _openVpnConfig.Password
            };
        }

        /// <summary>
        /// This is just a wrapper function which will disconnect the OpenVPN
        /// service.
        /// </summary>
        protected void DisconnectLogic()
        {
            // Quit is sent only to a live process, but the management socket is always
            // disconnected.
            if (_openVpnProcess.isRunning)
            {
                _managmentInterface.sendQuit();
            }
            _managmentInterface.disconnect();
        }

        internal override void error(ConnectionErrorType errorType)
        {
            // Assigns ConnectionState directly before and after the teardown, then finishes with
            // ChangeState so Error follows Stopped.
            m_state.ConnectionState = VPNConnectionState.Error;
            DisconnectLogic();
            m_state.ConnectionState = VPNConnectionState.Stopped;
            m_state.ChangeState(VPNConnectionState.Error);
            base.error(errorType);
        }

        public override void Connect()
        {
            Logger.Info("Trying to connect to: {0}, VPN Type: OpenVPN", m_name);

            // Re-arms the single timeout-driven reconnect for this user-initiated connect.
            Interlocked.Exchange(ref _reconnectOnTimeout, 1L);

            ConnectImpl();
        }

        private void ConnectImpl()
        {
            // Resets the attempt-local flags before starting the process, because a reconnect
            // reuses the same instance.
            m_state.ChangeState(VPNConnectionState.Initializing);

            _managementInterfaceConnectionState = MgmtState.Initial;
            _abortConnection = false;
            _openVpnProcess.Start();

            if (!_openVpnProcess.isRunning)
            {
                // Nothing was started, so the connection is stopped already; Error follows Stopped.
                m_state.ConnectionState = VPNConnectionState.Stopped;
                m_state.ChangeState(VPNConnectionState.Error);
                return;
            }

            RaiseOvpnProcessStarting(new OpenVpnProcessInfo
            {
                ProcessId = _openVpnProcess.ProcessId
            });

            // Advanced only after the process is running; a concurrent Disconnect uses this stage
            // to decide how to clean up.
            _managementInterfaceConnectionState = MgmtState.ProcessStarted;

            Func<bool> connectMgmt = ConnectMgmtToOpenVpnProcess;
            // The delegate is passed as AsyncState so the callback can call EndInvoke on it. The
            // callback runs on a thread-pool thread once the attempts finish.
            connectMgmt.BeginInvoke(OnConnectMgmtToOpenVpnProcess, connectMgmt);
        }

        private void OnConnectMgmtToOpenVpnProcess(IAsyncResult result)
        {
            // Read before taking the lock. The abort branch below acts only if the connection was
            // already Stopping when this callback began.
            VPNConnectionState curState = State.ConnectionState;
            bool abortConnection;
            MgmtState mgmtState;
            try
            {
                Monitor.Enter(lockvar);
                var connectMgmt = (Func<bool>) result.AsyncState;
                abortConnection = _abortConnection;
                // Snapshot taken before the update below, so after a successful attach it still
                // reads ProcessStarted, and the abort branch kills the process.
                mgmtState = _managementInterfaceConnectionState;

                if (connectMgmt.EndInvoke(result))
                {
                    _managementInterfaceConnectionState = MgmtState.MgmtConnected;
                    _connectionTimeoutTimer.Change(_connectionTimeoutMs, Timeout.Infinite);
                }
                else
                {
                    // On failure the process is killed and Stopped is set inside the lock; the
                    // finally block still releases it on return.
                    _openVpnProcess.kill();
                    RaiseConnectionError(ConnectionErrorType.Unknown);
                    m_state.ChangeState(VPNConnectionState.Stopped);
                    return;
                }
            }
            finally
            {
                Monitor.Exit(lockvar);
            }

            // Completes a Disconnect that arrived while the management interface was not yet
            // attached. The teardown step depends on the stage the attempt had reached.
            if (abortConnection && curState == VPNConnectionState.Stopping)
            {
                _abortConnection = false;
                switch (mgmtState)
                {
                    case MgmtState.Initial:
                        Logger.Info("Connection is marked as aborted: No action required");
                        break;
                    case MgmtState.ProcessStarted:
                        Logger.Info("Connection is marked as aborted: Killing serivce");
                        _openVpnProcess.kill();
                        break;
                    case MgmtState.MgmtConnected:
                        Logger.Info("Connection is marked as aborted: Calling disconnect");
                        Disconnect();
                        break;
                    default:
                        Logger.Info("{0} Connection state is invalid ({1}). Ignoring disconnect event.", "Connection is marked as aborted: ", mgmtState);
                        break;
                }
                // Every aborted attempt ends in Stopped, whichever branch ran.
                m_state.ChangeState(VPNConnectionState.Stopped);
            }
        }

        public override void Disconnect()
        {
            try
            {
                // Holding lockvar serializes this against OnConnectMgmtToOpenVpnProcess, so the
                // abort flag and management stage are read consistently.
                Monitor.Enter(lockvar);
                VPNConnectionState prevState;
                VPNConnectionState curState = State.ConnectionState;

                // Repeated calls are no-ops while a stop is in progress or done; Error is
                // converted to Stopped without any teardown.
                if (curState == VPNConnectionState.Stopped || curState == VPNConnectionState.Stopping)
                {
                    return;
                }
                else if (curState == VPNConnectionState.Error)
                {
                    State.ChangeState(VPNConnectionState.Stopped);
                    return;
                }

                prevState = State.ChangeState(VPNConnectionState.Stopping);

                _abortConnection = true;

                // A graceful quit is only possible once the management socket is attached. In
                // every other case the abort flag is left set for the connect callback to handle.
                if (prevState == VPNConnectionState.Connected || ((prevState == VPNConnectionState.Initializing || prevState == VPNConnectionState.Reconnecting) && _managementInterfaceConnectionState == MgmtState.MgmtConnected))
                {
                    if (_openVpnProcess.isRunning)
                    {
                        _managmentInterface.sendQuit();
                    }
                    // The wait for process exit runs on the thread pool so Disconnect returns
                    // without blocking while holding the lock.
                    ThreadPool.QueueUserWorkItem(KillVpnExe);
                    _abortConnection = false;
                }
            }
            finally
            {
                Monitor.Exit(lockvar);
            }
        }

        /// <summary>
        /// This function will just return the TAP interface which we have been create with the
        /// TAP-Driver installer.
        /// </summary>
        public override NetworkInterface GetNetworkInterface()
        {
            // Returns null when no adapter whose description starts with that prefix is currently
            // up.
            return NetworkInterface.GetAllNetworkInterfaces().FirstOrDefault(
                ni =>
                    ni.OperationalStatus == OperationalStatus.Up
                    && ni.Description != null
                    && ni.Description.StartsWith("TAP-Windows Adapter", StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// We should be able to connect to the OpenVPN process
        /// via the management interface
        /// </summary>
        protected bool ConnectMgmtToOpenVpnProcess()
        {
            // The process can not always accept connections on the management interface
            // right after we started it, because it needs some time to set up the interface.
            // Because of this, we sleep between every attempt. 
            // I think it's perfectly acceptable to sleep, because we won't be able to do
            // any work until we can connect to the management interface.

            // Wait first if the process is already running to set up the management interface
            Thread.Sleep(500);

            // Clears state left from a previous connection before new attempts.
            _managmentInterface?.reset();

            int i;
            // Each failed attempt waits about 1 second, so five failures take roughly 5.5 seconds
            // including the first wait.
            for (i = 0; i < MAX_CONN_ATTEMPTS; i++)
            {
                try
                {
                    Thread.Sleep(500);

                    if (_managmentInterface == null)
                    {
                        return false;
                    }
                    // If a stop is already underway the connect is skipped, yet true is still
                    // returned, so the callback treats the attempt as attached and the abort path
                    // tears it down.
                    if (m_state.ConnectionState != VPNConnectionState.Stopping)
                    {
                        _managmentInterface.connect();
                    }

                    return true;
                }
                catch (SocketException se)
                {
                    var warn = String.Format("Could not establish connection to management interface. Attempt {0}. SocketErrorCode: {1}", i, se.ErrorCode);

                    if (i < MAX_CONN_ATTEMPTS)
                    {
                        Logger.Warn(warn);
                    }
                    else
                    {
                        Logger.ErrorException(warn, se);
                    }

                    // Stops retrying as soon as the connection leaves a connecting state, e.g.
                    // after Disconnect set Stopping.
                    if (m_state.ConnectionState != VPNConnectionState.Initializing && m_state.ConnectionState != VPNConnectionState.Reconnecting)
                    {
                        return false;
                    }
                    if (i != MAX_CONN_ATTEMPTS)
                    {
                        Logger.Info("Try to reconnect again in a second");
                        Thread.Sleep(500);
                    }
                }
                catch (Exception ex)
                {
                    Logger.ErrorException("Could not establish connection to management interface.", ex);
                    return false;
                }
            }

            if (m_state.ConnectionState != VPNConnectionState.Initializing && m_state.ConnectionState != VPNConnectionState.Reconnecting)
            {
                return false;
            }

            Logger.Info("Could not establish connection, aborting");
            // Forcing Connected makes Disconnect take its graceful path and queue KillVpnExe,
            // which later sets Stopped so the loop below ends.
            m_state.ConnectionState = VPNConnectionState.Connected;
            Disconnect();
            while (m_state.ConnectionState != VPNConnectionState.Stopped)
            {
                Thread.Sleep(200);
            }
            // Error follows Stopped. False then makes the callback kill the process and raise an
            // Unknown connection error.
            m_state.ChangeState(VPNConnectionState.Error);
            return false;
        }

        private void KillVpnExe(object state)
        {
            try
            {
                // After Disconnect sent quit, this waits for the management connection to drop
                // before continuing; disposal ends the wait early.
                while (!disposed && _managmentInterface.isConnected())
                {
                    Thread.Sleep(100);
                }

                if (disposed)
                {
                    return;
                }

                DisconnectLogic();

                // Gives the process up to 15 seconds (30 polls of 500 ms) to exit before it is
                // killed.
                for (int i = 0; i < 30; i++)
                {
                    if (_openVpnProcess != null && !_openVpnProcess.isRunning)
                    {
                        break;
                    }
                    Thread.Sleep(500);
                }

                if (_openVpnProcess != null && _openVpnProcess.isRunning)
                {
                    _openVpnProcess.kill();
                }
                // Stopped is reached here for graceful disconnects; m_ovpnProcess_closed waits on
                // this transition before setting Error.
                m_state.ChangeState(VPNConnectionState.Stopped);
            }
            catch (Exception e)
            {
                // Exceptions are logged and swallowed, so the state may stay Stopping if the
                // teardown fails partway.
                Logger.Error(e, "Unexpected exception while killing openvpn.exe");
            }
        }
#region IDisposable impl
        ~OpenVPNConnection()
        {
            // Finalizer path: only the log file is handled; the managed wrappers are left to their
            // own finalization.
            Dispose(false);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposed)
                return;

            // The log file is removed only when _deleteLogFile is set, on both the dispose and
            // finalizer paths.
            if (_deleteLogFile)
            {
                File.Delete(_logFilePath);
            }

            if (disposing)
            {
                _managmentInterface?.Dispose();
                _openVpnProcess?.Dispose();
            }

            // Set before the base call so the GetHostAddresses accessors and KillVpnExe see the
            // instance as disposed.
            disposed = true;
            _openVpnProcess = null;
            _managmentInterface = null;

            base.Dispose(disposing);
        }

        /// <summary>
        /// Invoked with the process id right after the OpenVPN process starts.
        /// </summary>
        public Action<OpenVpnProcessInfo> OvpnProcessStarting;

        private bool disposed;
     
        private void RaiseOvpnProcessStarting(OpenVpnProcessInfo args)
        {
            // Copied to a local so a concurrent unsubscribe cannot null it between the check and
            // the call.
            var handler = OvpnProcessStarting;
            if (handler == null)
            {
                return;
            }
            try
            {
                handler(args);
            }
            catch (Exception e)
            {
                // A throwing subscriber is logged and does not stop ConnectImpl from attaching the
                // management interface.
                Logger.Error(e, "Unhandled exception in the OvpnProcessStarting callback.");
            }
        }
#endregion
    }


}
