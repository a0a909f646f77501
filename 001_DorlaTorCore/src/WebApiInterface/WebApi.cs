/*
 * Static holder for web API state shared across the app. It holds host settings read from app
 * config on each access, the current user and device identifiers, and the app config, whose setter
 * raises CurrentConfigChanged. Clients are built on demand from the current host.
 */
using System;
using System.Configuration;
using System.Security.Cryptography;
using System.Web;
using Newtonsoft.Json;
using DorlaTor.Core.WebApiForLorrevex;

namespace DorlaTor.Core.WebApiInterface
{
    static public class WebApi
    {
        public static event EventHandler CurrentConfigChanged;

        /// <summary>
        /// The setting is parsed again on every read, so a missing or malformed "WebApi.Host"
        /// setting throws here rather than at startup.
        /// </summary>
        public static Uri Host => new Uri(ConfigurationManager.AppSettings["WebApi.Host"]);
        public static string StaticFilesUrl { get => string.Format(ConfigurationManager.AppSettings["WebApi.OriginFormat"], "static") + "/api/files/"; }
        static IAppConfig _appConfig;
        public static IAppConfig AppConfig { get => _appConfig; set {
                _appConfig = value;
                // Raised after the field is assigned, so handlers that read AppConfig see the new
                // value; it is raised even when the same value is set again.
                Event.RaiseEvent(null, CurrentConfigChanged, null);
            }
        }
        public static string UserId { get; set; }
        public static string DeviceId { get; set; }
        public static string AgentConfigEndpointUrl { get; set; }
        public static int? AgentConfigCheckInterval { get; set; }
        public static IWebApiUser CurrentUser { get; set; }

        public static IWebApiClient NewApiClient()
        {
            return NewLorrevexWebApiClient();
        }

        /// <summary>
        /// A client for the current user, sending to the host the "WebApi.Host" setting names now.
        /// </summary>
        public static LorrevexWebApiClient NewLorrevexWebApiClient()
        {
            return new LorrevexWebApiClient
            {
                Host = Host
            };
        }

    }
}
