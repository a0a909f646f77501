using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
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

        /// <summary>
        /// One view model a location, with its servers for each protocol and its connections made
        /// in the service; protocols are tried in the app config's failover order.
        /// </summary>
        public MainPageVm(VpnLocations vpnLocations, IWebApiUser user)
        {
            LocationVm.FailoverOrder = ProtocolsFailoverOrder.GetConnectionTypesInFailoverOrder();
            foreach (var location in vpnLocations.All)
            {
                var flagPosition = vpnLocations.GetFlagPosition(location);
                var locationVm = new LocationVm(this, location)
                {
                    IsRecommended = vpnLocations.IsRecommended(location),
                    IsPrivateLocation = vpnLocations.IsPrivate(location),
                    IsFavorite = user.IsFavoriteLocation(location.Id),
                    FlagPx = flagPosition?.X ?? 0,
                    FlagPy = flagPosition?.Y ?? 0
                };
                locationVm.SetOpenVPNConfig(vpnLocations.GetOpenVpnConfig(location, user));
                locationVm.SetIKEv2VPNConfig(vpnLocations.GetRasVpnConfig(location, ProtocolType.IKEv2, user));
                locationVm.SetL2TPVPNConfig(vpnLocations.GetRasVpnConfig(location, ProtocolType.L2TP, user));
                locationVm.SetPPTPVPNConfig(vpnLocations.GetRasVpnConfig(location, ProtocolType.PPTP, user));
                locationVm.Init();
                locationVm.ConnectionError += (sender, args) => ShowConnectionError(args.ErrorType);
                Locations.Add(locationVm);
            }

            ConnectCommand = new RelayCommand<LocationVm>(
                location => Task.Run(() => location.Connect(Settings.current.GetAppProfile().ProtocolType)),
                location => location != null);
            DisconnectCommand = new RelayCommand(() => Task.Run(() => DisconnectAllActiveConnections()));
        }

        public LocationsVm Locations { get; } = new LocationsVm();

        /// <summary>
        /// Connects the location given with the protocol the user chose in the settings.
        /// </summary>
        public RelayCommand<LocationVm> ConnectCommand { get; }

        public RelayCommand DisconnectCommand { get; }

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
