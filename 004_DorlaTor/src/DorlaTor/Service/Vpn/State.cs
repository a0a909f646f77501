using System;
using NLog;
using DorlaTor.Core.Vpn;

namespace DorlaTor.Service.Vpn
{
	/// <summary>
	/// The state of one connection, safe to read and change from any thread. ChangeState moves it
	/// and raises StateChanged (also for a repeated state). Error follows Stopped: it is entered
	/// only from Stopped or Error, so a connection that is still up or shutting down must stop
	/// first, and ChangeState(Error) from any other state changes nothing. Assigning
	/// ConnectionState moves the state without an event, which is how the connections force a
	/// state before their next ChangeState.
	/// </summary>
	public class State
	{
		private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

		private readonly Connection connection;
		private readonly object syncRoot = new object();
		private readonly object changeLock = new object();
		private VPNConnectionState connectionState;

		public State(Connection connection)
		{
			this.connection = connection;
		}

		public event EventHandler<StateChangedEventArgs> StateChanged;

		public VPNConnectionState ConnectionState
		{
			get
			{
				lock (syncRoot)
				{
					return connectionState;
				}
			}
			set
			{
				lock (syncRoot)
				{
					connectionState = value;
				}
			}
		}

		/// <summary>
		/// Returns the state before the call; when the change is refused, that is also the state
		/// after it.
		/// </summary>
		public VPNConnectionState ChangeState(VPNConnectionState newState)
		{
			// One change at a time, its event included, so the events come in the order the
			// state took.
			lock (changeLock)
			{
				VPNConnectionState prevState;
				lock (syncRoot)
				{
					prevState = connectionState;
					if (newState == VPNConnectionState.Error &&
						prevState != VPNConnectionState.Stopped && prevState != VPNConnectionState.Error)
					{
						Logger.Trace("{0}: Error is not entered from {1}", connection.Name, prevState);
						return prevState;
					}

					connectionState = newState;
				}

				Logger.Info("{0} state changed: {1} -> {2}", connection.Name, prevState, newState);

				// A connection being finalized raises nothing.
				if (!connection.NoEvents)
				{
					StateChanged?.Invoke(this, new StateChangedEventArgs(newState));
				}

				return prevState;
			}
		}
	}
}
