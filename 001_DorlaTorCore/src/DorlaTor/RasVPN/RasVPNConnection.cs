/*
 * Manages one Windows RAS VPN connection through DotRas. It writes a phonebook entry under the
 * configured name, dials it asynchronously, moves the connection through its states and redials
 * when the watched connection drops. Connect builds a dialer and, inside the shared phonebook
 * lock, reuses, replaces or creates the entry before calling DialAsync; Dialer_DialCompleted then
 * turns the dial outcome into states and errors. A RasConnectionWatcher reports disconnections,
 * and connWatcher_Disconnected keeps redialing synchronously while ShouldReconnect stays set;
 * Disconnect and a suspend event clear that flag. Subclasses supply how an entry is created and
 * whether an existing one can be reused.
 */
namespace DorlaTor.RasVPN
{
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Globalization;
    using System.Linq;
    using System.Reflection;
    using System.Threading;
    using DotRas;
    using Microsoft.Win32;
    using NLog;

    public abstract class RasVPNConnection : Connection
    {
        protected RasVPNConfig config;

        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Windows version 6.1 is Windows 7. Connect uses it to decide whether to set
        /// NetworkOutageTime and IPv6 through reflection.
        /// </summary>
        private static readonly Version Win7 = new Version(6, 1);

        /// <summary>
        /// Created with the instance but only armed by Connect or setAlreadyConnected. It reports
        /// every RAS disconnect, so the handler filters events by entry name.
        /// </summary>
        RasConnectionWatcher connWatcher = new RasConnectionWatcher();

        /// <summary>
        /// Replaced on each Connect. Completions from an earlier dialer are dropped by the identity
        /// check in Dialer_DialCompleted.
        /// </summary>
        private RasDialer dialer;

        /// <summary>
        /// Static, so every instance serializes its access to the user phonebook through the same
        /// lock.
        /// </summary>
        private static readonly object phonebookLock = new object();

        /// <summary>
        /// Builds the phonebook entry dialed under m_name. Connect then overrides several of its
        /// options before saving it.
        /// </summary>
        protected abstract RasEntry CreateEntry(RasVPNConfig cfg, RasPhoneBook phoneBook);

        /// <summary>
        /// Decides whether an entry already stored under this name can be reused. If it returns
        /// false, Connect hangs up any live connection on that entry and replaces it.
        /// </summary>
        protected abstract bool IsValidEntry(RasEntry entry);

        /// <summary>
        /// Stored as a long so Interlocked can read and write it atomically from the Connect,
        /// Disconnect, power-event and watcher paths. The value 1 means true.
        /// </summary>
        private long shouldReconnect;
        private bool ShouldReconnect
        {
            get { return Interlocked.Read(ref shouldReconnect) == 1; }
            set { Interlocked.Exchange(ref shouldReconnect, value ? 1 : 0); }
        }

        /// <summary>
        /// True while the redial loop in connWatcher_Disconnected runs. Setting it to false ends
        /// the loop after the current attempt.
        /// </summary>
        public bool IsReconnecting { get; set; }

        private bool disposed;

        protected RasVPNConnection(RasVPNConfig config)
        {
            m_name = config.Name;
            this.config = config;
            Init();
            State.ChangeState(DorlaTor.States.VPNConnectionState.Stopped);
            connWatcher.Disconnected += connWatcher_Disconnected;
            // PowerModeChanged is a static event, so it keeps this instance referenced until
            // Dispose unsubscribes.
            SystemEvents.PowerModeChanged += OnPowerModeChanged;
        }

        private void OnPowerModeChanged(object sender, PowerModeChangedEventArgs e)
        {
            if (e.Mode == PowerModes.Suspend)
            {
                // Disarms redialing so the drop that a suspend causes does not start the reconnect
                // loop. Nothing here sets it again on resume; only Connect or setAlreadyConnected
                // re-arm it.
                ShouldReconnect = false;
            }
        }

        /// <summary>
        /// Gets the network interface currently used by the VPN connection.
        /// </summary>
        /// <returns></returns>
        public override System.Net.NetworkInformation.NetworkInterface GetNetworkInterface()
        {
            // Picks the first interface that is up, whose description starts with the connection
            // name (ignoring case) and that has at least one gateway. A name of "Office" would
            // match a description of "Office VPN". Returns null when no interface qualifies.
            return System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces()
                    .FirstOrDefault(ni => ni.OperationalStatus == System.Net.NetworkInformation.OperationalStatus.Up
                            && ni.Description != null
                            && ni.Description.StartsWith(Name, StringComparison.OrdinalIgnoreCase)
                            && ni.GetIPProperties().GatewayAddresses.Count > 0            // a "virtual miniport" network interface typical for various VPN/dial-up connections
                    );
        }

