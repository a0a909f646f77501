/*
 * Provides the view models behind the VPN location list: LocationGroups holds shared group
 * instances, LocationGroupVm describes one group header, and each LocationVm wraps one Location
 * together with its per-protocol VPN connections. A LocationVm is used in order: the Set...Config
 * methods store configurations, Init turns them into connections and subscribes to their state
 * changes, and then Connect starts one of them. Each state change flows through
 * State_StateChanged, which reports success, ends the session, or fails over to the next
 * connection in failover order, and then asks the parent MainPageVm to refresh its status. Group
 * membership is derived from the IsRecommended and IsPrivateLocation flags.
 */
using GalaSoft.MvvmLight;
using Newtonsoft.Json;
using NLog;
using DorlaTor.Core.Vpn;
using DorlaTor.Core.WebApiInterface;
using DorlaTor.Helpers;
using DorlaTor.Misc;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Media.Imaging;

namespace DorlaTor.ViewModel
{
    /// <summary>
    /// An observable list of locations with no members of its own; it adds only the collection
    /// change notifications of its base.
    /// </summary>
    public class LocationsVm : System.Collections.ObjectModel.ObservableCollection<LocationVm>
    {
    }

    /// <summary>
    /// Used to define defaults for groups
    /// </summary>
    [System.Diagnostics.CodeAnalysis.SuppressMessage("ReSharper", "InconsistentNaming")]
    public static class LocationGroups
    {
        /// <summary>
        /// Static field initializers run before this body, so HeaderlessGroupOnTop already exists
        /// here. AllLocations ends with header text "Public", which replaces "All Locations", so
        /// FindByName matches "Public" and not "All Locations". PrivateLocations starts expanded,
        /// while Favorites, Recommended and AllLocations start collapsed.
        /// </summary>
        static LocationGroups()
        {
            PrivateLocations = new LocationGroupVm { HeaderText = "Private", Order = 1, IsExpanded = true };
            AllLocations = new LocationGroupVm { HeaderText = "All Locations", Order = 2 };
            Favorites = new LocationGroupVm {HeaderText = "Favorites", Order = 3};
            Recommended = new LocationGroupVm { HeaderText = "Recommended", Order = 4 };
            Favorites.HeaderIcon = ImageProvider.LoadImageFromResources("/Skin/images/vpnlist-group-favorite.png");
            PrivateLocations.HeaderIcon = ImageProvider.LoadImageFromResources("/Skin/images/vpnlist-group-private.png");
            AllLocations.HeaderIcon = ImageProvider.LoadImageFromResources("/Skin/images/vpnlist-group-public.png");
            AllLocations.HeaderText = "Public";
        }
        /// <summary>
        /// Built anew on each access, in this order; FindByName returns the first group whose
        /// header matches, so this order settles duplicate header texts.
        /// </summary>
        private static LocationGroupVm[] AllGroups => new[] { HeaderlessGroupOnTop, Favorites, Recommended, PrivateLocations, AllLocations };
        public static readonly LocationGroupVm HeaderlessGroupOnTop = new LocationGroupVm { HeaderText = "Headerless", IsHeaderVisible = false, IsExpanded = true, Order = 0 };
        public static readonly LocationGroupVm Favorites;
        public static readonly LocationGroupVm Recommended;
        public static readonly LocationGroupVm PrivateLocations;
        public static readonly LocationGroupVm AllLocations;

        public static LocationGroupVm FindByName(string name)
        {
            // Case-insensitive match against the current header texts, so "public" finds
            // AllLocations; returns null when nothing matches. The name must not be null, because
            // Equals is called on it.
            return AllGroups.FirstOrDefault(g => name.Equals(g?.HeaderText, StringComparison.OrdinalIgnoreCase));
        }
    }

    /// <summary>
    /// Bindable settings of one group header in the list. Each setter stores the value and raises
    /// PropertyChanged only when it actually changes, so assigning the same value again causes no
    /// UI refresh. Headers are visible and groups collapsed unless set otherwise.
    /// </summary>
    public class LocationGroupVm : System.ComponentModel.INotifyPropertyChanged
    {
        private bool isExpanded;
        private bool isHeaderVisible = true;
        private BitmapImage headerIcon;
        private string groupHeader;
        private int order;

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        public bool IsExpanded
        {
            get { return isExpanded; }
            set
            {
                if (isExpanded == value) return;
                isExpanded = value;
                NotifyOfPropertyChange(nameof(IsExpanded));
            }
        }

