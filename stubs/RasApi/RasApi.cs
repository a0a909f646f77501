// Stand-in for the missing part of DorlaTor.Service.RasApi, the service's embedded wrapper of
// Windows' Remote Access Service (rasapi32; a fork of DotRas, which no registry serves either).
// Only the members the service calls. This machine has no RAS, so the work is done in memory:
// phone book entries are kept per phone book path; the dialer takes a session of an existing
// entry through the dial states to Connected (the server name is resolved, but no server is asked
// and there are no RAS devices); active sessions are listed with their status and duration until
// hung up, and the connection watchers are told of each session that connects or disconnects.
// A session's handle is the service's ConnectionHandle (src/ConnectionHandles), compared by
// reference.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Net;
using System.Threading;

namespace DorlaTor.Service.RasApi
{
	internal static class Guard
	{
		public static void ThrowArgumentNullException(string paramName) => throw new ArgumentNullException(paramName);
	}

	internal sealed class Ras
	{
		public static Ras Instance { get; } = new Ras();

		public ReadOnlyCollection<VpnDevice> GetDevices() => new ReadOnlyCollection<VpnDevice>(new List<VpnDevice>());
	}

	public class RasException : Exception
	{
		/// <summary>ERROR_CANNOT_FIND_PHONEBOOK_ENTRY</summary>
		internal const int ErrorCannotFindPhonebookEntry = 623;

		public RasException(int errorCode, string message) : base(message)
		{
			ErrorCode = errorCode;
		}

		public int ErrorCode { get; }
	}

	/// <summary>Values of the Windows RASCONNSTATE enumeration.</summary>
	public enum ConnectionState
	{
		OpenPort = 0,
		PortOpened = 1,
		ConnectDevice = 2,
		DeviceConnected = 3,
		AllDevicesConnected = 4,
		Authenticate = 5,
		AuthNotify = 6,
		AuthRetry = 7,
		AuthCallback = 8,
		AuthChangePassword = 9,
		AuthProject = 10,
		AuthLinkSpeed = 11,
		AuthAck = 12,
		ReAuthenticate = 13,
		Authenticated = 14,
		Connected = 0x2000,
		Disconnected = 0x2001
	}

	/// <summary>Values of the Windows VPNTSTRATEGY enumeration.</summary>
	public enum VpnStrategy
	{
		Default = 0,
		PptpOnly = 1,
		PptpFirst = 2,
		L2tpOnly = 3,
		L2tpFirst = 4,
		SstpOnly = 5,
		SstpFirst = 6,
		IkeV2Only = 7,
		IkeV2First = 8
	}

	public enum PhoneBookType
	{
		User,
		AllUsers
	}

	public enum PreSharedKey
	{
		Client,
		Server,
		Ddm
	}

	public class EapOpts
	{
		public EapOpts(bool nonInteractive, bool logon, bool preview)
		{
			NonInteractive = nonInteractive;
			Logon = logon;
			Preview = preview;
		}

		public bool NonInteractive { get; }

		public bool Logon { get; }

		public bool Preview { get; }
	}

	public class StateChangedEventArgs : EventArgs
	{
		public StateChangedEventArgs(ConnectionHandle handle, ConnectionState state)
		{
			Handle = handle;
			State = state;
		}

		public ConnectionHandle Handle { get; }

		public ConnectionState State { get; }
	}

	public class DialCompletedEventArgs : EventArgs
	{
		public ConnectionHandle Handle { get; set; }

		public Exception Error { get; set; }

		public bool Cancelled { get; set; }

		public bool TimedOut { get; set; }

		public bool Connected { get; set; }
	}

	public class ConnectionEventArgs : EventArgs
	{
		public ConnectionEventArgs(VpnConnection connection)
		{
			Connection = connection;
		}

		public VpnConnection Connection { get; }
	}

	public class EntryOptions
	{
		public bool ReconnectIfDropped { get; set; }
		public bool PreviewDomain { get; set; }
		public bool ShowDialingProgress { get; set; }
		public bool PromoteAlternates { get; set; }
		public bool DoNotNegotiateMultilink { get; set; }
		public bool SecureLocalFiles { get; set; }
		public bool SecureFileAndPrint { get; set; }
		public bool SecureClientForMSNet { get; set; }
		public bool Internet { get; set; }
		public bool RequireEap { get; set; }
		public bool RequireMSChap2 { get; set; }
		public bool UsePreSharedKey { get; set; }
		public bool RequirePap { get; set; }
		public bool RequireChap { get; set; }
		public bool RequireEncryptedPassword { get; set; }
		public bool UseRasCredentials { get; set; }
	}