        public override void Disconnect()
        {
            // Cleared first so the Disconnected event raised by the hang-up does not start a
            // redial.
            ShouldReconnect = false;
            if (State.ConnectionState == DorlaTor.States.VPNConnectionState.Stopped)
                return;
            if (State.ConnectionState == DorlaTor.States.VPNConnectionState.Error)
            {
                State.ChangeState(DorlaTor.States.VPNConnectionState.Error);
                return;
            }
            State.ChangeState(DorlaTor.States.VPNConnectionState.Stopping);

            // If a dial is still in progress, it is only cancelled here. The state stays at
            // Stopping until Dialer_DialCompleted sees the cancellation, removes the entry and
            // sets Stopped.
            if (dialer != null && dialer.IsBusy)
            {
                dialer.DialAsyncCancel();
            }
            else
            {
                if (dialer != null)
                {
                    // Detached so a late completion from this dialer is not handled after the
                    // manual teardown below.
                    dialer.DialCompleted -= Dialer_DialCompleted;
                }

                var rasConnection = GetRasConnectionIfActive();
                if (rasConnection != null)
                {
                    rasConnection.HangUp();
                }

                // Deletes the phonebook entry, so the next Connect creates it again.
                RemoveConnection();

                State.ChangeState(DorlaTor.States.VPNConnectionState.Stopped);
            }
        }

        public void setAlreadyConnected(RasConnection connectedConnection)
        {
            // Adopts a connection that is already up without dialing. It gets a fresh dialer for
            // later redials and arms the reconnect flag and the watcher.
            dialer = CreateDialer();
            ShouldReconnect = true;
            connWatcher.EnableRaisingEvents = true;
            notifyConnected();
        }

        internal override void error(ConnectionErrorType errorType)
        {
            m_state.ConnectionState = DorlaTor.States.VPNConnectionState.Error;
            m_state.ChangeState(DorlaTor.States.VPNConnectionState.Error);
            base.error(errorType);
        }

        /// <summary>
        /// Retrieves a RAS VPN device by name.
        /// </summary>
        /// <param name="name">The name of the device to retrieve. </param>
        /// <returns></returns>
        protected RasDevice GetRasVpnDevice(string name)
        {
            RasDevice device = null;
            Action action = () =>
            {
                device = RasDevice.GetDeviceByName(name, RasDeviceType.Vpn);
            };

            // The device stays null unless an invocation of the lookup completes and assigns it.
            Retries.InvokeWithRetries(action, 2, TimeSpan.FromSeconds(1));

            return device;
        }

        protected virtual System.Net.IPAddress ResolveHostIpAddress()
        {
            RaiseVpnServerAddressResolving();
            // Uses the injected resolver when one is set and Dns.GetHostAddresses otherwise. Only
            // the first address is used, and the result is null when none is returned.
            var getHostAddresses = GetHostAddresses ?? System.Net.Dns.GetHostAddresses;
            var ipAddress = getHostAddresses(config.Address).FirstOrDefault();
            RaiseVpnServerAddressResolved(ipAddress);
            return ipAddress;
        }

        /// <summary>
        /// Hook called with the dialer just before every dial, both the first one and each
        /// reconnect attempt.
        /// </summary>
        protected virtual void OnConnecting(RasDialer dialer)
        {
        }

