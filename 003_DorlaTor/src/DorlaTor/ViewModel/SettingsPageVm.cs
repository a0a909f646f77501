/*
 * Backs a settings page: it loads current values from the application profile and from named-pipe
 * WCF services, exposes them as bindable properties, and writes them back when the user applies.
 * The constructor builds the protocol list and commands, then SetState fills every property and
 * finally clears IsChanged, because nearly every property setter marks the page as changed. User
 * edits, SSID additions and removals all set IsChanged, which gates the Apply command through
 * OnIsChangedChanged. ApplyChangesImpl pushes profile values and service settings, saves the
 * profile, requests closing and broadcasts a SettingsChangedByUserMessage; CancelChangesImpl only
 * requests closing.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using NLog;
using DorlaTor.Core;
using DorlaTor.Core.InterProcCommunication;
using DorlaTor.Core.WebApiInterface;
using DorlaTor.Helpers;
using DorlaTor.Messages;
using DorlaTor.Misc;
using DorlaTor.SkinManagement;
using DorlaTor.Views;
using Settings = DorlaTor.Settings;

namespace DorlaTor.ViewModel
{
    // ReSharper disable once ClassNeverInstantiated.Global
    public class SettingsPageVm : ViewModelBase
    {
        /// <summary>
        /// Public so other code can show the same failure text; CheckVersionImpl assigns it to
        /// CheckVersionResultText when fetching the app config throws.
        /// </summary>
        public const string checkForUpdatesFailedText = "Sorry! Updates check failed. Please try again later";
        /// <summary>
        /// Initial label of the version button, and also the state marker CheckVersionImpl compares
        /// against to decide between checking and downloading.
        /// </summary>
        private const string checkForUpdates = "Check for Updates";
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Protocol choices in display order, built once by CreateDescriptions; SelectedIndex
        /// indexes into this collection.
        /// </summary>
        private readonly ObservableCollection<ProtocolDescription> protocolDescritpions;
        /// <summary>
        /// Application profile captured at construction; SetState reads from it and
        /// ApplyChangesImpl writes into it before Settings.current.Save persists it.
        /// </summary>
        private readonly Profile settings = Settings.current.GetAppProfile(null);
        /// <summary>
        /// Bound list of trusted SSIDs; the last entry is kept as an EditableSsid input row, with
        /// read-only Ssid entries before it.
        /// </summary>
        private readonly ObservableCollection<Ssid> whitelistedSSIDs;

        /// <summary>
        /// Pushes service-side settings (Wi-Fi security, trusted SSIDs, crash reports, kill switch,
        /// DNS leak fix) during ApplyChangesImpl.
        /// </summary>
        private readonly ServiceSettingsWriter svcSettingsWriter = new ServiceSettingsWriter();

        private bool isChanged;
        /// <summary>
        /// Drives the Apply button: every change, including false to true or back, calls
        /// OnIsChangedChanged so the command re-evaluates its CanExecute lambda.
        /// </summary>
        public bool IsChanged
        {
            get => isChanged;
            set
            {
                // The pattern here, repeated by the setters below, skips equal values so no
                // notification or change flag is raised for a no-op assignment.
                if (isChanged == value)
                {
                    return;
                }
                isChanged = value;

                OnIsChangedChanged();
                RaisePropertyChanged(nameof(IsChanged));
            }
        }

        private bool closeRequested;
        public bool CloseRequested
        {
            get => closeRequested;
            set
            {
                if (closeRequested == value)
                {
                    return;
                }
                closeRequested = value;
                // Like most setters in this class, it also marks the page as changed;
                // CloseRequested is never set back to false here, so a second Apply or Cancel on
                // the same instance raises no new notification for it.
                IsChanged = true;
                RaisePropertyChanged(nameof(CloseRequested));
            }
        }

        private bool autoWifiSecEnabled;
        public bool AutoWifiSecEnabled
        {
            get => autoWifiSecEnabled;
            set
            {
                if (autoWifiSecEnabled == value)
                {
                    return;
                }
                autoWifiSecEnabled = value;
                IsChanged = true;
                RaisePropertyChanged(nameof(AutoWifiSecEnabled));
            }
        }

        private bool canEnableAutoWifiSec;
        /// <summary>
        /// Set to true by SetState and not changed elsewhere in this class.
        /// </summary>
        public bool CanEnableAutoWifiSec
        {
            get => canEnableAutoWifiSec;
            set
            {
                if (canEnableAutoWifiSec == value)
                {
                    return;
                }
                canEnableAutoWifiSec = value;
                IsChanged = true;
                RaisePropertyChanged(nameof(CanEnableAutoWifiSec));
            }
        }

        private bool trustedWifiNetworksEnabled;
        public bool TrustedWifiNetworksEnabled
        {
            get => trustedWifiNetworksEnabled;
            set
            {
                if (trustedWifiNetworksEnabled == value)
                {
                    return;
                }
                trustedWifiNetworksEnabled = value;
                IsChanged = true;
                RaisePropertyChanged(nameof(TrustedWifiNetworksEnabled));
            }
        }

        private bool canChangeTrustedWiFiNetworks;
        public bool CanChangeTrustedWiFiNetworks
        {
            get => canChangeTrustedWiFiNetworks;
            set
            {
                if (canChangeTrustedWiFiNetworks == value)
                {
                    return;
                }
                canChangeTrustedWiFiNetworks = value;
                IsChanged = true;
                RaisePropertyChanged(nameof(CanChangeTrustedWiFiNetworks));
            }
        }

        private bool autoStartEnabled;
        public bool AutoStartEnabled
        {
            get => autoStartEnabled;
            set
            {
                if (autoStartEnabled == value)
                {
                    return;
                }
                autoStartEnabled = value;
                IsChanged = true;
                RaisePropertyChanged(nameof(AutoStartEnabled));
            }
        }

        private bool startMinimized;
        public bool StartMinimized
        {
            get => startMinimized;
            set
            {
                if (startMinimized == value)
                {
                    return;
                }
                startMinimized = value;
                IsChanged = true;
                RaisePropertyChanged(nameof(StartMinimized));
            }
        }

        private bool killSwitchEnabled;
        public bool KillSwitchEnabled
        {
            get => killSwitchEnabled;
            set
            {
                if (killSwitchEnabled == value)
                {
                    return;
                }
                killSwitchEnabled = value;
                IsChanged = true;
                RaisePropertyChanged(nameof(KillSwitchEnabled));
            }
        }

        private bool canChangeKillSwitch;
        public bool CanChangeKillSwitch
        {
            get => canChangeKillSwitch;
            set
            {
                if (canChangeKillSwitch == value)
                {
                    return;
                }
                canChangeKillSwitch = value;
                IsChanged = true;
                RaisePropertyChanged(nameof(CanChangeKillSwitch));
            }
        }

        private bool isWinServiceAcessible;
        /// <summary>
        /// Filled by SetState from an IsReachable call on the service-config channel.
        /// </summary>
        public bool IsWinServiceAcessible
        {
            get => isWinServiceAcessible;
            set
            {
                if (isWinServiceAcessible == value)
                {
                    return;
                }
                isWinServiceAcessible = value;
                IsChanged = true;
                RaisePropertyChanged(nameof(IsWinServiceAcessible));
            }
        }

        private string killSwitchSvcNotAcessibleText1;
        /// <summary>
        /// Explanatory text whose content SetState picks according to whether the OS passes the
        /// Windows 7 check.
        /// </summary>
        public string KillSwitchSvcNotAcessibleText1
        {
            get => killSwitchSvcNotAcessibleText1;
            set
            {
                if (string.Equals(killSwitchSvcNotAcessibleText1, value, StringComparison.Ordinal))
                {
                    return;
                }
                killSwitchSvcNotAcessibleText1 = value;
                IsChanged = true;
                RaisePropertyChanged(nameof(KillSwitchSvcNotAcessibleText1));
            }
        }

        private string killSwitchSvcNotAcessibleText2;
        public string KillSwitchSvcNotAcessibleText2
        {
            get => killSwitchSvcNotAcessibleText2;
            set
            {
                if (string.Equals(killSwitchSvcNotAcessibleText2, value, StringComparison.Ordinal))
                {
                    return;
                }
                killSwitchSvcNotAcessibleText2 = value;
                IsChanged = true;
                RaisePropertyChanged(nameof(KillSwitchSvcNotAcessibleText2));
            }
        }

        private bool isLocalPrinterConnectionAllowed;
        public bool IsLocalPrinterConnectionAllowed
        {
            get => isLocalPrinterConnectionAllowed;
            set
            {
                if (isLocalPrinterConnectionAllowed == value)
                {
                    return;
                }
                isLocalPrinterConnectionAllowed = value;
                IsChanged = true;
                RaisePropertyChanged(nameof(IsLocalPrinterConnectionAllowed));
            }
        }

        private bool notifyOnConAndDiscon;
        public bool NotifyOnConAndDiscon
        {
            get => notifyOnConAndDiscon;
            set
            {
                if (notifyOnConAndDiscon == value)
                {
                    return;
                }
                notifyOnConAndDiscon = value;
                IsChanged = true;
                RaisePropertyChanged(nameof(NotifyOnConAndDiscon));
            }
        }

        private bool canChangeNotifyOnConAndDiscon;
        public bool CanChangeNotifyOnConAndDiscon
        {
            get => canChangeNotifyOnConAndDiscon;
            set
            {
                if (canChangeNotifyOnConAndDiscon == value)
                {
                    return;
                }
                canChangeNotifyOnConAndDiscon = value;
                IsChanged = true;
                RaisePropertyChanged(nameof(CanChangeNotifyOnConAndDiscon));
            }
        }

        private bool notifyOnReconnect;
        public bool NotifyOnReconnect
        {
            get => notifyOnReconnect;
            set
            {
                if (notifyOnReconnect == value)
                {
                    return;
                }
                notifyOnReconnect = value;
                IsChanged = true;
                RaisePropertyChanged(nameof(NotifyOnReconnect));
            }
        }

        private bool canChangeNotifyOnReconnect;
        public bool CanChangeNotifyOnReconnect
        {
            get => canChangeNotifyOnReconnect;
            set
            {
                if (canChangeNotifyOnReconnect == value)
                {
                    return;
                }
                canChangeNotifyOnReconnect = value;
                IsChanged = true;
                RaisePropertyChanged(nameof(CanChangeNotifyOnReconnect));
            }
        }

        private bool sendCrashReports;
        public bool SendCrashReports
        {
            get => sendCrashReports;
            set
            {
                if (sendCrashReports == value)
                {
                    return;
                }
                sendCrashReports = value;
                IsChanged = true;
                RaisePropertyChanged(nameof(SendCrashReports));
            }
        }

        private bool canChangeSendCrashReports;
        public bool CanChangeSendCrashReports
        {
            get => canChangeSendCrashReports;
            set
            {
                if (canChangeSendCrashReports == value)
                {
                    return;
                }
                canChangeSendCrashReports = value;
                IsChanged = true;
                RaisePropertyChanged(nameof(CanChangeSendCrashReports));
            }
        }

        private int selectedIndex;
        /// <summary>
        /// Index into ProtocolDescriptions; ApplyChangesImpl reads the protocol type at this index,
        /// so it must stay within the collection's range.
        /// </summary>
        public int SelectedIndex
        {
            get => selectedIndex;
            set
            {
                if (selectedIndex == value)
                {
                    return;
                }
                selectedIndex = value;
                IsChanged = true;
                RaisePropertyChanged(nameof(SelectedIndex));
            }
        }

        /// <summary>
        /// Read-only pass-throughs; they raise no change notifications of their own.
        /// </summary>
        public string AppDispNameShort => SkinManager.Default.AppDispNameShort;

        public string CurrentVersion => DorlaTorApp.CurrentVersion;

        public ObservableCollection<ProtocolDescription> ProtocolDescriptions => this.protocolDescritpions;

        public ObservableCollection<Ssid> WhitelistedSSIDs => this.whitelistedSSIDs;

        public RelayCommand ApplyChanges { get; private set; }
        public RelayCommand CancelChanges { get; private set; }
        public RelayCommand OpenKnowledgeBase { get; private set; }
        public RelayCommand OpenSupportTicket { get; private set; }
        public RelayCommand PerformSpeedTest { get; private set; }


        private string checkVersionText;
        /// <summary>
        /// Private setter: changed by the constructor and by CheckVersionImpl, which relies on its
        /// value to know whether a newer version was already found.
        /// </summary>
        public string CheckVersionText
        {
            get => this.checkVersionText;
            private set
            {
                if (string.Equals(this.checkVersionText, value, StringComparison.Ordinal)) return;
                this.checkVersionText = value;
                IsChanged = true;
                RaisePropertyChanged(nameof(CheckVersionText));
            }
        }

        private string checkVersionResultText;
        /// <summary>
        /// Assigning this marks the page as changed, which is why CheckVersionImpl saves and
        /// restores IsChanged around it.
        /// </summary>
        public string CheckVersionResultText
        {
            get => this.checkVersionResultText;
            private set
            {
                if (string.Equals(this.checkVersionResultText, value, StringComparison.Ordinal)) return;
                this.checkVersionResultText = value;
                IsChanged = true;
                RaisePropertyChanged(nameof(CheckVersionResultText));
            }
        }


        private RelayCommand checkVersion;
        public RelayCommand CheckVersion
        {
            get => this.checkVersion;
            private set
            {
                if (Equals(this.checkVersion, value)) return;
                this.checkVersion = value;
                IsChanged = true;
                RaisePropertyChanged(nameof(CheckVersion));
            }
        }

        public RelayCommand AddNewSSID { get; private set; }

        /// <summary>
        /// Generic command so the view can pass the row to remove as the parameter.
        /// </summary>
        public RelayCommand<Ssid> RemoveSSID { get; private set; }

        private bool enableDnsLeakFix;
        public bool EnableDnsLeakFix
        {
            get => enableDnsLeakFix;
            set
            {
                if (enableDnsLeakFix == value)
                {
                    return;
                }
                enableDnsLeakFix = value;
                IsChanged = true;
                RaisePropertyChanged(nameof(EnableDnsLeakFix));
            }
        }

        private bool canChangeDnsLeakFix;
        public bool CanChangeDnsLeakFix
        {
            get => canChangeDnsLeakFix;
            set
            {
                if (canChangeDnsLeakFix == value)
                {
                    return;
                }
                canChangeDnsLeakFix = value;
                IsChanged = true;
                RaisePropertyChanged(nameof(CanChangeDnsLeakFix));
            }
        }

        /// <summary>
        /// Returns Collapsed when IsKnowledgeBaseSectionVisible returns true (empty URL or the one
        /// fixed address it compares against) and Visible in every other case.
        /// </summary>
        public Visibility KnowledgeBaseSectionVisibility
        {
            get
            {
                return IsKnowledgeBaseSectionVisible() ? Visibility.Collapsed : Visibility.Visible;
            }
        }

        private bool connectOnLaunch;
        public bool ConnectOnLaunch
        {
            get => connectOnLaunch;
            set
            {
                if (connectOnLaunch == value)
                {
                    return;
                }
                connectOnLaunch = value;
                IsChanged = true;
                RaisePropertyChanged(nameof(ConnectOnLaunch));
            }
        }

        private bool canChangeConnectOnLaunch;
        public bool CanChangeConnectOnLaunch
        {
            get => canChangeConnectOnLaunch;
            set
            {
                if (canChangeConnectOnLaunch == value)
                {
                    return;
                }
                canChangeConnectOnLaunch = value;
                IsChanged = true;
                RaisePropertyChanged(nameof(CanChangeConnectOnLaunch));
            }
        }

        // ReSharper disable once TooManyDependencies
        public SettingsPageVm()
        {
            // Descriptions must exist before the loop below indexes them, and ApplyChanges must be
            // created before any setter flips IsChanged, because OnIsChangedChanged calls
            // ApplyChanges.RaiseCanExecuteChanged.
            this.protocolDescritpions = CreateDescriptions();
            this.whitelistedSSIDs = new ObservableCollection<Ssid>();
            this.ApplyChanges = new RelayCommand(ApplyChangesImpl, () => IsChanged);
            this.CancelChanges = new RelayCommand(CancelChangesImpl);
            this.OpenKnowledgeBase = new RelayCommand(OpenKnowledgeBaseImpl);
            this.OpenSupportTicket = new RelayCommand(OpenSupportTicketImpl);
            this.PerformSpeedTest = new RelayCommand(PerformSpeedTestImpl);
            this.AddNewSSID = new RelayCommand(AddNewSsidImpl);
            // Removal marks the page changed; the CanExecute predicate rejects null and the
            // trailing EditableSsid row, so the input row cannot be removed.
            this.RemoveSSID = new RelayCommand<Ssid>((ssid) =>
                {
                    this.whitelistedSSIDs.Remove(ssid);
                    this.IsChanged = true;
                },
                ssid => (ssid != null && !(ssid is EditableSsid))
            );
            // This assignment already sets IsChanged to true; SetState clears it again at its end.
            this.CheckVersionText = SettingsPageVm.checkForUpdates;
            this.CheckVersion = new RelayCommand(CheckVersionImpl);
            // Picks the index whose protocol type matches the profile; if several match, the last
            // wins, and if none matches SelectedIndex keeps its default of 0.
            for (int i = 0; i < this.protocolDescritpions.Count; i++)
            {
                if (this.protocolDescritpions[i].ProtocolType == settings.ProtocolType)
                {
                    this.SelectedIndex = i;
                }
            }
            SetState();
        }

        // ReSharper disable once TooManyDeclarations
        private void SetState()
        {
            // A null result from the trusted-SSID call becomes an empty array, so the list then
            // holds only the input row.
            var whitelistedSsids = Wcf.InvokeWcfThenClose<IWifiSvc, string[]>(Wcf.CreateNamedPipesChannel<IWifiSvc>(null),
                x => x.GetTrustedSsids()) ?? new string[0];
            SetWhitelistedSsids(from s in whitelistedSsids select (Ssid)s);
            // All Can* flags are enabled unconditionally here.
            this.CanEnableAutoWifiSec = true;
            this.CanChangeNotifyOnConAndDiscon = true;
            this.CanChangeNotifyOnReconnect = true;
            this.CanChangeKillSwitch = true;
            this.CanChangeDnsLeakFix = true;
            this.CanChangeSendCrashReports = true;
            this.CanChangeConnectOnLaunch = true;
            this.CanChangeTrustedWiFiNetworks = true;
            // Opens a fresh channel for each call; InvokeWcfThenClose closes it afterwards.
            this.IsWinServiceAcessible = Wcf.InvokeWcfThenClose<IServiceConfigSvc, bool>(
                Wcf.CreateNamedPipesChannel<IServiceConfigSvc>(null),
                k => k.IsReachable());

            // Both Wi-Fi flags are read over one channel inside a single call.
            Wcf.InvokeWcfThenClose<IWifiSvc>(Wcf.CreateNamedPipesChannel<IWifiSvc>(null), s =>
            {
                this.AutoWifiSecEnabled = s.CheckWifiNotificationsEnabled();
                this.TrustedWifiNetworksEnabled = s.CheckTrustedSsidsEnabled();
            });
            this.AutoStartEnabled = this.settings.AutoStart;
            this.ConnectOnLaunch = this.settings.ConnectOnLaunch;
            this.StartMinimized = this.settings.StartMinimized;
            // On Windows 7 or later, a null KillSwitchSettings reply maps both flags to false
            // through the ?. and == true checks; the texts set here are the ones shown if the
            // service is not reachable.
            if (WinVersions.IsWin7OrHigher())
            {
                KillSwitchSettings killSwitchSettings = Wcf.InvokeWcfThenClose<IServiceConfigSvc, KillSwitchSettings>(svc => svc.GetKillSwitchSettings(), null);
                this.KillSwitchEnabled = killSwitchSettings?.IsKillSwitchEnabled == true;
                this.IsLocalPrinterConnectionAllowed = killSwitchSettings?.IsLocalPrinterConnectionAllowed == true;
                this.KillSwitchSvcNotAcessibleText1 = "Unfortunately Kill Switch feature is not available.";
                this.KillSwitchSvcNotAcessibleText2 =
                    $"Please try to reinstall {SkinManager.Default.AppDispNameShort} app to fix it.";
            }
            else
            {
                // Only KillSwitchEnabled is cleared here; IsLocalPrinterConnectionAllowed keeps
                // its previous value.
                this.KillSwitchEnabled = false;
                this.KillSwitchSvcNotAcessibleText1 = "Unfortunately, the 'Kill Switch' feature is not available on your system.";
                this.KillSwitchSvcNotAcessibleText2 = "It is only available from Windows 7";
            }
            this.NotifyOnConAndDiscon = this.settings.NotifyOnConAndDiscon;
            this.NotifyOnReconnect = this.settings.NotifyOnReconnect;
            this.SendCrashReports = this.settings.SendCrashReports;
            this.EnableDnsLeakFix = Wcf.InvokeWcfThenClose<IServiceConfigSvc, bool>(svc => svc.IsDnsLeakFixEnabled(), null);
            // Must come last: every assignment above goes through setters that set IsChanged, so
            // without this reset the page would open with Apply already enabled.
            this.IsChanged = false;
        }

        /// <summary>
        /// Can be called from any thread; off the UI thread it re-queues itself on the dispatcher
        /// with the same sequence and returns at once, because the bound ObservableCollection must
        /// be changed on the UI thread.
        /// </summary>
        private void SetWhitelistedSsids(IEnumerable<Ssid> ssids)
        {
            var dispatcher = WpfApplication.Current.Dispatcher;
            if (!dispatcher.CheckAccess())
            {
                dispatcher.BeginInvoke(new Action<IEnumerable<Ssid>>(SetWhitelistedSsids), ssids);
                return;
            }

            // Rebuilds the list from scratch and appends one new EditableSsid at the end,
            // subscribing to it so typed values are turned into read-only entries.
            this.whitelistedSSIDs.Clear();
            foreach (var ssid in ssids)
            {
                this.whitelistedSSIDs.Add(ssid);
            }

            var editableSsid = new EditableSsid();
            editableSsid.PropertyChanged += this.EditableSsidOnPropertyChanged;
            this.whitelistedSSIDs.Add(editableSsid);
        }

        /// <summary>
        /// Reacts only to Value changes with non-blank text. It inserts the text as a read-only
        /// entry before the input row, flags a change, then clears the input. Clearing raises
        /// PropertyChanged again, but the blank check returns early, so it does not recurse.
        /// </summary>
        private void EditableSsidOnPropertyChanged(object sender, PropertyChangedEventArgs propertyChangedEventArgs)
        {
            if (propertyChangedEventArgs.PropertyName != nameof(Ssid.Value)) return;
            var ssid = (Ssid) sender;
            if (string.IsNullOrWhiteSpace(ssid.Value)) return;
            this.AddReadonlySsid(ssid.Value);
            this.IsChanged = true;
            ssid.Value = string.Empty;
        }

        /// <summary>
        /// Public hook from the IsChanged setter; it makes bound buttons re-query ApplyChanges'
        /// CanExecute, which returns IsChanged.
        /// </summary>
        public void OnIsChangedChanged()
        {
            this.ApplyChanges.RaiseCanExecuteChanged();
        }

        private void OpenKnowledgeBaseImpl()
        {
            Browser.OpenUrl(WebApi.AppConfig.KnowledgeBaseUrl);
        }

        private void OpenSupportTicketImpl()
        {
            // Starts the shell handler for the support mailto target from Utils.
            Process.Start(Utils.MailtoSupport);
        }

        private void PerformSpeedTestImpl()
        {
            Browser.OpenUrl(@"http://www.speedtest.net");
        }

        /// <summary>
        /// Opens a modal picker owned by the settings window. Single() throws unless exactly one
        /// SettingsWindow is open. Only a true dialog result with a non-blank selected name adds an
        /// entry.
        /// </summary>
        private void AddNewSsidImpl()
        {
            var viewModel = new WifiNetworksVm();
            var ow = new WifiNetworksSelectionWindow
            {
                DataContext = viewModel,
                Owner = WpfApplication.Current.Windows.OfType<SettingsWindow>().Single()
            };
            var result = ow.ShowDialog();
            if (result == true && !string.IsNullOrWhiteSpace(viewModel.SelectedWifiName))
            {
                this.AddReadonlySsid(viewModel.SelectedWifiName);
                this.IsChanged = true;
            }
        }

        /// <summary>
        /// Two-step command. Each call first fetches the app config; on failure it logs, shows the
        /// failure text and returns. If the label is still the initial one, it compares versions:
        /// for example latest "2.5.0" against current 2.4.1 sets the label to "Download 2.5.0",
        /// while an equal or older version shows the up-to-date message. Any later call, with the
        /// label no longer initial, opens the download link.
        /// </summary>
        private void CheckVersionImpl()
        {
            IAppConfig ac = null;
            try
            {
                // ReSharper disable once RedundantCast
                ac = (IAppConfig)
                    WebApi.NewApiClient().GetAppConfig();
            }
            catch (Exception exception)
            {
                Logger.Warn(exception, "Unexpected exception while checking for a new version.");

                // Keeps the Apply state as it was, since the result text setter would otherwise
                // mark the page changed.
                var isChanged = this.IsChanged;
                this.CheckVersionResultText = checkForUpdatesFailedText;
                // Reset the state of IsChanged to whatever it was before
                this.IsChanged = isChanged;

                return;
            }
            if (this.CheckVersionText == checkForUpdates)
            {
                if (new Version(ac.LatestVersion) > WpfApplication.Current.Context.CurrentAppVersion)
                {
                    this.CheckVersionText = "Download " + ac.LatestVersion;
                }
                else
                {
                    var isChanged = this.IsChanged;
                    this.CheckVersionResultText = "You are using the latest version";
                    // Reset the state of IsChanged to whatever it was before
                    this.IsChanged = isChanged;
                }
            }
            else
            {
                Browser.OpenUrl(ac.LatestVersionDownloadLink);
            }
        }

        /// <summary>
        /// Order of writes: autostart first, guarded because setting it can throw; the failure is
        /// logged and reported through the main page's custom error, and the remaining settings are
        /// still applied. Profile fields and service settings follow, then a single Save, then
        /// close is requested and other components are notified.
        /// </summary>
        public void ApplyChangesImpl()
        {
            try
            {
                this.settings.AutoStart = this.AutoStartEnabled;
            }
            catch (Exception e)
            {
                Logger.Error("Failed to set Autostart", e);
                WpfApplication.Current.Context.MainPageVm.ShowCustomError(
                    new CustomErrorMessage
                    {
                        Title = "Failed to change Autostart setting. ",
                        Message =
                            $"Please make sure {SkinManager.Default.AppDispNameShort} has enough permissions to edit registry, and is not blocked by Antivirus."
                    });
            }
            this.settings.ConnectOnLaunch = this.ConnectOnLaunch;
            // The writer's return value replaces the user's choice, so the checkbox shows what the
            // writer reports.
            var autoWifiSecEnabled = this.svcSettingsWriter.SetAutoWifiSecurity(this.AutoWifiSecEnabled);
            this.AutoWifiSecEnabled = autoWifiSecEnabled;

            // Drops blank values, which normally removes the trailing input row since its Value is
            // cleared after each entry.
            var whitelistedSsids = this.whitelistedSSIDs.Where(ssid => !string.IsNullOrWhiteSpace(ssid.Value)).Select(ssid => ssid.Value).ToArray();
            this.svcSettingsWriter.SetTrustedSsids(whitelistedSsids, this.TrustedWifiNetworksEnabled);
            this.settings.StartMinimized = this.StartMinimized;
            this.settings.ProtocolType = this.protocolDescritpions[this.SelectedIndex].ProtocolType;
            this.settings.NotifyOnConAndDiscon = this.NotifyOnConAndDiscon;
            this.settings.NotifyOnReconnect = this.NotifyOnReconnect;
            this.settings.SendCrashReports = this.SendCrashReports;
            this.svcSettingsWriter.SetSendCrashReports(SendCrashReports);

            this.svcSettingsWriter.SetKillSwitchSettings(this.KillSwitchEnabled, this.IsLocalPrinterConnectionAllowed);

            this.svcSettingsWriter.SetDnsLeakFix(this.EnableDnsLeakFix);

            Settings.current.Save();
            this.IsChanged = false;
            // CloseRequested's setter sets IsChanged again as part of its common setter pattern.
            this.CloseRequested = true;

            MessengerInstance.Send(new SettingsChangedByUserMessage());
        }

        /// <summary>
        /// Discards nothing explicitly: edited values stay on this instance, and only the change
        /// flag and close request are set.
        /// </summary>
        private void CancelChangesImpl()
        {
            this.IsChanged = false;
            this.CloseRequested = true;
        }

        /// <summary>
        /// Builds four entries and inserts IKEv2 at position 2 when Utils.IKEv2Supported is true,
        /// then sorts by failover order.
        /// </summary>
        private static ObservableCollection<ProtocolDescription> CreateDescriptions()
        {
            var prts = new List<ProtocolDescription>
            {
                new ProtocolDescription
                {
                    ProtocolType = ProtocolType.BEST_AVAILABLE,
                    Description =
                        @"Connects to the best protocol among the ones listed below. Can fallback to other protocols."
                },
                new ProtocolDescription
                {
                    ProtocolType = ProtocolType.OPENVPN,
                    Description =
                        @"Recommended - OpenVPN is the recommended protocol of choice. Highest performance for maximum security and speed."
                },
                new ProtocolDescription
                {
                    ProtocolType = ProtocolType.PPTP,
                    Description =
                        @"PPTP is a fast and simple protocol. Decent speeds, and may have unstable connections. Less secure than other VPN protocols."
                },
                new ProtocolDescription
                {
                    ProtocolType = ProtocolType.L2TP,
                    Description =
                        @"L2TP is a good option if OpenVPN isn’t available. Has lower speeds than other protocols, but is highly secure."
                }
            };

            if (Utils.IKEv2Supported)
            {
                prts.Insert(2, new ProtocolDescription
                {
                    ProtocolType = ProtocolType.IKEv2,
                    Description =
                        @"IKEv2 is faster and more secure than PPTP and L2TP. Considered to be a very reliable and stable VPN protocol."
                });
            }

            // Failover connection types mapped to protocol types; a protocol's position here
            // becomes its sort key.
            var failoverOrder = ProtocolsFailoverOrder.GetConnectionTypesInFailoverOrder().Select(ProtocolTypesLookup.GetProtocolTypeByConnectionType).ToArray();
            // BEST_AVAILABLE gets -1 so it always sorts first; protocols absent from the failover
            // order get Int32.MaxValue and sort last. With failover order IKEv2, OPENVPN, L2TP,
            // the keys are -1, 1, 0, MaxValue (PPTP), 2, giving BEST_AVAILABLE, IKEv2, OPENVPN,
            // L2TP, PPTP.
            Func<ProtocolType, int> order = (pt) =>
            {
                if (pt == ProtocolType.BEST_AVAILABLE) return -1;
                var index = Array.IndexOf(failoverOrder, pt);
                return index != -1 ? index : Int32.MaxValue;
            };

            // OrderBy is a stable sort, so entries with equal keys keep their list order.
            return new ObservableCollection<ProtocolDescription>(prts.OrderBy(d => order(d.ProtocolType)));
        }

        /// <summary>
        /// Inserts just before the last element so the input row stays last; for example, with A, B
        /// and the input row (Count 3), the new entry goes to index 2. This relies on the input row
        /// already being in the list.
        /// </summary>
        private void AddReadonlySsid(string ssid)
        {
            this.whitelistedSSIDs.Insert(this.whitelistedSSIDs.Count - 1, new Ssid
            {
                Value = ssid
            });
        }

        /// <summary>
        /// True when the configured knowledge base URL is null or empty, or equals one fixed
        /// address compared ordinally.
        /// </summary>
        private bool IsKnowledgeBaseSectionVisible()
        {
            var baseUrl = WebApi.AppConfig.KnowledgeBaseUrl;
            return string.IsNullOrEmpty(baseUrl) || string.Equals(baseUrl, @"https://www.vendor.example", StringComparison.Ordinal);
        }
    }
}