	public class NetworkProtocols
	{
		public bool IPv4 { get; set; } = true;

		public bool IPv6 { get; set; } = true;
	}

	/// <summary>A phone book entry; IPAddress holds the server's name or address.</summary>
	public class Entry
	{
		private readonly Dictionary<PreSharedKey, string> preSharedKeys = new Dictionary<PreSharedKey, string>();

		public Entry(string name)
		{
			Name = name;
		}

		public string Name { get; }

		public string IPAddress { get; set; }

		public VpnStrategy VpnStrategy { get; set; }

		public VpnDevice Device { get; set; }

		public EntryOptions Opts { get; } = new EntryOptions();

		public NetworkProtocols NetworkProtocols { get; } = new NetworkProtocols();

		public int RedialPause { get; set; }

		public int RedialCount { get; set; }

		public int NetworkOutageTime { get; set; }

		internal PhoneBook Owner { get; set; }

		public static Entry CreateVpnEntry(string name, string serverAddress, VpnStrategy strategy, VpnDevice device, bool useRasCredentials = true)
		{
			if (name == null) Guard.ThrowArgumentNullException(nameof(name));
			if (serverAddress == null) Guard.ThrowArgumentNullException(nameof(serverAddress));

			var entry = new Entry(name)
			{
				IPAddress = serverAddress,
				VpnStrategy = strategy,
				Device = device
			};
			entry.Opts.UseRasCredentials = useRasCredentials;
			return entry;
		}

		/// <summary>Writes the entry to its phone book; it must belong to one.</summary>
		public bool Update()
		{
			if (Owner == null)
				throw new InvalidOperationException("The entry does not belong to a phone book.");
			return true;
		}

		public bool UpdateCredentials(PreSharedKey key, string value)
		{
			if (Owner == null)
				throw new InvalidOperationException("The entry does not belong to a phone book.");
			preSharedKeys[key] = value;
			return true;
		}
	}

	public class EntryCollection : IEnumerable<Entry>
	{
		private readonly PhoneBook owner;
		private readonly Dictionary<string, Entry> entries;

		internal EntryCollection(PhoneBook owner, Dictionary<string, Entry> entries)
		{
			this.owner = owner;
			this.entries = entries;
		}

		public Entry this[string name]
		{
			get
			{
				lock (entries)
					return entries[name];
			}
		}

		public void Add(Entry entry)
		{
			lock (entries)
			{
				if (entries.ContainsKey(entry.Name))
					throw new ArgumentException("An entry with that name already exists.", nameof(entry));
				entries.Add(entry.Name, entry);
			}
			entry.Owner = owner;
		}

		public bool Remove(string name)
		{
			lock (entries)
			{
				if (!entries.Remove(name))
					throw new RasException(RasException.ErrorCannotFindPhonebookEntry, "The phone book entry " + name + " does not exist.");
			}
			return true;
		}

		public IEnumerator<Entry> GetEnumerator()
		{
			lock (entries)
				return new List<Entry>(entries.Values).GetEnumerator();
		}

		IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
	}

	public sealed class PhoneBook : IDisposable
	{
		private static readonly Dictionary<string, Dictionary<string, Entry>> phoneBooks =
			new Dictionary<string, Dictionary<string, Entry>>(StringComparer.OrdinalIgnoreCase);

		public EntryCollection Entries { get; private set; }

		public static string GetPhoneBookPath(PhoneBookType type)
		{
			var folder = type == PhoneBookType.AllUsers
				? Environment.SpecialFolder.CommonApplicationData
				: Environment.SpecialFolder.ApplicationData;
			return Path.Combine(Environment.GetFolderPath(folder), "Microsoft", "Network", "Connections", "Pbk", "rasphone.pbk");
		}

		public void Open(string path)
		{
			lock (phoneBooks)
			{
				if (!phoneBooks.TryGetValue(path, out var entries))
					phoneBooks[path] = entries = new Dictionary<string, Entry>(StringComparer.OrdinalIgnoreCase);
				Entries = new EntryCollection(this, entries);
			}
		}

		public void Dispose()
		{
			Entries = null;
		}