        public override void Connect()
        {
            try
            {
                Logger.Info("Trying to connect to: {0}, VPN Type: {1}", m_name, this.GetType().Name);

                CheckState(DorlaTor.States.VPNConnectionState.Initializing);
                State.ChangeState(DorlaTor.States.VPNConnectionState.Initializing);

                // A new dialer for each connect. The previous dialer's completion no longer
                // matches this field and is ignored.
                dialer = CreateDialer();
                ShouldReconnect = true;
                connWatcher.EnableRaisingEvents = true;

                OnConnecting(dialer);

                // Cleared inside the phonebook callback when an active connection is reused or
                // when removing a stale entry fails. The dial itself runs after the phonebook lock
                // is released.
                bool shouldDial = true;

                UsingPhonebook(phoneBook =>
                {
                    var createNew = false;
                    var entry = GetExistingEntry(phoneBook);
                    if (entry != null)
                    {
                        // A valid entry with no active connection falls through with createNew
                        // still false, so the stored entry is dialed unchanged.
                        if (IsValidEntry(entry))
                        {
                            var existingConnection = GetRasConnectionIfActive();
                            if (existingConnection != null)
                            {
                                notifyConnected();
                                shouldDial = false;
                                return;
                            }
                        }
                        else
                        {
                            // Hangs up before removing, because the live connection is still using
                            // the entry that is being replaced.
                            var existingRasConnection = GetRasConnectionIfActive();
                            if (existingRasConnection != null)
                            {
                                existingRasConnection.HangUp();
                            }

                            try
                            {
                                // createNew follows Remove's result, so a replacement entry is
                                // written only when the removal reports success.
                                createNew = phoneBook.Entries.Remove(m_name);
                            }
                            catch (Exception ex)
                            {
                                Logger.ErrorException("Failed to remove RAS connection from the collection", ex);
                                RaiseConnectionError(ConnectionErrorType.Unknown);
                                State.ChangeState(DorlaTor.States.VPNConnectionState.Stopped);
                                DorlaTor.Core.Analytics.AnEvents.SubmitVpnError(ex.ToString(), GetErrorCode(ex));
                                shouldDial = false;
                                return;
                            }
                        }
                    }
                    else
                    {
                        createNew = true;
                    }

                    if (createNew)
                    {
                        entry = CreateEntry(config, phoneBook);
                        // RAS's own redial is turned off because this class redials itself in
                        // connWatcher_Disconnected.
                        entry.Options.ReconnectIfDropped = false;
                        entry.RedialPause = 30;
                        // NetworkOutageTime has different type under .NET 4.0 and .NET 4.5 and .NET doesn't have Int16 implicit conversion unlike C++
                        // So have to avoid compile-time type check
                        if (Environment.OSVersion.Version >= Win7)
                        {
                            // The property is looked up at runtime. If the loaded DotRas build
                            // does not have it, this step is skipped.
                            var networkOutageTimeProperty = typeof(RasEntry).GetProperty("NetworkOutageTime");
                            if (networkOutageTimeProperty != null)
                            {
                                networkOutageTimeProperty.SetValue(entry, 1, null);
                            }
                        }
                        entry.Options.SecureLocalFiles = true;
                        entry.Options.SecureFileAndPrint = true;
                        entry.Options.SecureClientForMSNet = true;
                        entry.Options.Internet = true;
                        if (Environment.OSVersion.Version >= Win7)
                        {
                            // IPv6 is switched off on the entry's protocols in the same reflective
                            // way, and only when the property exists.
                            var ipv6ProperyInfo = typeof(RasNetworkProtocols).GetProperty("IPv6");
                            if (ipv6ProperyInfo != null)
                            {
                                ipv6ProperyInfo.SetValue(entry.NetworkProtocols, false, null);
                            }
                        }
                        // Writes the entry to the phonebook that is open, which is why this runs
                        // inside the UsingPhonebook callback.
                        entry.Update();
                    }
                });

                if (shouldDial)
                {
                    // Returns at once; the outcome arrives later in Dialer_DialCompleted.
                    dialer.DialAsync();
                }
            }
            catch (Exception ex)
            {
                // Any failure during setup or DialAsync ends the same way as a failed dial: the
                // entry is removed, an error is raised and the state moves to Stopped.
                LogException(ex);
                OnDialError();
                DorlaTor.Core.Analytics.AnEvents.SubmitVpnError(ex.ToString(), GetErrorCode(ex));
            }
        }

        private RasDialer CreateDialer()
        {
            RasDialer dialer = new RasDialer();
            dialer.EapOptions = new RasEapOptions(false, false, false); //must
            dialer.HangUpPollingInterval = 0;
            dialer.Options = new RasDialOptions(false, false, false, false, false, false, false, false, false, false); //must
            dialer.EntryName = m_name;
            // Must be the same user phonebook path that UsingPhonebook opens, so the entry written
            // in Connect is the one this dialer finds.
            dialer.PhoneBookPath = RasPhoneBook.GetPhoneBookPath(RasPhoneBookType.User); //must
            dialer.AllowUseStoredCredentials = true;
            dialer.AutoUpdateCredentials = RasUpdateCredential.User;
            dialer.Credentials = new System.Net.NetworkCredential(config.Username, config.Password);
            // The handler detaches itself on the first completion, so each dialer's result is
            // handled at most once.
            dialer.DialCompleted += Dialer_DialCompleted;
            return dialer;
        }