        public bool IsHeaderVisible
        {
            get { return isHeaderVisible; }
            set
            {
                if (isHeaderVisible == value) return;
                isHeaderVisible = value;
                NotifyOfPropertyChange(nameof(IsHeaderVisible));
            }
        }

        public BitmapImage HeaderIcon
        {
            get { return headerIcon; }
            set
            {
                if (Equals(headerIcon, value)) return;
                headerIcon = value;
                NotifyOfPropertyChange(nameof(HeaderIcon));
            }
        }

        public string HeaderText
        {
            get { return groupHeader; }
            set
            {
                if (string.Equals(groupHeader, value)) return;
                groupHeader = value;
                NotifyOfPropertyChange(nameof(HeaderText));
            }
        }

        public int Order
        {
            get { return order; }
            set
            {
                if (order == value) return;
                order = value;
                NotifyOfPropertyChange(nameof(Order));
            }
        }

        /// <summary>
        /// Copies the handler into a local before the null check, so a subscriber removed between
        /// the check and the call cannot cause a null invocation.
        /// </summary>
        protected void NotifyOfPropertyChange(string propertyName)
        {
            var handler = PropertyChanged;
            if (handler != null)
                handler(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
        }
    }

    /// <summary>
    /// Connection objects exist only after Init; until then Connect returns false, IsConnected is
    /// false and ConnectionError subscriptions attach to nothing.
    /// </summary>
    [System.Diagnostics.DebuggerDisplay("LocationVM: {LocationId} {Name}")]
    public class LocationVm : System.ComponentModel.INotifyPropertyChanged
    {
        private static readonly NLog.Logger Logger = NLog.LogManager.GetCurrentClassLogger();
        private MainPageVm _parentView;
        private OpenVPNConfig _configOpenVpn;
        private RasVPNConfig _configL2tp;
        private RasVPNConfig _configPptp;
        private RasVPNConfig _configIkev2;

        /// <summary>
        /// Connections built by Init, in the order OpenVPN, IKEv2, L2TP, PPTP; ForEachConnection,
        /// IsConnected and the ConnectionError event work only on this list.
        /// </summary>
        private List<Connection> _vpnConnections = new List<Connection>();
        /// <summary>
        /// Connection that last reported Initializing, or whatever ConnectImpl was handed;
        /// Disconnect acts only on this one.
        /// </summary>
        private Connection _latestInitializedConnection;

        private OpenVPNConnection _connectionOpenVpn;
        private RasVPNConnection _connectionL2tp;
        private RasVPNConnection _connectionPptp;
        private RasVPNConnection _connectionIkev2;

        /// <summary>
        /// Set by Disconnect or when failover gives up; while it is set, a stop reported by a
        /// connection no longer triggers failover. ConnectImpl clears it.
        /// </summary>
        private bool _isDisconnectRequested;
        /// <summary>
        /// Set when a connection reaches Connected after the user chose BEST_AVAILABLE; a later
        /// drop then ends the session instead of failing over.
        /// </summary>
        private bool _isConnectedViaBestAvailable;
        /// <summary>
        /// Protocol passed to Connect; failover attempts leave it unchanged, so it keeps reflecting
        /// the user's choice.
        /// </summary>
        private ProtocolType userSelectedProtocol;
        private int _listItemOrder = 10;

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        //init static for failoverorder
        public static System.Type[] FailoverOrder { get; set; }

        /// <summary>
        /// The location goes through the Location setter, so the derived name and flag URI
        /// notifications fire here unless the location is null; no connections are built until
        /// Init.
        /// </summary>
        public LocationVm(MainPageVm parent, DorlaTor.Core.WebApiInterface.Location location)
        {
            _parentView = parent;
            Location = location;
        }

        private DorlaTor.Core.WebApiInterface.Location location;
        public DorlaTor.Core.WebApiInterface.Location Location
        {
            get { return location; }
            private set
            {
                if (object.Equals(location, value))
                {
                    return;
                }

                location = value;
                // Name, ListItemName and FlagImageUri all derive from Location, so each is
                // announced again; FlagImage is not reloaded here, which UpdateLocation takes care
                // of.
                NotifyOfPropertyChange(nameof(Name));
                NotifyOfPropertyChange(nameof(ListItemName));
                NotifyOfPropertyChange(nameof(FlagImageUri));
                NotifyOfPropertyChange(nameof(Location));
            }
        }

