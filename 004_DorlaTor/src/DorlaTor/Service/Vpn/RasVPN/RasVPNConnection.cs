/*
 * Drives a Windows RAS VPN connection from start to stop and through automatic reconnects. Connect
 * makes a Dialer, makes sure the subclass's CreateEntry has built a phonebook entry, and dials
 * asynchronously; Dialer_DialCompleted turns the outcome into state changes. A ConnectionWatcher
 * reports sessions going up and down. Each new session's handle hash goes into
 * latestActiveSessionHandle, and a drop starts a thread-pool loop that rebuilds the entry and
 * redials until it connects, ShouldReconnect is cleared, or a newer session appears. Threads share
 * ShouldReconnect and the handle hash through Interlocked, and UsingPhonebook serializes every
 * phonebook access.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Management.Automation;
using System.Net;
using System.Net.NetworkInformation;
using NLog;
using DorlaTor.Core.Vpn;
using DorlaTor.Core.WebApiInterface;
using DorlaTor.Service.RasApi;
using DorlaTor.Pilevpn;
using System.Threading;
using System.Collections.ObjectModel;
using System.Runtime.Remoting.Messaging;

namespace DorlaTor.Service.Vpn.RasVPN
{
	public abstract class RasVPNConnection : Connection
	{
		private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
		protected static readonly Version Win7 = new Version(6, 1);
		/// <summary>
		/// Static, so every connection instance serializes its phonebook opens on the same monitor
		/// in UsingPhonebook.
		/// </summary>
		private static readonly object phonebookLock = new object();

		/// <summary>
		/// Set by the constructor and cleared to null by Dispose; subclasses read the address and
		/// credentials from it.
		/// </summary>
		protected RasVPNConfig config;
		/// <summary>
		/// Replaced on every Connect. The completion handler compares against this field, and the
		/// reconnect thread copies it, so a dialer replaced by a later Connect is ignored.
		/// </summary>
		private Dialer dialer;
		private readonly ConnectionWatcher connWatcher;
		/// <summary>
		/// Sentinel for latestActiveSessionHandle meaning no session hash has been recorded yet.
		/// </summary>
		private const int NO_HANDLE = -1;
		/// <summary>
		/// Stored as a long so that Interlocked.Read and Exchange can be used; 1 means reconnect
		/// and 0 means stop.
		/// </summary>
		private long shouldReconnect;
		private bool disposed = false;
		public TimeSpan ReconnectDelay { get; set; } = TimeSpan.FromSeconds(5);
		/// <summary>
		/// Subclasses build the protocol-specific entry. With a null phoneBook the entry is only
		/// built, not added; CreateOrUpdatePhonebookEntry relies on this to compare addresses.
		/// </summary>
		protected abstract Entry CreateEntry(RasVPNConfig cfg, PhoneBook phoneBook);

		private bool ShouldReconnect
		{
			get
			{
				return Interlocked.Read(ref shouldReconnect) == 1;
			}
			set
			{
				Interlocked.Exchange(ref shouldReconnect, value ? 1 : 0);
			}
		}
		/// <summary>
		/// Hash code of the RAS handle of the newest known session. Reconnect threads compare it
		/// with the hash they were started for, to detect that a newer session has appeared.
		/// </summary>
		private int latestActiveSessionHandle = NO_HANDLE;
		/// <summary>
		/// The state is set to Stopped before the watcher events are subscribed.
		/// </summary>
		protected RasVPNConnection(RasVPNConfig config, ConnectionWatcher connWatcher)
		{
			m_name = config.Name;

			this.config = config;
			Init();
			State.ChangeState(VPNConnectionState.Stopped);

			this.connWatcher = connWatcher;
			connWatcher.Connected += connWatcher_OnConnected;
			connWatcher.Disconnected += connWatcher_OnDisconnected;
		}


		#region Connection Overrides
		/// <summary>
		/// Clears ShouldReconnect first, so a running reconnect loop or DelayReconnect stops at its
		/// next check. If a dial is in progress, it is cancelled, and removing the entry and
		/// setting Stopped are left to Dialer_DialCompleted. Otherwise the completion handler is
		/// detached, any active session is hung up and the entry is removed, and the state stays at
		/// Stopping here.
		/// </summary>
		public override void Disconnect()
		{
			ShouldReconnect = false;
			if (State.ConnectionState == VPNConnectionState.Stopped)
			{
				return;
			}

			State.ChangeState(VPNConnectionState.Stopping);

			Dialer d = dialer;
			if (d != null)
			{
				if (d.IsBusy)
				{
					d.DialAsyncCancel();
					// the rest of the operation will be carried out in the Dialer_DialCompleted handler (bool cancelled == true)
					return;
				}
				else
				{
					d.DialCompleted -= Dialer_DialCompleted;
				}
			}

			VpnConnection rc = GetRasConnectionIfActive();
			if (rc != null)
			{
				rc.HangUp();
			}

			RemoveConnection();
		}
		/// <summary>
		/// Matches an adapter that is up, whose description begins with the entry name, and that
		/// has at least one gateway address; the first match wins.
		/// </summary>
		public override NetworkInterface GetNetworkInterface()
		{
			return NetworkInterface.GetAllNetworkInterfaces()
				.FirstOrDefault(ni => ni.OperationalStatus == OperationalStatus.Up &&
					ni.Description != null &&
					ni.Description.StartsWith(Name, StringComparison.OrdinalIgnoreCase) &&
					ni.GetIPProperties().GatewayAddresses.Count > 0);
		}
		/// <summary>
		/// Adopts a RAS session that is already up. A fresh dialer is made for later reconnects.
		/// The session hash is stored only if none is recorded yet, via CompareExchange against
		/// NO_HANDLE. The state then goes from Initializing to Connected.
		/// </summary>
		public void setAlreadyConnected(VpnConnection connectedConnection)
		{
			var ephemeralId = connectedConnection.Handle.GetHashCode();
			Logger.Info($"Setting as already connected connection with RasHandle hash code {ephemeralId}");
			dialer = CreateDialer();
			Interlocked.CompareExchange(ref latestActiveSessionHandle, connectedConnection.Handle.GetHashCode(), NO_HANDLE);
			ShouldReconnect = true;
			State.ChangeState(VPNConnectionState.Initializing);
			notifyConnected();
		}

		internal override void error(ConnectionErrorType errorType)
		{
			m_state.ConnectionState = VPNConnectionState.Error;// next State.ChangeState() in base.error() won't work without this statement
			m_state.ChangeState(VPNConnectionState.Error);
			base.error(errorType);
		}
		#endregion

		/// <summary>
		/// Finds the RAS device whose name equals the given one, ignoring case, through
		/// Retries.InvokeWithRetries. It yields null when no device matches.
		/// </summary>
		protected RasApi.VpnDevice GetRasVpnDevice(string name)
		{
			VpnDevice device = null;
			Retries.InvokeWithRetries(() =>
			{
				device = VpnDevice.GetDevices()
				.FirstOrDefault(d => string.Compare(d.Name, name, StringComparison.CurrentCultureIgnoreCase) == 0);
			}, 2, TimeSpan.FromSeconds(1));
			return device;
		}

		/// <summary>
		/// Uses the GetHostAddresses delegate when one is set, otherwise DNS, and takes the first
		/// address or null. It raises the resolving and resolved events around the lookup.
		/// </summary>
		protected virtual IPAddress ResolveHostIpAddress()
		{
			RaiseVpnServerAddressResolving();
			var address = (GetHostAddresses ?? Dns.GetHostAddresses)
				.Invoke(this.config.Address).FirstOrDefault();
			RaiseVpnServerAddressResolved(address);
			return address;
		}

		/// <summary>
		/// Hook that runs before the phonebook entry is prepared, both on Connect and on every
		/// reconnect attempt.
		/// </summary>
		protected virtual void OnConnecting(Dialer dialer) { }

		/// <summary>
		/// Hook that runs after the entry is created or updated, and only when dialing will go
		/// ahead.
		/// </summary>
		protected virtual void OnEntryIsReadyToDial(Entry entry) { }

		/// <summary>
		/// Dials only from the Stopped or Error state; any other state just logs. The handle is
		/// reset to NO_HANDLE so that reconnect threads from an earlier session see a change and
		/// stop. If the entry already has a live session, CreateOrUpdatePhonebookEntry marks the
		/// state Connected and returns false, so no dial starts. Any exception runs OnDialError,
		/// which ends in Stopped.
		/// </summary>
		public override void Connect()
		{
			if (disposed)
			{
				Logger.Info("Attempt to connect using disposed {0} connection", GetType().Name);
				return;
			}

			switch (State.ConnectionState)
			{
				case VPNConnectionState.Stopped:
				case VPNConnectionState.Error:
					try
					{
						Logger.Info("Trying to connect to: {0}, VPN Type: {1}, FQDN: {2}", m_name, GetType().Name, config.Address);
						State.ChangeState(VPNConnectionState.Initializing);
						dialer = CreateDialer();
						Interlocked.Exchange(ref latestActiveSessionHandle, NO_HANDLE);
						ShouldReconnect = true;
						OnConnecting(dialer);
						if (CreateOrUpdatePhonebookEntry() && dialer!=null)
						{
							dialer.DialAsync();
						}
						else
						{
							Logger.Warn("Not really connecting...");
						}
					}
					catch (Exception ex)
					{
						LogException(ex);
						OnDialError();
					}
					break;
				default:
					Logger.Info("Attempt to connect " + Name + " connection, which is already active.");
					break;
			}
		}

		/// <summary>
		/// Does its phonebook work inside the lock and returns whether a dial should follow. For an
		/// existing entry, a throwaway entry built with a null phonebook supplies the current
		/// address. If the addresses match and a session is active, the state becomes Connected and
		/// false is returned. If they differ, the stored address is replaced, any active session is
		/// hung up and the entry is saved. For a missing entry, the subclass creates and adds it,
		/// then the shared options below are applied and saved.
		/// </summary>
		private bool CreateOrUpdatePhonebookEntry()
		{
			bool entryIsOkToDial = true;
			Entry entry = null;
			UsingPhonebook(phoneBook =>
			{
				bool addEntry = false;

				entry = GetExistingEntry(phoneBook);
				if (entry != null)
				{
					Entry newEntry = CreateEntry(this.config, null);
					// if active connection over diff, edit the entry, and hang up current.
					if (newEntry.IPAddress.Equals(entry.IPAddress))
					{
						// if there is no active connection, DO need to dial, we're ok
						VpnConnection activeRasConnection = GetRasConnectionIfActive();
						if (activeRasConnection != null)
						{
							notifyConnected();
							entryIsOkToDial = false;
						}
					}
					else
					{
						entry.IPAddress = newEntry.IPAddress;

						var activeRc = GetRasConnectionIfActive();
						if (activeRc != null)
						{
							// if there was an active connection, hang up.
							activeRc.HangUp();
						}
						entry.Update();
					}
				}
				else
				{
					addEntry = true;
				}

				if (addEntry)
				{
					entry = CreateEntry(this.config, phoneBook);

					// These shared options overwrite any of the same options the subclass set.
					entry.Opts.ReconnectIfDropped = false;
					entry.Opts.PreviewDomain = false;
					entry.Opts.ShowDialingProgress = false;
					entry.Opts.PromoteAlternates = false;
					entry.Opts.DoNotNegotiateMultilink = false;
					// RedialCount 0 turns off RAS's own redialing; StartReconnectThread handles
					// reconnection instead.
					entry.RedialPause = 30;
					entry.RedialCount = 0;
					entry.Opts.SecureLocalFiles = true;
					entry.Opts.SecureFileAndPrint = true;
					entry.Opts.SecureClientForMSNet = true;
					entry.Opts.Internet = true;
					if (Environment.OSVersion.Version >= Win7)
					{
						// disables IPv6. workaround for crash in Win7
						entry.NetworkProtocols.IPv6 = false;
					}

					entry.Update();
				}
			});

			// Called outside the phonebook lock, and skipped when an active session made dialing
			// unnecessary.
			if (entryIsOkToDial)
			{
				OnEntryIsReadyToDial(entry);
			}

			return entryIsOkToDial;
		}

		/// <summary>
		/// Each dialer targets the entry by name in the all-users phonebook, using the configured
		/// username and password. Dialer_DialCompleted is attached here and detaches itself, so it
		/// fires at most once per dialer. The StateChanged lambda only traces each state along with
		/// the handle hash.
		/// </summary>
		private Dialer CreateDialer()
		{
			Dialer d = new Dialer
			{
				EapOpts = new EapOpts(true, false, false),
				HangUpPollingInterval = 0,
				EntryName = m_name,
				PhoneBookPath = PhoneBook.GetPhoneBookPath(PhoneBookType.AllUsers),
				AllowUseStoredCredentials = true,
				AutoUpdateCredentials = CredentialsUpdateStrategy.User,
				Credentials = new NetworkCredential(this.config.VpnUsername, this.config.Password)
			};
			d.DialCompleted += Dialer_DialCompleted;
			d.StateChanged += (object s, RasApi.StateChangedEventArgs args) =>
				Logger.Trace(args.Handle.GetHashCode().ToString() + " " + args.State.ToString());
			return d;
		}

		/// <summary>
		/// Detaches first, then ignores any dialer that is no longer the current one. Cases are
		/// checked in order. Cancelled removes the entry and sets Stopped, which finishes a
		/// Disconnect made during dialing. Timeout or error runs OnDialError. Success stores the
		/// session hash and sets Connected.
		/// </summary>
		private void Dialer_DialCompleted(object sender, DialCompletedEventArgs e)
		{
			Dialer d = (Dialer)sender;
			d.DialCompleted -= Dialer_DialCompleted;
			if (d != dialer)
			{
				return;
			}

			if (e.Cancelled)
			{
				Logger.Info("The connection was canceled by the user");
				RemoveConnection();
				State.ChangeState(VPNConnectionState.Stopped);
			}
			else if (e.TimedOut)
			{
				Logger.Info("Connection Timeout: The connection timedout, please check you internet connectivity and try again");
				OnDialError();
			}
			else if (e.Error != null)
			{
				LogException(e.Error, NLog.LogLevel.Warn);
				OnDialError();
			}
			else if (e.Connected)
			{
				int sessionHandleHash = e.Handle.GetHashCode();
				Logger.Info(string.Format("Connected successfully to {0} VPN type: {1} RasHandle hash code: {2}", m_name, GetType().Name, sessionHandleHash));
				Interlocked.Exchange(ref latestActiveSessionHandle, sessionHandleHash);
				notifyConnected();
			}
		}

		/// <summary>
		/// Only events whose entry name matches this one, ignoring case, are used. Storing the new
		/// session hash makes reconnect threads for older sessions stop.
		/// </summary>
		private void connWatcher_OnConnected(object sender, ConnectionEventArgs e)
		{
			if (!m_name.Equals(e.Connection.EntryName, StringComparison.CurrentCultureIgnoreCase) || disposed)
			{
				return;
			}

			int sessionHandleHash = e.Connection.Handle.GetHashCode();
			Logger.Info($"{m_name} watcher received connect event. RasHandle hash code: {sessionHandleHash}");
			Interlocked.Exchange(ref latestActiveSessionHandle, sessionHandleHash);
		}

		/// <summary>
		/// Hangs up the dropped session, logging any failure without rethrowing it. It then starts
		/// a reconnect thread keyed to that session's hash.
		/// </summary>
		private void connWatcher_OnDisconnected(object sender, ConnectionEventArgs e)
		{
			if (!m_name.Equals(e.Connection.EntryName, StringComparison.CurrentCultureIgnoreCase) || disposed)
			{
				return;
			}

			int sessionHandleHash = e.Connection.Handle.GetHashCode();
			Logger.Info($"{m_name} watcher received disconnect event. RasHandle hash code: {sessionHandleHash}");
			try
			{
				e.Connection.HangUp(true);
			}
			catch (Exception ex)
			{
				Logger.Error(ex, "Ex while hanging up");
			}
			StartReconnectThread(sessionHandleHash);
		}

		/// <summary>
		/// Waits a fixed 5 seconds, not ReconnectDelay. It reconnects only if a dialer exists, the
		/// dialer is idle, and the stored handle still equals sessionHandleHash. For example, if
		/// session A drops but the watcher reports session B during the wait, the hashes differ and
		/// the thread exits; it sets Stopped only when the stored handle is NO_HANDLE.
		/// </summary>
		private void StartReconnectThread(int sessionHandleHash)
		{
			Logger.Info($"Preparing reconnection thread for RasHandle hash code {sessionHandleHash}");
			ThreadPool.QueueUserWorkItem(st =>
			{
				try
				{
					if (disposed)
					{
						return;
					}

					Thread.Sleep((int)TimeSpan.FromSeconds(5).TotalMilliseconds);
					Dialer d = dialer;
					if (d == null)
					{
						Logger.Warn($"No reconnects possible for RasHandle hash code {sessionHandleHash} - dialer is null ");
						return;
					}

					var activeSessionHandle = latestActiveSessionHandle;
					if (d.IsBusy || activeSessionHandle != sessionHandleHash)
					{
						string active = d.IsBusy ? " dialer is busy" : $" active session changed to {activeSessionHandle}";
						Logger.Info($"No reconnects required for RasHandle hash code {sessionHandleHash} - {active}");
						if (activeSessionHandle == NO_HANDLE)
						{
							State.ChangeState(VPNConnectionState.Stopped);
						}
						return;
					}
					
					// Loops until a dial succeeds, ShouldReconnect is cleared, or a newer session
					// hash is stored; the last two cases end in Stopped.
					if (ShouldReconnect)
					{
						var reconnectAttempts = 0;

						Logger.Info($"{m_name} starting reconnection attempts");

						while (ShouldReconnect && latestActiveSessionHandle == sessionHandleHash)
						{
							reconnectAttempts++;
							try
							{
								State.ChangeState(VPNConnectionState.Reconnecting);

								// Removing the entry first makes CreateOrUpdatePhonebookEntry take
								// its add path, so the entry is rebuilt with a freshly resolved
								// address.
								RemoveConnection();

								OnConnecting(dialer);
								CreateOrUpdatePhonebookEntry();

								DelayReconnect();
								if (!ShouldReconnect)
								{
									break;
								}
								var connected = false;
								// Polls for up to 20000 ms for an active connection that has the
								// handle just dialed and is in the Connected state. Status errors
								// during polling count as not connected.
								ConnectionHandle rh = d.DialAsync();
								SpinWait.SpinUntil(() =>
								{
									VpnConnection rc = GetRasConnectionIfActive();
									try 
									{
										connected = rc != null && rc.Handle == rh && rc.GetConnectionStatus().State == ConnectionState.Connected;
									}
									catch
									{}
									return connected;
								}, 20000);
								// A dial that did not connect in time is cancelled, and the loop
								// tries again.
								if (!connected)
								{
									d.DialAsyncCancel();
									continue;
								}
								if (Environment.OSVersion.Version >= Win7)
								{
									VpnConnection rc = GetRasConnectionIfActive();
									if (rc != null)
									{
										RaiseVpnServerAddressResolved(rc.GetConnectionStatus().RemoteIp);
									} 
								}

								State.ChangeState(VPNConnectionState.Connected);

								Logger.Info("{0} reconnection attempts finished successfully. Number of attempts: {1}", m_name, reconnectAttempts);
								return;//success
							}
							catch (Exception ex)
							{
								Logger.Trace(ex, $"Reconnection attempt {reconnectAttempts} failed.");
								// A failed attempt is traced and retried after 5 seconds, still
								// subject to the loop condition.
								Thread.Sleep(5000);
							}
						}
						Logger.Info("{0} reconnection attempts {1}. Number of attempts: {2}", m_name, ShouldReconnect ? "finished unsuccessfully" : "have been canceled", reconnectAttempts);
						State.ChangeState(VPNConnectionState.Stopped);
					}
					else
					{
						Logger.Info($"No reconnects required for RasHandle hash code {sessionHandleHash}");
						State.ChangeState(VPNConnectionState.Stopped);
					}
				}
				catch (Exception ex)
				{
					Logger.Error(ex, "Unexpected exception in connWatcher_Disconnected");
				}
			});
		}

		/// <summary>
		/// Passing the currently stored handle makes the thread's session check pass, unless a
		/// different session is recorded during its 5-second wait.
		/// </summary>
		public void BeginReconnects()
		{
			ShouldReconnect = true;
			StartReconnectThread(latestActiveSessionHandle);
		}

		public void notifyConnected()
		{
			State.ChangeState(VPNConnectionState.Connected);
		}

		/// <summary>
		/// Removes the entry first, then reports Error before Stopped so that listeners see both
		/// transitions.
		/// </summary>
		private void OnDialError()
		{
			RemoveConnection();
			RaiseConnectionError(ConnectionErrorType.Unknown);
			State.ChangeState(VPNConnectionState.Error);
			State.ChangeState(VPNConnectionState.Stopped);
		}

		/// <summary>
		/// Never throws: failures other than error 623 are logged and reported as false.
		/// </summary>
		public bool RemoveConnection()
		{
			try
			{
				UsingPhonebook(pbk =>
					pbk.Entries.Remove(m_name));
			}
			catch (Exception ex)
			{
				RasException rasException = ex as RasException;
				if (rasException != null && rasException.ErrorCode == 623)
				{
					// it's ok if there was no such connection
					return true;
				}
				Logger.WarnException("Failed to remove RAS connection from the collection on error", ex);
				return false;
			}
			return true;
		}

		#region cleanup
		/// <summary>
		/// The finalizer path passes false, so managed cleanup is skipped.
		/// </summary>
		~RasVPNConnection()
		{
			// Do not re-create Dispose clean-up code here.
			// Calling Dispose(false) is optimal in terms of
			// readability and maintainability.
			Dispose(false);
		}
		/// <summary>
		/// Returns at once if already disposed. Setting disposed makes Connect, the watcher
		/// handlers and queued reconnect threads return early. Nulling dialer makes a waiting
		/// reconnect thread stop at its null check.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			if (disposed)
			{
				return;
			}
			if (disposing)
			{
				// free managed resources
				if (connWatcher != null)
				{
					connWatcher.Connected -= connWatcher_OnConnected;
					connWatcher.Disconnected -= connWatcher_OnDisconnected;
				}

				if (dialer != null)
				{
					dialer.Dispose();
				}
			}
			// free native resources if there are any.
			disposed = true;
			config = null;
			dialer = null;
			base.Dispose(disposing);
		}
		#endregion


		/// <summary>
		/// Any failure is logged, RAS errors as warnings with their code, and an empty collection
		/// is returned, so callers see no active connection.
		/// </summary>
		public static ReadOnlyCollection<VpnConnection> GetActiveRasConnections()
		{
			try
			{
				return VpnConnection.GetActiveConnections();
			}
			catch (Exception ex)
			{
				RasException rasException = ex as RasException; 
				if (rasException != null)
				{
					Logger.WarnException($"Failed to get active Ras connections. ErrorCode: {rasException.ErrorCode}", ex);
				}
				else
				{
					Logger.ErrorException("Failed to get active Ras connections.", ex);
				}
				return new ReadOnlyCollection<VpnConnection>(new List<VpnConnection>());
			}
		}

		/// <summary>
		/// The entry name must equal Name exactly, case included, unlike the watcher handlers,
		/// which ignore case.
		/// </summary>
		protected VpnConnection GetRasConnectionIfActive()
		{
			return GetActiveRasConnections()
				.FirstOrDefault(c => c.EntryName == Name);
		}

		/// <summary>
		/// Returns null when the phonebook has no entry of this name.
		/// </summary>
		private Entry GetExistingEntry(PhoneBook phoneBook)
		{
			Entry entry = null;
			try
			{
				entry = phoneBook.Entries[m_name];
			}
			catch (KeyNotFoundException)
			{
			}

			return entry;
		}

		/// <summary>
		/// Opens a new phonebook on the all-users path for each call and disposes it after the
		/// action, all while holding the static lock.
		/// </summary>
		public static void UsingPhonebook(Action<PhoneBook> actOnPhonebook)
		{
			// phonebook access for all users should be serialized
			// platform does not allow concurrent access to phonebook
			PhoneBook pbk;
			string pbPath = PhoneBook.GetPhoneBookPath(PhoneBookType.AllUsers);
			lock (phonebookLock)
			{
				using (pbk = new PhoneBook())
				{
					pbk.Open(pbPath);
					actOnPhonebook(pbk);
				}
			}
		}

		/// <summary>
		/// Logs at Error level unless a level is given, and adds the RAS error code when the
		/// exception is a RasException.
		/// </summary>
		private void LogException(Exception ex, NLog.LogLevel lvl = null)
		{
			lvl = lvl ?? LogLevel.Error;

			RasException rasException = ex as RasException;
			if (rasException != null)
			{
				Logger.LogException(lvl,
					"RAS - related connection failure. RAS error code: " + rasException.ErrorCode, ex);
			}
			else
			{
				Logger.LogException(lvl, "Connection failed.", ex);
			}
		}

		/// <summary>
		/// Returns the RAS error code as an invariant-culture string, or null for any other
		/// exception.
		/// </summary>
		private string GetErrorCode(Exception ex)
		{
			RasException rasException = ex as RasException;
			if (rasException == null)
			{
				return null;
			}

			return rasException.ErrorCode.ToString(System.Globalization.CultureInfo.InvariantCulture);
		}

		/// <summary>
		/// Waits up to ReconnectDelay. At 1 second or less it sleeps once. Above that it sleeps in
		/// 1-second steps while ShouldReconnect holds, so the default 5 seconds runs about five
		/// sleeps and a Disconnect ends the wait within about a second.
		/// </summary>
		private void DelayReconnect()
		{
			TimeSpan minDelay = TimeSpan.FromSeconds(1);
			if (minDelay >= ReconnectDelay)
			{
				Thread.Sleep(ReconnectDelay);
			}
			else
			{
				var timeStart = DateTime.Now;
				while (ShouldReconnect && ((DateTime.Now - timeStart) < ReconnectDelay))
				{
					Thread.Sleep(minDelay);
				}
			}
		}
	}

}