        private void Dialer_DialCompleted(object sender, DialCompletedEventArgs e)
        {
            var dialer = (RasDialer)sender;
            dialer.DialCompleted -= Dialer_DialCompleted;

            // Ignores completions from a dialer that a later Connect has replaced.
            if (dialer != this.dialer)
            {
                return;
            }

            // The checks run in order (cancelled, timed out, error, connected), and only the first
            // match is acted on.
            if (e.Cancelled)
            {
                Logger.Info("The connection was canceled by the user");
                RemoveConnection();
                State.ChangeState(DorlaTor.States.VPNConnectionState.Stopped);
            }
            else if (e.TimedOut)
            {
                Logger.Info("Connection Timeout: The connection timedout, please check you internet connectivity and try again");
                OnDialError();
                DorlaTor.Core.Analytics.AnEvents.SubmitVpnError(this.GetType().Name + " timeout");
            }
            else if (e.Error != null)
            {
                LogException(e.Error, LogLevel.Warn);
                OnDialError();
                DorlaTor.Core.Analytics.AnEvents.SubmitVpnError(e.ToString(), GetErrorCode(e.Error));
            }
            else if (e.Connected)
            {
                Logger.Info("Connected successfully to " + m_name + " VPN type: " + this.GetType().Name);
                notifyConnected();
            }
        }

        private void connWatcher_Disconnected(object sender, RasConnectionEventArgs e)
        {
            // The watcher sees every RAS connection, so only drops of this entry name (ignoring
            // case) are handled.
            if (!m_name.Equals(e.Connection.EntryName, StringComparison.CurrentCultureIgnoreCase))
            {
                return;
            }

            Logger.Info(m_name + " watcher received disconnect event");

            DorlaTor.Core.Analytics.AnEvents.SubmitVpnEvent(DorlaTor.Core.Analytics.VpnEvent.Disconnected, config.LocationName);

            // Redials only when reconnecting is armed and no asynchronous dial is in progress. The
            // loop runs inside the event handler, which does not return until the loop ends.
            if (this.ShouldReconnect && this.dialer != null && !this.dialer.IsBusy)
            {
                int i = 0;
                this.IsReconnecting = true;

                Logger.Info(m_name + " starting reconnection attempts");

                while (this.IsReconnecting && this.ShouldReconnect)
                {
                    i++;
                    try
                    {
                        State.ChangeState(DorlaTor.States.VPNConnectionState.Reconnecting);

                        // The server is resolved again on every attempt. If its address changed,
                        // the stored entry is updated before dialing. A resolution failure lands
                        // in the catch below like a failed dial.
                        var ipAddress = ResolveHostIpAddress();
                        if (ipAddress != null)
                        {
                            UsingPhonebook(pbk =>
                            {
                                var entry = GetExistingEntry(pbk);
                                if (entry != null && !ipAddress.Equals(entry.IPAddress))
                                {
                                    entry.IPAddress = ipAddress;
                                    entry.Update();
                                }
                            });
                        }

                        OnConnecting(dialer);
                        // A synchronous dial; an exception means the attempt failed. For example,
                        // two failures followed by a success log three attempts, after waiting 20
                        // seconds in total.
                        this.dialer.Dial();

                        State.ChangeState(DorlaTor.States.VPNConnectionState.Connected);
                        this.IsReconnecting = false;

                        Logger.Info("{0} reconnection attempts finished successfully. Number of attempts: {1}", m_name, i);
                        return;
                    }
                    catch (Exception)
                    {
                        // The failure is discarded and the loop waits ten seconds. It stops when
                        // Disconnect or a suspend clears ShouldReconnect, or when IsReconnecting
                        // is set to false.
                        Thread.Sleep(10000);
                    }
                }
                Logger.Info("{0} reconnection attempts finished unsuccessfully. Number of attempts: {1}", m_name, i);
            }
        }