		/// <summary>The entry of that name in the phone book at path, or null.</summary>
		internal static Entry FindEntry(string path, string name)
		{
			lock (phoneBooks)
			{
				if (path == null || name == null || !phoneBooks.TryGetValue(path, out var entries))
					return null;
				lock (entries)
					return entries.TryGetValue(name, out var entry) ? entry : null;
			}
		}
	}

	public class ConnectionStatus
	{
		public ConnectionState State { get; set; }

		public IPAddress RemoteIp { get; set; }
	}

	public class ConnectionStatistics
	{
		public TimeSpan ConnectionDuration { get; set; }
	}

	/// <summary>
	/// A RAS connection: listed as active from the start of its dial until it is hung up.
	/// </summary>
	public class VpnConnection
	{
		private static readonly List<VpnConnection> active = new List<VpnConnection>();
		private readonly object syncRoot = new object();
		private ConnectionState state;
		private IPAddress remoteIp;
		private DateTime connectedAt;

		internal VpnConnection(string entryName)
		{
			EntryName = entryName;
		}

		public ConnectionHandle Handle { get; } = new ConnectionHandle();

		public string EntryName { get; }

		public static ReadOnlyCollection<VpnConnection> GetActiveConnections()
		{
			lock (active)
				return new ReadOnlyCollection<VpnConnection>(new List<VpnConnection>(active));
		}

		public ConnectionStatus GetConnectionStatus()
		{
			lock (syncRoot)
			{
				if (!IsActive)
					throw NotActive();
				return new ConnectionStatus { State = state, RemoteIp = remoteIp };
			}
		}

		public ConnectionStatistics GetConnectionStatistics()
		{
			lock (syncRoot)
			{
				if (!IsActive)
					throw NotActive();
				var duration = state == ConnectionState.Connected ? DateTime.UtcNow - connectedAt : TimeSpan.Zero;
				return new ConnectionStatistics { ConnectionDuration = duration };
			}
		}

		public void HangUp() => HangUp(true);

		/// <summary>
		/// Ends the session; the watchers report a session that was connected as disconnected.
		/// Hanging up a session that is no longer active does nothing.
		/// </summary>
		public void HangUp(bool pollForDisconnect)
		{
			bool wasConnected;
			lock (syncRoot)
			{
				lock (active)
				{
					if (!active.Remove(this))
						return;
				}
				wasConnected = state == ConnectionState.Connected;
				state = ConnectionState.Disconnected;
			}
			if (wasConnected)
				ConnectionWatcher.Report(this, false);
		}

		private bool IsActive
		{
			get
			{
				lock (active)
					return active.Contains(this);
			}
		}

		internal void Open()
		{
			lock (active)
				active.Add(this);
		}

		/// <summary>Moves the session to a dial state; false once it has been hung up.</summary>
		internal bool MoveTo(ConnectionState newState, IPAddress serverIp)
		{
			lock (syncRoot)
			{
				if (!IsActive)
					return false;
				state = newState;
				remoteIp = serverIp;
				if (newState == ConnectionState.Connected)
					connectedAt = DateTime.UtcNow;
				return true;
			}
		}

		/// <summary>ERROR_INVALID_HANDLE: the session is not (or no longer) active.</summary>
		private static RasException NotActive() => new RasException(6, "The connection is not active.");
	}

	/// <summary>Reports, while EnableEvents is set, each session that connects or disconnects.</summary>
	public class ConnectionWatcher : IDisposable
	{
		private static readonly List<ConnectionWatcher> watching = new List<ConnectionWatcher>();

		public bool EnableEvents
		{
			get
			{
				lock (watching)
					return watching.Contains(this);
			}
			set
			{
				lock (watching)
				{
					watching.Remove(this);
					if (value)
						watching.Add(this);
				}
			}
		}

		public event EventHandler<ConnectionEventArgs> Connected;

		public event EventHandler<ConnectionEventArgs> Disconnected;

		/// <summary>Raises the events on a thread of their own, as RAS signals its watchers.</summary>
		internal static void Report(VpnConnection connection, bool connected)
		{
			List<ConnectionWatcher> watchers;
			lock (watching)
				watchers = new List<ConnectionWatcher>(watching);
			new Thread(() =>
			{
				foreach (var watcher in watchers)
					(connected ? watcher.Connected : watcher.Disconnected)?.Invoke(watcher, new ConnectionEventArgs(connection));
			}) { IsBackground = true }.Start();
		}

		public void Dispose()
		{
			EnableEvents = false;
		}
	}

