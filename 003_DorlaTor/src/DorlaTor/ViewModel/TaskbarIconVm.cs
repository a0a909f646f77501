/*
 * Drives the system-tray icon: it follows the VPN connection state carried by messenger messages,
 * shows balloon and popup notifications, and supplies the commands and texts bound to the tray
 * context menu. The constructor registers for three message types, and Init must then hand over
 * the TaskbarIcon, since every balloon is shown through it. A connection message updates
 * ConnectionState and may send a standard-balloon message through the default messenger, which
 * this same instance receives and shows. Balloon icons come either from pack resources or from a
 * download that is cached and converted from PNG to ICO. Each time the tray menu opens, all
 * properties are re-raised so the bindings re-read the computed values and fetch fresh commands.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net.Cache;
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Navigation;
using System.Windows.Resources;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using GalaSoft.MvvmLight.Messaging;
using GalaSoft.MvvmLight.Threading;
using Hardcodet.Wpf.TaskbarNotification;
using DorlaTor.Converters;
using DorlaTor.Core;
using DorlaTor.Core.WebApiInterface;
using DorlaTor.Helpers;
using DorlaTor.Messages;
using DorlaTor.Misc;
using DorlaTor.SkinManagement;
using SettingsWindow = DorlaTor.Views.SettingsWindow;
using NLog;
using ConnectionStates = DorlaTor.Core.Ipc.Model.ConnectionStates;
using WebClient = DorlaTor.WebClient;

namespace DorlaTor.ViewModel
{
    public class TaskbarIconVm : ViewModelBase
    {
        private static Logger Logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Set only by Init; until then every balloon handler throws on the null icon and only logs
        /// a warning.
        /// </summary>
        private TaskbarIcon taskbarIcon;
        /// <summary>
        /// Loaded once in the constructor; also the fallback when a standard balloon's own icon
        /// cannot be loaded.
        /// </summary>
        private readonly Icon welcomeBaloonIcon;
        private ConnectionStates connectionState = ConnectionStates.Disconnected;

        /// <summary>
        /// The state of the VPN connection, as the last VpnConnectionMessage told it.
        /// </summary>
        public ConnectionStates ConnectionState
        {
            get { return connectionState; }
            // Set raises PropertyChanged only when the value actually changes.
            private set { Set(ref connectionState, value); }
        }

        /// <summary>
        /// A signed-in user has the main page's view model.
        /// </summary>
        public bool IsSignedIn => WpfApplication.Current.Context?.MainPageVm != null;

        /// <summary>
        /// An account that is no longer active can only upgrade; the connect item offers that.
        /// </summary>
        public bool IsUpgradeRequired => IsSignedIn && !WebApi.CurrentUser.IsAccountActive();

        /// <summary>
        /// The location the connect item connects to: the selected one, else the first.
        /// </summary>
        private LocationVm ConnectLocation
        {
            get
            {
                // No context or no main page gives an empty array, so ConnectLocation is null and
                // ConnectLocationName is empty.
                var locations = WpfApplication.Current.Context?.MainPageVm?.Locations.ToArray() ?? new LocationVm[0];
                // For example, with three locations and none selected, the first one is used.
                return locations.FirstOrDefault(l => l.IsSelected) ?? locations.FirstOrDefault();
            }
        }

        public string ConnectLocationName => ConnectLocation?.Name ?? string.Empty;

        /// <summary>
        /// Upgrade opens the upgrade page; otherwise the main page connects when disconnected and
        /// disconnects in every other state.
        /// </summary>
        public ICommand ConnectOrUpgradeCommand => new RelayCommand(() =>
        {
            // Only the canExecute check on IsSignedIn keeps MainPageVm non-null here;
            // ConnectLocation may still be null when there are no locations.
            var mainPageVm = WpfApplication.Current.Context.MainPageVm;
            // Upgrade comes first: an inactive account that is connected opens the upgrade page
            // instead of disconnecting.
            if (IsUpgradeRequired)
                Browser.OpenUrl(WebApi.AppConfig.UpgradeUrl);
            else if (ConnectionState == ConnectionStates.Disconnected)
                mainPageVm.ConnectCommand.Execute(ConnectLocation);
            else
                mainPageVm.DisconnectCommand.Execute(null);
        }, () => IsSignedIn);

        /// <summary>
        /// The settings window is owned by the main window, so that is shown first.
        /// </summary>
        public ICommand OpenSettingsCommand => new RelayCommand(() =>
        {
            AppCommands.ShowWindow();
            // ShowDialog blocks until the settings window is closed.
            new SettingsWindow { Owner = Application.Current.MainWindow }.ShowDialog();
        }, () => IsSignedIn);

        /// <summary>
        /// Each property read builds a new command, so its canExecute reflects the window's
        /// visibility at the time the menu re-reads it.
        /// </summary>
        public ICommand HideWindowCommand => new RelayCommand(() => Application.Current.MainWindow.Hide(),
            () => Application.Current.MainWindow.IsVisible);

        /// <summary>
        /// The page URI comes from the type's simple name, e.g. a view type named SettingsPage
        /// navigates to "/Views/SettingsPage.xaml".
        /// </summary>
        public ICommand NavigateCommand => new RelayCommand<Type>(viewType => ((NavigationWindow) Application.Current.MainWindow).Navigate(new Uri($"/Views/{viewType.Name}.xaml", UriKind.Relative)),
            viewType =>
            {
                var navService = ((NavigationWindow) Application.Current.MainWindow).NavigationService;
                // Enabled when no page is loaded yet or when the current source does not contain
                // the target's "<name>.xaml"; this is a substring test on the source's original
                // string.
                return navService.CurrentSource == null || !navService.CurrentSource.OriginalString.Contains(viewType.Name + ".xaml");
            });

        public TaskbarIconVm()
        {
            // The VPN handler sends the standard-balloon message that the second registration
            // receives, so both registrations belong together.
            Messenger.Default.Register<ShowWelcomeBaloonMessage>(this, OnShowWelcomeBaloonMessage);
            Messenger.Default.Register<ShowStandardBaloonMessage>(this, OnShowStandardBaloonMessage);
            Messenger.Default.Register<VpnConnectionMessage>(this, OnVpnConnectionMessage);

            //NOTE: resources from assembly - "pack://application:,,,/[Namespace;component/]Resources/[subfolder/]resourceName"
            //source:https://stackoverflow.com/questions/11579389/loading-an-embedded-icon-resource-dll-to-a-form
            welcomeBaloonIcon = LoadIconFromResources("/Skin/images/icons/app_tray.ico");
        }

        private void OnShowWelcomeBaloonMessage(ShowWelcomeBaloonMessage msg)
        {
            try
            {
                // The message carries nothing used here; the text and the preloaded tray icon are
                // fixed.
                taskbarIcon.ShowBalloonTip($"Welcome to {SkinManager.Default.AppDispNameShort}", $"Click here or on the system tray and choose the desired location", welcomeBaloonIcon, largeIcon: true);
            }
            catch (Exception ex)
            {
                Logger.Warn(ex, "Failed to show welcome baloon message.");
            }
        }

        private void OnShowStandardBaloonMessage(ShowStandardBaloonMessage msg)
        {
            try
            {
                // LoadIconFromResources returns null on any failure, which falls back to the
                // preloaded welcome icon.
                taskbarIcon.ShowBalloonTip(msg.Title, msg.Message, LoadIconFromResources(msg.IconUri) ?? welcomeBaloonIcon, largeIcon: true);
            }
            catch (Exception ex)
            {
                Logger.Warn(ex, "Failed to show standard baloon message.");
            }
        }

        /// <summary>
        /// The notifications the profile asks for: a standard balloon when connected or
        /// disconnected, the dropped-connection warning while reconnecting.
        /// </summary>
        private void OnVpnConnectionMessage(VpnConnectionMessage msg)
        {
            // Captured before the update so the transition check below compares the old state with
            // the new one.
            var previousState = ConnectionState;
            ConnectionState = msg.ConnectionState;
            var profile = Settings.current.GetAppProfile();

            // For example, Connecting to Connected with NotifyOnConAndDiscon on sends a
            // "Connected" balloon, while a repeated Connected message or a move to Reconnecting
            // sends none.
            if (profile.NotifyOnConAndDiscon && msg.ConnectionState != previousState
                && (msg.ConnectionState == ConnectionStates.Connected || msg.ConnectionState == ConnectionStates.Disconnected))
            {
                Messenger.Default.Send(new ShowStandardBaloonMessage
                {
                    Title = msg.ConnectionState == ConnectionStates.Connected ? "Connected" : "Disconnected",
                    Message = $"{SkinManager.Default.AppDispNameShort} is {(msg.ConnectionState == ConnectionStates.Connected ? "connected" : "disconnected")}.",
                    IconUri = ConnectionStateToTrayIconConverter.GetRelativeImgResourcePath(msg.ConnectionState)
                });
            }

            // The popup work is marshalled to the UI thread; it runs at once when the caller is
            // already on it.
            DispatcherHelper.CheckBeginInvokeOnUI(() =>
            {
                try
                {
                    // Any state other than Reconnecting closes an open dropped-connection popup,
                    // whatever the profile says.
                    if (msg.ConnectionState != ConnectionStates.Reconnecting)
                    {
                        taskbarIcon.ClosePopupOfType<ConnectionDroppedWarnVm>();
                        return;
                    }

                    // The popup's view is chosen by notification style (Windows 7 or Windows 8
                    // resource); nothing is shown if the profile disables it or the view is not
                    // found.
                    if (!profile.NotifyOnReconnect || !Utils.TryGetBaloonView(Utils.UseWin7NotificationStyle()
                            ? ResKeys.ConnectionDroppedWarnWin7
                            : ResKeys.ConnectionDroppedWarnWin8, out var baloonView))
                        return;

                    baloonView.DataContext = new ConnectionDroppedWarnVm
                    {
                        Title = "Connection dropped",
                        Text = $"{SkinManager.Default.AppDispNameShort} is reconnecting.",
                        BaloonPriority = BaloonPriorities.High
                    };
                    // The warning is raised with high priority at the screen's top-right corner.
                    taskbarIcon.ShowCustomBaloonAtTopRightCorner(baloonView, PopupAnimation.Slide);
                }
                catch (Exception ex)
                {
                    Logger.Warn(ex, "Failed to show or close the connection dropped baloon.");
                }
            });
        }

        private static System.Drawing.Icon LoadIconFromResources(string iconPath)
        {
            // The path is first turned into a URI by the image converter and then loaded by the
            // URI overload.
            return LoadIconFromResources(ImagePathToImageSourceConverter.GetImageUri(iconPath));
        }

        private static Icon LoadIconFromResources(Uri imgUri)
        {
            try
            {
                // Pack URIs are read from the application's own resources; any other scheme is
                // treated as a download.
                if (imgUri.Scheme == "pack") //Uri.UriSchemePack
                {
                    StreamResourceInfo uriComponentResourceStream = Application.GetResourceStream(imgUri);
                    // A null resource stream skips the return and ends at the final null.
                    if (uriComponentResourceStream != null)
                        using (Stream iconStream = uriComponentResourceStream.Stream)
                            return new Icon(iconStream);
                }
                else
                {
                    // Downloads are looked up in the image cache first; only on a miss is the
                    // image fetched, with a 5-second timeout, and then stored in the cache.
                    ImagesCache imagesCache = new ImagesCache();
                    Stream stream = imagesCache.Get(imgUri);
                    using (WebClient webClient = new WebClient {RequestTimeoutMs=5000,CachePolicy = new RequestCachePolicy(RequestCacheLevel.CacheIfAvailable)})
                    {
                        if (stream == null)
                        {
                            stream = webClient.OpenRead(imgUri);
                            imagesCache.Cache(imgUri,stream);
                        }
                        Stream convertedStream = new MemoryStream();
                        using (stream)
                            PngToIcoConverter.Convert(stream, convertedStream, 32, false);
                        // Rewound so that Icon reads the converted data from its first byte.
                        convertedStream.Seek(0, SeekOrigin.Begin);
                        try
                        {
                            return new Icon(convertedStream);
                        }
                        catch (Win32Exception exception)
                        {
                            // Only on systems older than Windows 7 with NativeErrorCode 0 is the
                            // exception swallowed, and control then reaches the final return null;
                            // any other Win32Exception is rethrown to the outer catch.
                            if (!WinVersions.IsWin7OrHigher() && exception.NativeErrorCode == 0)
                            {
                                //It looks that for SW with some code, we get NativeErrorCode==0. However,
                                //          the icon is created. Hence, proceed and ignore the exception. For any 
                                //          other case throw.
                            }
                            else
                                throw;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Every failure, whether a resource, download, cache or conversion problem, is
                // logged as an error and the caller gets null.
                Logger.Error(ex);
            }
            return null;
        }

        public void Init(TaskbarIcon taskbarIcon)
        {
            // RaisePropertyChanged with an empty name tells WPF that all properties changed, so on
            // each menu opening the bindings re-read IsSignedIn, ConnectLocationName and the other
            // values and pick up newly built commands.
            this.taskbarIcon = taskbarIcon;
            // The menu's items are worked out anew each time it opens.
            taskbarIcon.TrayContextMenuOpen += (sender, args) => RaisePropertyChanged(string.Empty);
        }
    }
}