        public void notifyConnected()
        {
            State.ChangeState(DorlaTor.States.VPNConnectionState.Connected);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        private void OnDialError()
        {
            RemoveConnection();
            RaiseConnectionError(ConnectionErrorType.Unknown);
            // The state passes through Error and then settles at Stopped, so observers see both
            // transitions.
            State.ChangeState(DorlaTor.States.VPNConnectionState.Error);
            State.ChangeState(DorlaTor.States.VPNConnectionState.Stopped);
        }

        public bool RemoveConnection()
        {
            try
            {
                // The result of Remove is discarded, so this method returns true whether or not an
                // entry existed.
                UsingPhonebook(pbk => pbk.Entries.Remove(m_name));
            }
            catch (Exception ex)
            {
                var rasEx = ex as RasException;
                // A RasException with this code counts as success. Any other exception is logged
                // and makes the method return false.
                if (rasEx != null && rasEx.ErrorCode == 623)
                {
                    //ignored
                }
                else
                {
                    Logger.WarnException("Failed to remove RAS connection from the collection on error", ex);
                    return false;
                }
            }
            return true;
        }

        private void Dispose(bool disposing)
        {
            // The disposed flag makes repeated calls do nothing. Event handlers are detached
            // before the watcher is disposed so no callback reaches a half-torn-down instance.
            if (!this.disposed)
            {
                base.Dispose();

                if (disposing)
                {
                    if (connWatcher != null)
                    {
                        connWatcher.EnableRaisingEvents = false;
                        connWatcher.Disconnected -= connWatcher_Disconnected;
                        SystemEvents.PowerModeChanged -= OnPowerModeChanged;
                        connWatcher.Dispose();
                    }
                    if (dialer != null) { dialer.Dispose(); }
                }

                m_name = null;
                config = null;
                dialer = null;
                connWatcher = null;
                this.disposed = true;
            }
        }

        public static ReadOnlyCollection<RasConnection> GetActiveRasConnections()
        {
            try
            {
                return RasConnection.GetActiveConnections();
            }
            catch (Exception e)
            {
                var rasEx = e as RasException;
                // DotRAS doesn't appear to distinguish errors encountered trying to query active RAS connections
                // So we typically get ERROR_BUFFER_TOO_SMALL(603 - The buffer is too small) error.
                // Beside this it may fail with ERROR_EVENT_INVALID(613) when entry name doesn't pass the validations
                // But it's ok to ignore such exceptions because we anyway not going to have any RAS connections in such cases
                if (rasEx != null)
                {
                    Logger.WarnException("Failed to get active Ras connections. ErrorCode: " + rasEx.ErrorCode , e);
                }
                else
                {
                    Logger.ErrorException("Failed to get active Ras connections.", e);
                }

                // An empty collection is returned on failure, so callers treat an error the same
                // as having no active connections.
                return new ReadOnlyCollection<RasConnection>(new List<RasConnection>());
            }
        }

        protected RasConnection GetRasConnectionIfActive()
        {
            // Matches with ordinal, case-sensitive equality, unlike the case-insensitive name
            // check in connWatcher_Disconnected.
            return GetActiveRasConnections().FirstOrDefault(c => c.EntryName == Name);
        }

        public bool IsConnected()
        {
            return GetRasConnectionIfActive() != null;
        }

        public static void UsingPhonebook(Action<RasPhoneBook> actOnPhonebook)
        {
            // Each call opens its own phonebook handle and disposes it after the callback. The
            // static lock is held for the whole callback, so slow work inside it blocks every
            // other instance.
            string pbPath = RasPhoneBook.GetPhoneBookPath(RasPhoneBookType.User);

            lock (phonebookLock)
            {
                using (RasPhoneBook pbk = new RasPhoneBook())
                {
                    pbk.Open(pbPath); //nothing created or modified here
                    actOnPhonebook(pbk);
                }
            }
        }

        private RasEntry GetExistingEntry(RasPhoneBook phoneBook)
        {
            RasEntry entry = null;

            try
            {
                // The indexer throws KeyNotFoundException for a missing name; that case becomes a
                // null result.
                entry = phoneBook.Entries[m_name];
            }
            catch (KeyNotFoundException)
            {
                // No entry
            }

            return entry;
        }

        private void LogException(Exception ex, LogLevel lvl = null)
        {
            // The level defaults to Error when none is given; the completion handler passes Warn.
            if (lvl == null)
                lvl = LogLevel.Error;

            var rasEx = ex as RasException;
            if (rasEx != null)
            {
                Logger.LogException(lvl,
                    "RAS - related connection failure. RAS error code: " + rasEx.ErrorCode, ex);
            }
            else
            {
                Logger.LogException(lvl, "Connection failed.", ex);
            }
        }

        /// <summary>
        /// Extracts RAS error code from exception if applicable, otherwise returns null.
        /// </summary>
        private string GetErrorCode(Exception ex)
        {
            var rasEx = ex as RasException;
            // Formatted with the invariant culture, so the code string does not depend on the
            // machine's locale.
            return rasEx == null ? null : rasEx.ErrorCode.ToString(CultureInfo.InvariantCulture);
        }
    }
}
