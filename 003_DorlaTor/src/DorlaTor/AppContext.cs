/*
 * Holds app-wide runtime state for the signed-in session. FetchRemoteSettings, often started
 * through FetchRemoteSettingsAsync on the thread pool, loads the app config and geo-IP info, picks
 * the accessible domain, and then sets an event that AccessibleDomain and WaitForRemoteSettings
 * block on. The constructor records first-run and previous-version data, which InitialPage uses to
 * choose between the welcome and login pages. After login, CreateMainPageVmAndItsContext stores
 * the user and API client, pushes runtime settings to the service over WCF, loads VPN locations
 * and builds MainPageVm. GetOrCreateInstallationId and CreateMainPageVmAndItsContext read
 * GeoIpInfo, so a remote settings fetch has to run before them.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Net;
using System.Net.Cache;
using System.Reflection;
using System.Threading;
using GalaSoft.MvvmLight.Messaging;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using DorlaTor.Core;
using DorlaTor.Core.Extensions;
using DorlaTor.Core.WebApiForLorrevex;
using DorlaTor.Core.WebApiInterface;
using DorlaTor.Core.InterProcCommunication;
using DorlaTor.Messages;
using DorlaTor.SkinManagement;
using DorlaTor.Misc;
using DorlaTor.ViewModel;
using DorlaTor.Views;
using NLog;

namespace DorlaTor
{
    public class AppContext
    {
        /// <summary>
        /// Set in FetchRemoteSettings' finally block, so waiters wake even when the fetch fails. It
        /// is never reset, so after the first fetch every wait returns at once.
        /// </summary>
        private readonly ManualResetEvent remoteSettingsFetchedEvent = new ManualResetEvent(false);
		private readonly ImagesCache imagesCache = new ImagesCache();
		/// <summary>
		/// Starts signaled. SignOut resets it and sets it again once its background logout task
		/// ends.
		/// </summary>
		public ManualResetEventSlim LoginAllowedEvent { get; } = new ManualResetEventSlim(true);
		private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Static, so it is read from Settings.current once and shared by every instance.
        /// </summary>
        private static readonly Profile settings = Settings.current.GetAppProfile();
        private LorrevexWebApiUser _user;
        private LorrevexWebApiClient _apiClient;
        private string accessibleDomain;

        public string AccessibleDomain
        {
            get
            {
                // Blocks until the first fetch ends; if that fetch threw before the domain was
                // resolved, this returns null.
                remoteSettingsFetchedEvent.WaitOne();
                return accessibleDomain;
            }
        }

        public GeoIpInfo GeoIpInfo { get; private set; }

        public bool IsFirstSession { get; private set; }

        public CommandLineLogin CommandLineLogin { get; set; }

        public virtual Version CurrentAppVersion { get { return Assembly.GetEntryAssembly().GetName().Version; } }

        private bool IsNoWelcomeFlagSet
        {
            get
            {
                try
                {
                    // Only the string "1" counts as set. A missing value or a different string
                    // gives false, and a non-string value makes the cast throw, which is caught
                    // and also gives false.
                    var val = (string) Registry.GetValue("HKEY_LOCAL_MACHINE\\SOFTWARE\\" + DorlaTorApp.ExeName, "nowelcome", string.Empty);
                    return "1".Equals(val);
                }
                catch (Exception e)
                {
                    Logger.Error(e, "Unexpected exception while trying to read nowelcome flag from the registry.");
                    return false;
                }
            }
        }

        public Version PreviousLaunchVersion { get; private set; }
        
        public Uri InitialPage
        {
            get
            {
                // Major versions are compared, so moving from 4.x to 5.x shows the welcome page,
                // while moving from 5.0.1 to 5.0.2 goes straight to login.
                if (!IsNoWelcomeFlagSet && (IsFirstSession || CurrentAppVersion.Major > PreviousLaunchVersion.Major))
                {
                    Logger.Info("First run of the new major app version. Previous version: {0}, new version {1}", PreviousLaunchVersion, CurrentAppVersion);
                    return new Uri("/Views/WelcomePage.xaml", UriKind.Relative);
                }

                return new Uri("/Views/LoginPage.xaml", UriKind.Relative);
            }
        }

        public AppContext()
        {
            // The flag is cleared and saved at once, so only this run reports IsFirstSession.
            if (settings.IsFirstStart) {
                IsFirstSession = true;
                settings.IsFirstStart = false;
                Settings.current.Save();
            }
            this.PreviousLaunchVersion = settings.PreviousLaunchVersion;
            if (this.PreviousLaunchVersion < new Version("5.0.1.2"))
            {
                // Fix issue with loading non-updated configs after previous upgrade.
                settings.VpnConfigsUpdatedAt = DateTime.MinValue;
            }
            // The profile now holds the current version but is not saved here. The
            // PreviousLaunchVersion property keeps the old value, which InitialPage still needs.
            settings.PreviousLaunchVersion = this.CurrentAppVersion;
        }

        public MainPageVm MainPageVm { get; internal set; }

        public ImagesCache ImagesCache { get { return imagesCache; } }

        public bool RemoteSettingsValid { get; set; }

        public bool CancelAutoSignIn { get; set; }

        public VpnLocations VpnLocations { get; set; }
        
        #region Remote settings (geoip info, images)
        
		public void WaitForRemoteSettings()
		{
			remoteSettingsFetchedEvent.WaitOne();
		}

        /// <summary>
        /// Failures are only logged and mark the settings invalid. The event is still set by
        /// FetchRemoteSettings' finally block, so waiters do not hang.
        /// </summary>
        public void FetchRemoteSettingsAsync()
        {
            ThreadPool.QueueUserWorkItem(state =>
            {
                try
                {
                    FetchRemoteSettings();
                }
                catch (Exception ex)
                {
                    Logger.ErrorException("Failed to fetch remote settings.", ex);
					RemoteSettingsValid = false;
                }
            });
        }

        /// <summary>
        /// Each step feeds the next: the app config supplies the geo-IP URL, the geo-IP result
        /// supplies the country code, and the country code picks the domain. RemoteSettingsValid
        /// becomes true only if all three succeed; otherwise the exception reaches the caller after
        /// the event is set.
        /// </summary>
        public void FetchRemoteSettings()
        {
            Logger.Info("Fetching remote settings: app config, geoip.");
            try {
 				var appConfig = WebApi.NewApiClient().GetAppConfig();
				GeoIpInfo = GetGeoIp(appConfig.PublicIPInfoUrl);
				accessibleDomain = appConfig.GetDomain(GeoIpInfo.CountryCode);
                RemoteSettingsValid = true;
            }
            finally {
                remoteSettingsFetchedEvent.Set();
            }
        }

        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        private static GeoIpInfo GetGeoIp(Uri url)
        {
            // Written either by a successful attempt or by the fallback handler.
            GeoIpInfo ip = null;

            Retries.InvokeWithTryCatch<Exception>(Retries.WithRetries(
                retryIndex =>
                {
                    var request = (HttpWebRequest)WebRequest.Create(url);

                    // NoCacheNoStore makes each attempt go to the network instead of reusing a
                    // cached reply.
                    request.CachePolicy = new RequestCachePolicy(RequestCacheLevel.NoCacheNoStore);

                    Logger.Info("Sending request (attempt {2}): {0} {1}", url, request.Method, retryIndex);
                    var response = (HttpWebResponse)request.GetResponse();
                    using (response)
                    {
                        using (var stream = response.GetResponseStream())
                        {
                            using (var jsonTextReader = new JsonTextReader(new StreamReader(stream)))
                            {
                                var serializer = JsonSerializer.CreateDefault();
                                ip = serializer.Deserialize<GeoIpInfo>(jsonTextReader);
                                // Each successful reply is stored as JSON in the profile so the
                                // failure handler below can fall back to it.
                                settings.LatestGeoIpInfo = JsonConvert.SerializeObject(ip);
                                Logger.Trace(() => $"Received response: {response.ResponseUri} {settings.LatestGeoIpInfo} | Headers: {response.Headers.ToLine()}");
                            }
                        }
                    }
                    
                }, retries: 2), ex =>
                {
                    Logger.ErrorException(ex.Message, ex);
                    // The handler returns true only when a stored GeoIpInfo could be loaded, and
                    // false otherwise.
                    ip = JsonConvert.DeserializeObject<GeoIpInfo>(settings.LatestGeoIpInfo);
                    if (ip != null) {
                        Logger.Info("Using latest known GeoIpInfo: " + settings.LatestGeoIpInfo);
                        return true;
                    }
                    return false;
                });

            return ip;
        }
#endregion

        /// <summary>
        /// A missing VpnConfigsUpdatedAt maps to DateTime.MinValue. The method is passed as a
        /// delegate, so the cache reads the current value each time it calls it.
        /// </summary>
        private static DateTime GetConfigsUpdateTime()
        {
            return WebApi.AppConfig.VpnConfigsUpdatedAt ?? DateTime.MinValue;
        }

        public VpnConfigsCache CreateVpnConfigsCache(string username)
        {
			return new VpnConfigsCache(username, settings, imagesCache, GetConfigsUpdateTime);
        }

        /// <summary>
        /// A new id is created on the first session, or when none is stored. The registry id is
        /// preferred, with a new GUID as the fallback; it is registered with the client and then
        /// saved. On a first session, any previously stored id is replaced.
        /// </summary>
        public string GetOrCreateInstallationId(IWebApiClient webApiClient) {
            // Only the LorrevexWebApiClient supports installations; other clients get null.
            if (!(webApiClient is LorrevexWebApiClient client))
                return null;

            var profile = Settings.current.GetLoginProfile();
            var stubInstallationId = profile.WebApiInstallationId;
            if (IsFirstSession || string.IsNullOrWhiteSpace(stubInstallationId)) {
                var installationId = Utils.GetInstallationIdFromRegistry() ?? Guid.NewGuid().ToString();
                client.CreateInstallation(installationId, GeoIpInfo, CurrentAppVersion.ToString(), SkinManager.Default.AppDispNameShort);
                profile.WebApiInstallationId = installationId;
                Settings.current.Save();
            }
            
            return profile.WebApiInstallationId;
        }

        /// <summary>
        /// The order matters: UpdateVpnLocations reads _user and _apiClient, so both must be
        /// assigned first. MainPageVm is created last, from the freshly built VpnLocations and the
        /// current user.
        /// </summary>
        public void CreateMainPageVmAndItsContext(LorrevexWebApiUser user, LorrevexWebApiClient webApiClient) {
            this._user = user;
            WebApi.CurrentUser = (IWebApiUser)user ?? new UnauthenticatedUser();
            _apiClient = webApiClient;
            var smartWidgetData = (SmartWidgetData) webApiClient.GetSmartWidgetData(user.AuthDetails);
            var appConf = WebApi.AppConfig;
            // Notify service about new runtime settings obtained.
            Wcf.InvokeWcfThenClose<IServiceConfigSvc>(svc => svc.SetRuntimeSettings(appConf));
            UpdateVpnLocations();
            // This local value is used only in the log line; the accessibleDomain field keeps the
            // value set by FetchRemoteSettings.
            var accessibleDomain = appConf.GetDomain(GeoIpInfo.CountryCode);
            Logger.Info("App context ready. Ip:{0}, Country Code: {1}, Region: {2}, Domain name: {3}", GeoIpInfo.Ip, GeoIpInfo.CountryCode, GeoIpInfo.GetRegion(), accessibleDomain);
            System.Threading.Tasks.Task.Run(() => Messenger.Default.Send(new AppContextReadyMessage()));
            MainPageVm = new MainPageVm(VpnLocations, WebApi.CurrentUser) { SmartWidgetData = smartWidgetData };
        }
        
        /// <summary>
        /// Needs _user and _apiClient from CreateMainPageVmAndItsContext. It fetches configs,
        /// caches them for this user, rebuilds VpnLocations, then sends the OpenVPN configs to the
        /// service.
        /// </summary>
        public void UpdateVpnLocations()
        {
			var configsCache = this.CreateVpnConfigsCache(this._user.Username);
			var vpnConfigs = _apiClient.GetVpnConfigs(this._user.AuthDetails, null);
			// On successful retrieval, store fresh configs in the user cache:
			configsCache.UpdateCachedConfigs(vpnConfigs, true);

			VpnLocations = new VpnLocations(WebApi.AppConfig, vpnConfigs, GeoIpInfo);
			// The service builds the locations' OpenVPN config files from their own configs.
			Wcf.InvokeWcfThenClose<IServiceConfigSvc>(svc => svc.CacheOpenVpnConfigs(VpnLocations.GetOpenVpnConfigsToCache(_user.Username, GetConfigsUpdateTime())));
        }
    }
}
