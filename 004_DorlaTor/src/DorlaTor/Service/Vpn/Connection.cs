/*
 * Defines the base for a VPN connection: subclasses implement Connect, Disconnect and
 * GetNetworkInterface, while this class owns the State object and relays its changes through the
 * StateChanged delegate. Resolution progress and errors go out through public Action fields, which
 * a service layer assigns and later clears. Init must run before any state exists, because m_state
 * is created there. A connection error is reported at most once, and reporting opens again only
 * after the state reaches Stopped.
 */
using System;
using System.Net;
using System.Net.NetworkInformation;
using System.Threading;
using NLog;
using DorlaTor.Core;
using DorlaTor.Core.Vpn;

namespace DorlaTor.Service.Vpn
{
	public abstract class Connection : IDisposable
	{
		private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

		protected object lockvar = new object();

		/// <summary>
		/// Holds 0 or 1. The first RaiseConnectionError sets it to 1, and it returns to 0 when the
		/// state becomes Stopped. It is a long so Interlocked can work on it.
		/// </summary>
		long connErrorReported = 0;

		#region state variables

		private bool m_noevents;
		protected State m_state;

		protected string _logFilePath;
		protected string m_name;

		#endregion state variables

		#region events

		/// <summary>
		/// These are plain delegate fields, not events, so callers can replace every handler with =
		/// or drop them all by assigning null, as UnbindCallbacks does.
		/// </summary>
		public Action VpnServerAddressResolving;
		public Action<VpnServerAddressResolvedArgs> VpnServerAddressResolved;
		public Action<ConnectionErrorArgs> ConnectionError;

		public Action<StateChangedEventArgs> StateChanged;

		#endregion events

		public abstract void Connect();
		public abstract void Disconnect();
		public abstract NetworkInterface GetNetworkInterface();

		public IPAddress VpnServerIpAddress { get; private set; }

		public virtual GetHostAddressesDelegate GetHostAddresses { get; set; }

		/// <summary>
		/// Until this runs, m_state is null: State returns null, nothing is relayed, and Dispose
		/// has nothing to unsubscribe from.
		/// </summary>
		protected void Init()
		{
			m_state = new State(this);
			m_state.StateChanged += OnStateChanged;
		}

		private void OnStateChanged(object sender, StateChangedEventArgs e)
		{
			// reset error state on disconnect to allow reporting error again.
			if(e.NewState == VPNConnectionState.Stopped)
			{
                // For example: an error is reported (flag 1), later errors are suppressed, the
                // state goes to Stopped (flag 0), and the next error is reported again.
                Interlocked.Exchange(ref connErrorReported, 0);
            }
			
			if (StateChanged != null)
			{
				StateChanged(e);
			}
		}

		public string Name
		{
			get
			{
				return m_name;
			}
		}

		internal void error()
		{
			error(ConnectionErrorType.Unknown);
		}

		internal virtual void error(ConnectionErrorType errorType)
		{
			RaiseConnectionError(errorType);
		}

		public State State
		{
			get
			{
				return m_state;
			}
		}

		public string LogFile
		{
			get { return _logFilePath; }
		}

		internal bool NoEvents
		{
			get
			{
				return m_noevents;
			}
		}

		protected void RaiseConnectionError(ConnectionErrorType errorType)
		{
			// Exchange returns the previous value, so only the call that finds 0 gets through; a
			// burst of failures produces a single ConnectionError.
			if (Interlocked.Exchange(ref connErrorReported, 1) == 1)
			{				
				return;
			}

			ConnectionError?.Invoke(new ConnectionErrorArgs(errorType));
		}

		#region IDisposable Support

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		private bool disposed;
		protected virtual void Dispose(bool disposing)
		{
			if (disposed)
			{
				return;
			}

			disposed = true;

			// PLEASE: if can`t disconnect from event handlers use "UnbindCallbacks(Connection)" method in VpnConnectionSvc
			// to make sure connection object gets GC'ed and won't receive any events
			if (m_state != null)
			{
				m_state.StateChanged -= OnStateChanged;
			}
		}

		~Connection()
		{
			// Set before Dispose(false), so NoEvents reads true once the object is being
			// finalized.
			m_noevents = true;
			Dispose(false);
		}

		#endregion IDisposable Support

		protected void RaiseVpnServerAddressResolving()
		{
			VpnServerAddressResolving?.Invoke();
		}

		protected void RaiseVpnServerAddressResolved(IPAddress addr)
		{
			VpnServerAddressResolved?.Invoke(new VpnServerAddressResolvedArgs(addr));
		}
	}
}