        public virtual string Name => Location.Name;

        public virtual int ListItemOrder
        {
            get { return _listItemOrder; }
            set
            {
                if (_listItemOrder == value)
                {
                    return;
                }

                _listItemOrder = value;
                NotifyOfPropertyChange(nameof(ListItemOrder));
            }
        }

        /// <summary>
        /// Virtual so that derived list entries can show a different label or image; by default
        /// they mirror Name and FlagImage.
        /// </summary>
        public virtual string ListItemName => Name;
        public virtual BitmapImage ListItemImage => FlagImage;

        private double flagPx;

        public double FlagPx
        {
            get { return flagPx; }
            set
            {
                if (flagPx == value)
                {
                    return;
                }

                flagPx = value;
                NotifyOfPropertyChange(nameof(FlagPx));
            }
        }

        private double flagPy;

        public double FlagPy
        {
            get { return flagPy; }
            set
            {
                if (flagPy == value)
                {
                    return;
                }

                flagPy = value;
                NotifyOfPropertyChange(nameof(FlagPy));
            }
        }

        public Uri FlagImageUri => Location.FlagImage;

        private BitmapImage flagImage;

        public BitmapImage FlagImage
        {
            get { return flagImage; }
            set
            {
                if (Equals(flagImage, value))
                {
                    return;
                }

                flagImage = value;
                // ListItemImage reads FlagImage, so its binding is notified as well.
                NotifyOfPropertyChange(nameof(ListItemImage));
                NotifyOfPropertyChange(nameof(FlagImage));
            }
        }

        private bool isRecommended;

        public bool IsRecommended
        {
            get { return isRecommended; }
            set
            {
                if (isRecommended == value)
                {
                    return;
                }

                isRecommended = value;
                // Group depends on this flag, so bindings that group by it are told to
                // re-evaluate.
                NotifyOfPropertyChange(nameof(Group));
                NotifyOfPropertyChange(nameof(IsRecommended));
            }
        }

        private bool isFavorite;

        public bool IsFavorite
        {
            get { return isFavorite; }
            set
            {
                if (isFavorite == value)
                {
                    return;
                }

                isFavorite = value;
                // Unlike IsRecommended and IsPrivateLocation, this flag does not feed Group, so no
                // Group notification is raised.
                NotifyOfPropertyChange(nameof(IsFavorite));
            }
        }

        private bool isPrivateLocation;

        public bool IsPrivateLocation
        {
            get { return isPrivateLocation; }
            set
            {
                if (isPrivateLocation == value)
                {
                    return;
                }

                isPrivateLocation = value;
                NotifyOfPropertyChange(nameof(Group));
                NotifyOfPropertyChange(nameof(IsPrivateLocation));
            }
        }

        private bool isSelected;

        public bool IsSelected
        {
            get { return isSelected; }
            set
            {
                if (isSelected == value)
                {
                    return;
                }

                isSelected = value;
                NotifyOfPropertyChange(nameof(IsSelected));
            }
        }

        public virtual LocationGroupVm Group
        {
            get
            {
                // Recommended takes precedence over private: a location with both flags set lands
                // in Recommended, and one with neither lands in AllLocations. Favorites and
                // HeaderlessGroupOnTop are never returned here.
                if (IsRecommended) return LocationGroups.Recommended;
                if (IsPrivateLocation) return LocationGroups.PrivateLocations;
                return LocationGroups.AllLocations;
            }
        }

        /// <summary>
        /// The name the location lists group by.
        /// </summary>
        public string GroupName => Group.HeaderText;

        public string LocationId => Location.Id;
        public string FlagObjId => Location.FlagObjId;

        /// <summary>
        /// Null until a connection reports Initializing or a failover passes a connection through
        /// ConnectImpl; a direct Connect call resets it to null first.
        /// </summary>
        public virtual Connection LastAttemptedConnection => _latestInitializedConnection;

        /// <summary>
        /// Set by ConnectImpl to the requested protocol, including BEST_AVAILABLE and failover
        /// protocols, even when no matching connection exists.
        /// </summary>
        public virtual ProtocolType CurrentProtocol { get; private set; }