	/// <summary>
	/// Dials a phone book entry on a thread of its own: the session goes through the dial states
	/// (each raised as StateChanged) to Connected, then DialCompleted is raised.
	/// </summary>
	public class Dialer : IDisposable
	{
		/// <summary>ERROR_USER_DISCONNECTION: the session was hung up while it was dialed.</summary>
		private const int ErrorUserDisconnection = 631;
		/// <summary>The name of the remote access server did not resolve.</summary>
		private const int ErrorServerNameNotResolved = 868;

		private static readonly ConnectionState[] DialStates =
		{
			ConnectionState.OpenPort, ConnectionState.PortOpened, ConnectionState.ConnectDevice,
			ConnectionState.DeviceConnected, ConnectionState.AllDevicesConnected, ConnectionState.Authenticate,
			ConnectionState.AuthNotify, ConnectionState.AuthAck, ConnectionState.Authenticated
		};

		private readonly object syncRoot = new object();
		private bool cancelled;

		public EapOpts EapOpts { get; set; }

		public int HangUpPollingInterval { get; set; }

		public string EntryName { get; set; }

		public string PhoneBookPath { get; set; }

		public bool AllowUseStoredCredentials { get; set; }

		public CredentialsUpdateStrategy AutoUpdateCredentials { get; set; }

		public NetworkCredential Credentials { get; set; }

		public bool IsBusy { get; private set; }

		public event EventHandler<DialCompletedEventArgs> DialCompleted;

		public event EventHandler<StateChangedEventArgs> StateChanged;

		/// <summary>
		/// Starts dialing the entry and returns the new session's handle; throws RasException when
		/// the phone book has no such entry.
		/// </summary>
		public ConnectionHandle DialAsync()
		{
			Entry entry = PhoneBook.FindEntry(PhoneBookPath, EntryName);
			if (entry == null)
				throw new RasException(RasException.ErrorCannotFindPhonebookEntry, "The phone book entry " + EntryName + " does not exist.");

			var connection = new VpnConnection(entry.Name);
			lock (syncRoot)
			{
				if (IsBusy)
					throw new InvalidOperationException("The dialer is already dialing.");
				IsBusy = true;
				cancelled = false;
			}
			connection.Open();
			new Thread(() => Dial(connection, entry.IPAddress)) { IsBackground = true }.Start();
			return connection.Handle;
		}

		/// <summary>Stops a dial in progress, which then completes as cancelled.</summary>
		public void DialAsyncCancel()
		{
			lock (syncRoot)
			{
				if (IsBusy)
					cancelled = true;
			}
		}

		private void Dial(VpnConnection connection, string serverAddress)
		{
			Exception error = null;
			IPAddress serverIp = null;
			try
			{
				foreach (var state in DialStates)
				{
					if (state == ConnectionState.ConnectDevice)
						serverIp = ResolveServer(serverAddress);
					if (IsCancelled || !connection.MoveTo(state, serverIp))
						break;
					StateChanged?.Invoke(this, new StateChangedEventArgs(connection.Handle, state));
				}
			}
			catch (Exception ex)
			{
				error = ex;
			}

			bool connected, wasCancelled;
			lock (syncRoot)
			{
				wasCancelled = cancelled;
				connected = error == null && !cancelled && connection.MoveTo(ConnectionState.Connected, serverIp);
				IsBusy = false;
			}
			var completed = new DialCompletedEventArgs { Handle = connection.Handle, Connected = connected };
			if (connected)
			{
				StateChanged?.Invoke(this, new StateChangedEventArgs(connection.Handle, ConnectionState.Connected));
				ConnectionWatcher.Report(connection, true);
			}
			else
			{
				connection.HangUp();
				completed.Cancelled = error == null && wasCancelled;
				if (!completed.Cancelled)
					completed.Error = error ?? new RasException(ErrorUserDisconnection, "The connection was hung up while it was dialed.");
			}
			DialCompleted?.Invoke(this, completed);
		}

		private bool IsCancelled
		{
			get
			{
				lock (syncRoot)
					return cancelled;
			}
		}

		private static IPAddress ResolveServer(string serverAddress)
		{
			if (IPAddress.TryParse(serverAddress, out var ip))
				return ip;
			try
			{
				return System.Net.Dns.GetHostAddresses(serverAddress)[0];
			}
			catch (Exception ex)
			{
				throw new RasException(ErrorServerNameNotResolved, "The name of the remote access server " + serverAddress + " did not resolve: " + ex.Message);
			}
		}

		public void Dispose()
		{
			DialAsyncCancel();
		}
	}
}
