using System;
using System.Linq;
using System.Windows;
using GalaSoft.MvvmLight;
using DorlaTor.Core.Vpn;
using DorlaTor.Core.WebApiInterface;
using DorlaTor.Messages;
using NLog;
using ConnectionStates = DorlaTor.Core.Ipc.Model.ConnectionStates;

namespace DorlaTor.ViewModel
{
	/// <summary>
	/// The signed-in user's main page: the locations with their connections, the connection
	/// state they add up to, and the smart widget.
	/// </summary>
	public class MainPageVm : ViewModelBase
	{
		private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

		private readonly object stateLock = new object();
		private ConnectionStates connectionState = ConnectionStates.Disconnected;

		public LocationsVm Locations { get; } = new LocationsVm();

		public SmartWidgetData SmartWidgetData { get; set; }

		public ConnectionStates ConnectionState
		{
			get { return connectionState; }
			private set { Set(ref connectionState, value); }
		}

		/// <summary>
		/// Failing over to the next protocol is for the best available protocol; a protocol the
		/// user picked is kept.
		/// </summary>
		public bool ProtocolFailoverEnabled => Settings.current.GetAppProfile().ProtocolType == ProtocolType.BEST_AVAILABLE;

		/// <summary>
		/// Works out the state from the locations' connections and sends it on (tray icon,
		/// settings window, Wi-Fi listener) when it changed.
		/// </summary>
		public void StatusChangedUpdateConnectionStatus()
		{
			ConnectionStates state;
			lock (stateLock)
			{
				var states = Locations.ToArray().Select(l => l.LastAttemptedConnection?.State).Where(s => s != null).Select(s => s.Value).ToList();
				state = states.Contains(VPNConnectionState.Connected) ? ConnectionStates.Connected
					: states.Contains(VPNConnectionState.Reconnecting) ? ConnectionStates.Reconnecting
					: states.Contains(VPNConnectionState.Initializing) ? ConnectionStates.Connecting
					: states.Contains(VPNConnectionState.Stopping) ? ConnectionStates.Disconnecting
					: ConnectionStates.Disconnected;
				if (state == connectionState)
					return;
				ConnectionState = state;
			}

			Logger.Info("Connection state: " + state);
			MessengerInstance.Send(new VpnConnectionMessage { ConnectionState = state });
		}

		public void DisconnectAllActiveConnections()
		{
			foreach (var location in Locations.ToArray().Where(l => l.IsConnected))
			{
				location.Disconnect();
			}
		}

		public void OnSignOut()
		{
			Cleanup();
		}

		public void ShowConnectionError(ConnectionErrorType errorType)
		{
			ShowCustomError(new CustomErrorMessage
			{
				Title = "Connection failed",
				Message = errorType == ConnectionErrorType.Auth
					? "The VPN server did not accept your credentials."
					: "The VPN connection could not be made. Please try again."
			});
		}

		public void ShowCustomError(CustomErrorMessage error)
		{
			Application.Current.Dispatcher.BeginInvoke(new Action(() =>
				MessageBox.Show(Application.Current.MainWindow, error.Message, error.Title, MessageBoxButton.OK, MessageBoxImage.Error)));
		}
	}
}