        public event EventHandler<ConnectionErrorArgs> ConnectionError
        {
            // Handlers are added to or removed from each connection that exists at that moment;
            // connections rebuilt by a later Init do not carry them, so subscribe after Init.
            add { ForEachConnection(c => c.ConnectionError += value); }
            remove { ForEachConnection(c => c.ConnectionError -= value); }
        }

        public virtual Boolean IsConnected
        {
            get
            {
                if (_vpnConnections != null)
                {
                    foreach (var connection in _vpnConnections)
                    {
                        // Any connection in a state other than Stopped or Error, such as
                        // Initializing, Connected or Stopping, counts as connected; an empty list
                        // gives false.
                        switch (connection.State)
                        {
                            case VPNConnectionState.Stopped:
                                continue;
                            case VPNConnectionState.Error:
                                continue;
                        }

                        return true;
                    }

                    return false;
                }

                return false;
            }
        }

        public virtual IEnumerable<Connection> AllConnections
        {
            get
            {
                // Fixed order L2TP, PPTP, IKEv2, OpenVPN with unbuilt protocols skipped; this
                // differs from both the failover order and the order of _vpnConnections.
                return (new Connection[] { _connectionL2tp, _connectionPptp, _connectionIkev2, _connectionOpenVpn }).Where(c => c != null);
            }
        }

        /// <summary>
        /// Raised with the connected Connection as sender, not this LocationVm.
        /// </summary>
        public event EventHandler<EventArgs> ConnectionSucceded;

        /// <summary>
        /// The Set...Config methods only store a configuration; Init must run afterwards for it to
        /// take effect.
        /// </summary>
        public void SetOpenVPNConfig(OpenVPNConfig connection)
        {
            _configOpenVpn = connection;
        }
        public void SetIKEv2VPNConfig(RasVPNConfig connection)
        {
            _configIkev2 = connection;
        }
        public void SetL2TPVPNConfig(RasVPNConfig connection)
        {
            _configL2tp = connection;
        }
        public void SetPPTPVPNConfig(RasVPNConfig connection)
        {
            _configPptp = connection;
        }

        public void Init()
        {
            ImageProvider.DownloadImageInBackground(
                FlagImageUri,
                bi =>
                {
                    FlagImage = bi;
                });

            // Clearing first makes repeated calls start from an empty set; a protocol whose config
            // is null stays unbuilt.
            _connectionIkev2 = null;
            _connectionL2tp = null;
            _connectionPptp = null;
            _connectionOpenVpn = null;
            _vpnConnections.Clear();
            try
            {
                if (_configOpenVpn != null)
                {
                    // OpenVPN setup has its own catch, so a failure here leaves only OpenVPN
                    // unbuilt and still lets IKEv2, L2TP and PPTP be built.
                    try
                    {
                        _configOpenVpn.Name = Name;
                        _configOpenVpn.OpenVpnLogPath = DorlaTorApp.GetLogsDirectory();

                        // The delegate reads ProtocolFailoverEnabled each time it is called, so it
                        // follows later changes to the parent setting rather than the value at
                        // Init.
                        _connectionOpenVpn = new OpenVPNConnection(_configOpenVpn, () => !_parentView.ProtocolFailoverEnabled);
                        _vpnConnections.Add(_connectionOpenVpn);
                    }
                    catch (Exception ex)
                    {
                        Logger.ErrorException(ex.Message, ex);
                        _connectionOpenVpn = null;
                    }
                }

                //Dont add key when current windows edition does not supporting IKEV2
                if (_configIkev2 != null && Utils.IKEv2Supported)
                {
                    // Stored in a RasVPNConnection field, but GetType still returns
                    // IKEv2Connection, which FailoverOrder sorting and the protocol lookup depend
                    // on.
                    _connectionIkev2 = new IKEv2Connection(_configIkev2);
                    _vpnConnections.Add(_connectionIkev2);
                }

                if (_configL2tp != null)
                {
                    _connectionL2tp = new L2TPConnection(_configL2tp);
                    _vpnConnections.Add(_connectionL2tp);
                }

                if (_configPptp != null)
                {
                    _connectionPptp = new PPTPConnection(_configPptp);
                    _vpnConnections.Add(_connectionPptp);
                }
            }
            catch (Exception e)
            {
                // Any other failure returns before registration: connections already added stay in
                // the list but are neither created in the service nor subscribed to.
                Logger.Error(e);
                return;
            }

            // Registration runs only after all connections exist; each one subscribes
            // State_StateChanged, which drives success reporting and failover.
            ForEachConnection(c =>
                 {
                     c.CreateInService();
                     c.StateChanged += State_StateChanged;
                 });

        }

