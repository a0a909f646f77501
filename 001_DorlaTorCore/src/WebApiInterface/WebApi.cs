using System;
using System.Security.Cryptography;
using System.Web;
using Newtonsoft.Json;
using DorlaTor.Core.WebApiForSmb;
using DorlaTor.Core.InterProcessCommunication;

namespace DorlaTor.Core.WebApiInterface
{
    static public class WebApi
    {
        public static event EventHandler CurrentConfigChanged;

        /// <summary>
        /// Parsed again on every read; a missing or malformed "WebApi.Host" setting throws here.
        /// </summary>
        public static Uri Host => new Uri(ConfigurationManager.AppSettings["WebApi.Host"]);
        /// <summary>
        /// The format setting gets "static" in place of its placeholder, then "/api/files/" is
        /// appended.
        /// </summary>
        public static string StaticFilesUrl { get => string.Format(ConfigurationManager.AppSettings["WebApi.OriginFormat"], "static") + "/api/files/"; }
        static IAppConfig _appConfig;
        /// <summary>
        /// Every assignment raises CurrentConfigChanged, even when the same value is set again.
        /// </summary>
        public static IAppConfig AppConfig { get => _appConfig; set {
                _appConfig = value;
                Event.RaiseEvent(null, CurrentConfigChanged, null);
            }
        }
        public static string UserId { get; set; }
        public static string DeviceId { get; set; }
        public static string AgentConfigEndpointUrl { get; set; }
        public static int? AgentConfigCheckInterval { get; set; }
        public static IWebApiUser CurrentUser { get; set; }
        public static DateTime PrivateConfigsLastUpdatedAt { get => SmbWebApiClient.PrivateConfigsLastUpdatedAt; }

        public static IWebApiClient NewApiClient()
        {
            return NewSmbWebApiClient();
        }

        /// <summary>
        /// Copies the current static values, so later changes to them do not reach clients already
        /// created.
        /// </summary>
        public static SmbWebApiClient NewSmbWebApiClient(IEventReportingSvc eventReportingSvc = default)
        {
            var result = new SmbWebApiClient(eventReportingSvc)
            {
                Host = Host,
                UserId = UserId,
                DeviceId = DeviceId
            };

            // Endpoint and interval overrides apply only when set, otherwise the client keeps its
            // own defaults.
            if (!String.IsNullOrEmpty(AgentConfigEndpointUrl))
            {
                result.AgentConfigEndpointUrl = AgentConfigEndpointUrl;
            }

            if (AgentConfigCheckInterval.HasValue)
            {
                result.AgentConfigCheckInterval = AgentConfigCheckInterval;
            }

            return result;
        }

    }
}