        private void State_StateChanged(object sender, StateChangedEventArgs e)
        {
            Connection conn = (Connection)sender;
            VPNConnectionState cs = e.NewState;

            switch (cs)
            {
                case VPNConnectionState.Initializing:
                    // Remembered so that Disconnect and LastAttemptedConnection target the
                    // connection actually being started, including failover attempts.
                    _latestInitializedConnection = conn;
                    break;
                case VPNConnectionState.Connected:
                    if (userSelectedProtocol == ProtocolType.BEST_AVAILABLE)
                    {
                        _isConnectedViaBestAvailable = true;
                    }

                    // Fires on every Connected transition, whether it comes from the first attempt
                    // or after a failover.
                    ConnectionSucceded?.Invoke(conn, EventArgs.Empty);
                    break;
                // Stopping and Error make no decision here; failover is considered only for the
                // remaining states, among them Stopped.
                case VPNConnectionState.Stopping:
                    break;
                case VPNConnectionState.Error:
                    break;
                default:
                    if (!_isDisconnectRequested)
                    {
                        // With failover disabled, or after a best-available connection was up, the
                        // drop ends the session; setting the flag keeps later events from
                        // reconsidering it.
                        if (!_parentView.ProtocolFailoverEnabled || _isConnectedViaBestAvailable)
                        {
                            _isDisconnectRequested = true;
                        }
                        else
                        {
                            // Example: with FailoverOrder empty and only OpenVPN, L2TP and PPTP
                            // built, an OpenVPN stop yields L2TP.
                            ProtocolType? proto = GetFailoverProtocolType(conn);
                            if (proto != null)
                            {
                                // Passing the current last connection keeps it in place instead of
                                // ConnectImpl resetting it to null; returning skips the status
                                // refresh for this event because a new attempt is under way.
                                ConnectImpl(proto.Value, _latestInitializedConnection);
                                return;
                            }

                            // No built connection follows the failed one, so failover is
                            // exhausted.
                            _isDisconnectRequested = true;
                        }
                    }

                    break;
            }

            try
            {
                // If the parent view is already disposed, the ObjectDisposedException is ignored
                // and the event ends quietly.
                _parentView.StatusChangedUpdateConnectionStatus();
            }
            catch (ObjectDisposedException)
            {
            }
        }

        /// <summary>
        /// Finds the protocol of the next built connection after the failed one in failover order;
        /// returns null when the failed connection is not in the list or is the last one.
        /// </summary>
        private ProtocolType? GetFailoverProtocolType(Connection failedConnection)
        {
            List<Connection> orderList = GetConnectionsInFailoverOrder();
            int failedConnIndex = orderList.IndexOf(failedConnection);

            if (failedConnIndex == -1)
            {
                return null;
            }

            // SkipWhile on the index drops positions 0 through the failed index. For example, a
            // failure at index 1 in [OpenVPN, IKEv2, null, PPTP] leaves [null, PPTP], which gives
            // PPTP.
            Connection next = orderList.SkipWhile((c, i) => i <= failedConnIndex).FirstOrDefault(c => c != null);
            if (next == null)
            {
                return null;
            }

            return GetVpnType(next);
        }

        //Example key: IKEv2, OPENVPN, L2TP, IKEv2, PPTP
        public virtual List<Connection> GetConnectionsInFailoverOrder()
        {
            // Default order is OpenVPN, IKEv2, L2TP, PPTP, with unbuilt protocols kept as nulls.
            List<Connection> orderList = new List<Connection> {
                    _connectionOpenVpn,
                    _connectionIkev2,
                    _connectionL2tp,
                    _connectionPptp,
                 };

            if (FailoverOrder?.Length > 0)
            {
                // With FailoverOrder set, nulls are dropped and connections are sorted by the
                // position of their concrete type in it. Types missing from it get -1 and sort
                // first, and the stable sort keeps their default order. Example: FailoverOrder
                // [IKEv2Connection, OpenVPNConnection, L2TPConnection] with all four built gives
                // PPTP, IKEv2, OpenVPN, L2TP.
                orderList = orderList.Where(c => c != null).OrderBy(c => Array.IndexOf(FailoverOrder, c.GetType())).ToList();
            }

            return orderList;
        }

        private static ProtocolType GetVpnType(Connection c)
        {
            // Maps the concrete connection class to its ProtocolType, so each connection's runtime
            // type must be known to ProtocolTypesLookup.
            return ProtocolTypesLookup.GetProtocolTypeByConnectionType(c.GetType());
        }

        public virtual bool Connect(ProtocolType vpnType)
        {
            // Remembered so that State_StateChanged can tell a best-available session from a
            // chosen-protocol one; failover calls ConnectImpl directly and leaves this unchanged.
            userSelectedProtocol = vpnType;
            return ConnectImpl(vpnType);
        }

        /// <summary>
        /// Returns the result of Connect on the chosen connection, or false when that protocol has
        /// no built connection or an InvalidOperationException occurs; other exceptions propagate.
        /// </summary>
        private bool ConnectImpl(ProtocolType vpnType, Connection latestInitializedConnection = null)
        {
            // Reset on every attempt, including failover ones, so an earlier disconnect request or
            // best-available success does not carry over.
            _isDisconnectRequested = false;
            _isConnectedViaBestAvailable = false;
            try
            {
                _latestInitializedConnection = latestInitializedConnection;
                CurrentProtocol = vpnType;

                Connection c = null;

                switch (vpnType)
                {
                    case ProtocolType.OPENVPN:
                        c = _connectionOpenVpn;
                        break;
                    case ProtocolType.IKEv2:
                        c = _connectionIkev2;
                        break;
                    case ProtocolType.L2TP:
                        c = _connectionL2tp;
                        break;
                    case ProtocolType.PPTP:
                        c = _connectionPptp;
                        break;
                    //Get best available vpn implementation
                    case ProtocolType.BEST_AVAILABLE:
                        // First existing connection in failover order; null only when none
                        // exists.
                        c = GetConnectionsInFailoverOrder().FirstOrDefault(x => x != null);
                        break;
                }

                if (c != null)
                {
                    var res = c.Connect();
                    // A failed first Connect is retried once after re-creating the connection in
                    // the service; the second result is returned as is.
                    if (!res)
                    {
                        c.CreateInService();
                        res = c.Connect();
                    }

                    return res;
                }
            }
            catch (InvalidOperationException ioex)
            {
                Logger.ErrorException("Unexpected exception while connecting to VPN.", ioex);
                // Besides logging, the user is shown an unknown connection error.
                _parentView.ShowConnectionError(ConnectionErrorType.Unknown);
            }

            return false;
        }

        public virtual void Disconnect()
        {
            // Set before stopping, so the Stopped event that follows counts as requested and
            // triggers no failover; it is set even when nothing is running.
            _isDisconnectRequested = true;

            Connection c = LastAttemptedConnection;
            // Only the last attempted connection is stopped; a null or already Stopped one needs
            // no action.
            if (c == null || c.State == VPNConnectionState.Stopped)
            {
                return;
            }

            try
            {
                c.Disconnect();
            }
            catch (Exception ex)
            {
                Logger.Error(ex, $"Unexpected exception while disconnecting from { c.Name }");
            }
        }

        public void UpdateLocation(DorlaTor.Core.WebApiInterface.Location loc)
        {
            // Swaps the location and then fetches the flag from the new URI; the current FlagImage
            // stays until the download callback replaces it.
            Location = loc;

            ImageProvider.DownloadImageInBackground(
                FlagImageUri,
                bi =>
                {
                    FlagImage = bi;
                }
            );
        }

        private void ForEachConnection(Action<Connection> actionOnConnection)
        {
            // Works on _vpnConnections only, so before Init, or after an Init with no
            // configurations, it does nothing.
            foreach(Connection c in _vpnConnections.Where(c => c != null))
            {
                actionOnConnection(c);
            }
        }

        protected void NotifyOfPropertyChange(string propertyName)
        {
            var handler = PropertyChanged;
            if (handler != null)
                handler(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
        }
    }
}
