/*
 * Builds analytics events and serializes them into a Snowplow tracker payload. Static Build*
 * factories set the tag, event name, local time and an optional Context dictionary, and the With*
 * extensions mutate that same instance and return it for chaining. Reading JsonObject assembles a
 * payload_data envelope whose ue_px and cx fields carry the base64 UTF-8 JSON from
 * UnstructuredEventData and ContextsData. Each read of these properties rebuilds the JSON and
 * draws fresh random GUIDs, so two reads of one event never give identical output. The small
 * classes at the end only give the JSON its field names.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using Newtonsoft.Json;
using NLog;
using DorlaTor.Core.Services.Contracts;

namespace DorlaTor.Core.Snowplow
{
    public class SnowplowEvent
    {
        /// <summary>
        /// UnstructuredEventData writes each event's JSON to this logger at Debug level.
        /// </summary>
        private static readonly Logger _logger = LogManager.GetLogger("snowplow");
        /// <summary>
        /// Sent as the tracker protocol "p" (platform) field.
        /// </summary>
        public const string PLATFORM = "pc";
        /// <summary>
        /// Tracker protocol "e" value for an unstructured event, whose body then travels in ue_px.
        /// </summary>
        public const string UNSTRUCTURED_EVENT = "ue";
        
        /// <summary>
        /// Tag values go into the "tag" property of the event body.
        /// </summary>
        public const string TAG_SYSTEM ="System";
        public const string TAG_NETWORK ="Networks";
        public const string TAG_SDP ="Sdp";
        public const string CATEGORY_SETTINGS_GENERAL ="General Settings";
        public const string CATEGORY_SETTINGS_PROTOCOLS="Protocols Settings";
        public const string CATEGORY_SETTINGS_NETWORK="Network Settings";

        public const string TAG_SIGN_IN ="Sign In";
        public const string TAG_SIGN_UP ="Sign Up";
        public const string TAG_LOGIN ="Login";
        public const string TAG_TROUBLESHOOTING ="Login";
        public const string TAG_KNOWLEDGEBASE ="Knowledge Base";
        public const string TAG_CHAT ="Chat";
        public const string TAG_TRAFFIC ="Traffic";

        /// <summary>
        /// Event names are pipe-separated segments sent as "event_name"; callers pass them to the
        /// Build* factories.
        /// </summary>
        public const string WORKSPACE_LAUNCH ="workspace|launch";
        public const string AUTH_SUCCESS ="workspace|web_auth_success";

        public const string DEVICE_REGISTER ="device|register";
        public const string DEVICE_REGISTER_SUCCESS="device|register_success";
        public const string DEVICE_REGISTER_FAIL="device|register_failed";

        public const string SDP_LOGIN_ATTEMPT ="sdp|login";
        public const string SDP_LOGIN_SUCCESS="sdp|login_success";
        public const string SDP_LOGIN_FAILED="sdp|login_failed";
        public const string SDP_SOCKET_DROPPED="sdp|socket|dropped";
        public const string SDP_SERVICE_CONNECTION_ERROR="sdp|service_connection_error";
        public const string SDP_CHANNEL_ERROR = "sdp|channel|error";
        public const string SDP_CHANNEL_CLOSE = "sdp|channel|close";
        public const string SDP_SESSION_TIMEOUT = "sdp|session|timeout|";

        public const string NETWORK_CONNECT_ATTEMPT_USER="network|connect_user_initiated";
        public const string NETWORK_CONNECT_ATTEMPT_APP="network|connect_app_initiated";
        public const string NETWORK_CONNECT_SUCCESS="network|connect|success";
        public const string NETWORK_CHOOSE_NETWORK ="network|choose_network";
        public const string NETWORK_DISCONNECT_CLICK="network|disconnect_user_initiated";
        public const string NETWORK_DISCONNECT_APP="network|disconnect_app_initiated";
        public const string NETWORK_CONNECT_FAILED="network|connect_failure";
        public const string NETWORK_PING="network|ping";
        public const string NETWORK_FEEDBACK="network|feedback";

        public const string SYSTEM_SLEEP="system|sleep";
        public const string SYSTEM_AWAKE="system|awake";

        public const string WORKSPACE_LOGOUT = "workspace|logout";

        public const string SETTINGS_RUN_ON_STARTUP_ENABLED="settings|general|enable_auto_launch";
        public const string SETTINGS_RUN_ON_STARTUP_DISABLED="settings|general|disable_auto_launch";
        public const string SETTINGS_START_MINIMIZED_ENABLED="settings|general|enable_start_minimized";
        public const string SETTINGS_START_MINIMIZED_DISABLED="settings|general|disable_start_minimized";
        public const string SETTINGS_CONNECT_ON_LAUNCH_ENABLED="settings|general|enable_connect_on_launch";
        public const string SETTINGS_CONNECT_ON_LAUNCH_DISABLED="settings|general|disable_connect_on_launch";
        public const string SETTINGS_NOTIFICATIONS_ENABLED="settings|general|enable_notifications";
        public const string SETTINGS_NOTIFICATIONS_DISABLED="settings|general|disable_notifications";
        public const string SETTINGS_CHECK_FOR_UPDATES="settings|general|check_for_updates";
        public const string SETTINGS_SEND_CRASH_REPORTS_ENABLED="settings|general|enable_send_crash_report";
        public const string SETTINGS_SEND_CRASH_REPORTS_DISABLED="settings|general|disable_send_crash_report";
        public const string SETTINGS_PROTOCOL="settings|protocols|vpn_changed";
        public const string SETTINGS_ALWAYS_ON_ENABLED="settings|network|enable_always_on";
        public const string SETTINGS_ALWAYS_ON_DISABLED="settings|network|disable_always_on";
        public const string SETTINGS_WIFI_SECURITY_ENABLED="settings|network|enable_wifi_security";
        public const string SETTINGS_WIFI_SECURITY_DISABLED="settings|network|disable_wifi_security";
        public const string SETTINGS_TRUSTED_NETWORK_ADDED="settings|network|trusted_network_added";
        public const string SETTINGS_TRUSTED_NETWORK_REMOVED="settings|network|trusted_network_removed";
        public const string SETTINGS_TRUSTED_NETWORKS_ENABLED="settings|network|enable_trusted_networks";
        public const string SETTINGS_TRUSTED_NETWORKS_DISABLED="settings|network|disable_trusted_networks";
        public const string SUPPORT_USER_GUIDES = "support|user_guides|enter";
        public const string SUPPORT_LIVE_CHAT = "support|chat|start";
        public const string SUPPORT_RUN_TROUBLESHOOT_START = "support|support|run_troubleshooting_start";
        public const string SUPPORT_RUN_TROUBLESHOOT_FAILED = "support|support|run_troubleshooting_failed";
        public const string SUPPORT_RUN_TROUBLESHOOT_COMPLETE = "support|support|run_troubleshooting_completed";
        public const string SETTINGS_AUTOMATICUPDATES_ENABLED = "settings|general|enable_automatic_updates";
        public const string SETTINGS_AUTOMATICUPDATES_DISABLED = "settings|general|disable_automatic_updates";

        /// <summary>
        /// Values for the "swgAction" context entry, chosen by BuildTrafficEvent from
        /// SnowplowTrafficActionType.
        /// </summary>
        public const string TRAFFIC_SWG_ACTION_BLOCK = "deny";
        public const string TRAFFIC_SWG_ACTION_WARN = "warn";
        public const string TRAFFIC_SWG_ACTION_WARN_PROCEED = "warn_proceed";
        public const string TRAFFIC_SWG_ACTION_ALLOW = "allow";
        /// <summary>
        /// Event names that BuildTrafficEvent pairs one-to-one with the action values above.
        /// </summary>
        public const string TRAFFIC_SWG_EVENT_NAME_URL_BLOCK = "traffic|swg|url_block";
        public const string TRAFFIC_SWG_EVENT_NAME_URL_WARN = "traffic|swg|url_warn";
        public const string TRAFFIC_SWG_EVENT_NAME_URL_WARN_PROCEED = "traffic|swg|url_warn_proceed";
        public const string TRAFFIC_SWG_EVENT_NAME_URL_ALLOW = "traffic|swg|url_allow";
        public const string TRAFFIC_SWG_EVENT_MALWARE_PROTECTION = "traffic|swg|malware_protection";
        public const string TRAFFIC_SWG_EVENT_MALWARE_PROTECTION_SCAN_SKIPPED = "traffic|swg|malware_protection|scan_skipped";
        public const string TRAFFIC_SWG_EVENT_MALWARE_PROTECTION_INFECTED_PAYLOAD = "traffic|swg|malware_protection|infected_payload";
        public const string TRAFFIC_SWG_EVENT_NAME_INIT_FAILED = "traffic|swg|init_failed";
        public const string TRAFFIC_SWG_EVENT_NAME_START_FAILED = "traffic|swg|start_failed";
        public const string TRAFFIC_SWG_EVENT_NAME_REFRESH_FAILED = "traffic|swg|refresh_failed";
        
        /// <summary>
        /// Plain-text error categories rather than pipe-separated event names.
        /// </summary>
        public const string ERROR_TYPE_VPN_CONNECTION_ERROR = "Vpn connection error";
        public const string ERROR_TYPE_NETWORK_CONNECTION_ERROR = "Network connection error";
        public const string ERROR_TYPE_SDP_ERROR = "Sdp error";
        public const string ERROR_TYPE_SWG_ERROR = "SWG error";
        public const string EVENT_ACTION_BROWSE = "Browse";

        public string Tag { get; set; }
        
        public string EventName { get; set; }
        
        public string EventAction { get; set; }
        
        /// <summary>
        /// Converted to Unix milliseconds in JsonObject; the factories store DateTime.Now, a local
        /// time, which DateTimeOffset reads with the local offset.
        /// </summary>
        public DateTime EventTime { get; set; }
        
        /// <summary>
        /// Set only through WithLabel, and sent as "label" only when not blank.
        /// </summary>
        public string Label { get; internal set; }
        
        public string DeviceId { get; set; }
        
        /// <summary>
        /// A blank value is replaced by a fresh GUID in the "sid" field, but ContextsData carries
        /// the raw value, so in that case the two differ.
        /// </summary>
        public string SessionId { get; set; }
        
        /// <summary>
        /// A null value becomes the literal string "null" in the session context.
        /// </summary>
        public string PreviousSessionId { get; set; }
        
        /// <summary>
        /// Extra properties sent under "sub_properties"; factories set it to null or a new
        /// dictionary and extensions create it on demand. Every writer uses Add, so keys must be
        /// unique or an ArgumentException is thrown.
        /// </summary>
        public Dictionary<string, object> Context { get; internal set; }

        /// <summary>
        /// Rebuilds the one-item envelope on every read. AppId and Version come from the lowercased
        /// product name, e.g. a ProductName of "Foo" gives aid "foo-win" and a tv of "foo-win-"
        /// plus the assembly version.
        /// </summary>
        public string JsonObject
        {
            get
            {
                var data = new SnowplowData();
                data.Schema = "iglu:com.snowplowanalytics.snowplow/payload_data/jsonschema/1-0-4";
                data.Data = new[]
                {
                    new SnowplowDataItem
                    {
                        // TimeZoneConverter maps the local Windows zone ID to an IANA name for
                        // territory "001", e.g. "W. Europe Standard Time" to "Europe/Berlin". Eid
                        // is a new lowercase GUID per read, a blank UserId becomes null, and
                        // SessionIndex is always "1".
                        Namespace= "DorlaTor.Core.Snowplow",                 
                        AppId = $"{DorlaTorProcess.ProductName.ToLower()}-win",
                        Platform = PLATFORM,
                        Dtm = new DateTimeOffset(EventTime).ToUnixTimeMilliseconds().ToString(),
                        TimeZone = TimeZoneConverter.TZConvert.WindowsToIana(TimeZoneInfo.Local.Id, "001"),
                        Event = UNSTRUCTURED_EVENT,
                        Eid = Guid.NewGuid().ToString().ToLower(),
                        Version = $"{DorlaTorProcess.ProductName.ToLower()}-win-{Assembly.GetExecutingAssembly().GetName().Version}",
                        OurData = UnstructuredEventData,
                        UserId = !string.IsNullOrWhiteSpace(UserId) ? UserId : null,
                        SessionId = !string.IsNullOrWhiteSpace(SessionId) ? SessionId : Guid.NewGuid().ToString(),
                        SessionIndex= "1",
                        Context=ContextsData
                    }
                };
                // NullValueHandling.Ignore drops null properties such as uid from the envelope
                // instead of writing them as null.
                return JsonConvert.SerializeObject(data, Formatting.Indented, new JsonSerializerSettings
                {
                    NullValueHandling = NullValueHandling.Ignore
                });
            }}

        /// <summary>
        /// Sent as "env" in the event body.
        /// </summary>
        public string EnvironmentName { get; set; } = "prod";

        /// <summary>
        /// Sent as "workspace_id"; stays an empty string unless set.
        /// </summary>
        public string TenantId { get; set; } = string.Empty;
        
        /// <summary>
        /// Sent as "user_id" in the event body and as "userId" in the session context; JsonObject
        /// omits "uid" when it is blank.
        /// </summary>
        public string UserId { get; set; } = string.Empty;
        
        /// <summary>
        /// Builds a contexts document holding one client_session entry and returns it
        /// base64-encoded for "cx". firstEventId is a new GUID on every read, and sessionIndex is
        /// the integer 1 while the envelope's vid is the string "1".
        /// </summary>
        public string ContextsData
        {
            get
            {
                var context = new Dictionary<string, object> {{"sessionId", SessionId}};
                context.Add("previousSessionId", PreviousSessionId ?? "null");
                context.Add("storageMechanism", "LOCAL_STORAGE");
                context.Add("userId", UserId);
                context.Add("firstEventId", Guid.NewGuid().ToString());
                context.Add("sessionIndex", 1);	
                
                var data = new SnowplowUContextsData();
                data.Schema = "iglu:com.snowplowanalytics.snowplow/contexts/jsonschema/1-0-0";
                data.Data = new[]
                {
                    new SnowplowUnstructedEventDataItem()
                    {
                        Schema = "iglu:zenrora/client_session/jsonschema/1-0-0",
                        Data = context
                    }
                };
                var jsonString = JsonConvert.SerializeObject(data, Formatting.Indented, new JsonSerializerSettings
                {
                    NullValueHandling = NullValueHandling.Ignore
                });

                // Base64 over UTF-8 bytes turns the JSON into a single opaque string for the cx
                // field.
                return Convert.ToBase64String(Encoding.UTF8.GetBytes(jsonString));
            }
        }

        /// <summary>
        /// Builds the event body from fixed app, user_type, device_type and os values plus this
        /// instance's fields. It wraps the body in the agent schema inside the unstruct_event
        /// schema and returns it base64-encoded for ue_px.
        /// </summary>
        public string UnstructuredEventData
        {
            get
            {
                // "action" falls back to an empty string when EventAction is null, while a null
                // Tag, DeviceId or EventName is kept as an entry.
                var dict=new Dictionary<string, object>
                {
                    {"app", "Agent"},
                    {"event_name", EventName},
                    {"tag", Tag},
                    {"action", EventAction??string.Empty},
                    {"workspace_id", TenantId},
                    {"user_id", UserId},
                    {"user_type","member"},
                    {"device_id", DeviceId},
                    {"device_type", "desktop"},
                    {"env", EnvironmentName},
                    {"os", "win"},
                    {"os_version", Environment.OSVersion.Version.ToString()},
                    {"app_version", Assembly.GetExecutingAssembly().GetName().Version.ToString()}
                };

                // sub_properties is left out for both a null and an empty Context, so these two
                // cases give the same output.
                if (Context != null && Context.Count > 0)
                {
                    dict.Add("sub_properties", Context);
                }

                if (!string.IsNullOrWhiteSpace(Label)) {
                    dict.Add("label", Label);
                }
                
                var snowplowEventData = new SnowplowUnstructedEventData
                {
                    Schema = "iglu:com.snowplowanalytics.snowplow/unstruct_event/jsonschema/1-0-0",
                    Data = new SnowplowUnstructedEventDataItem()
                    {
                        Schema = "iglu:zenrora/agent/jsonschema/1-0-0",
                        Data = dict
                    }
                };

                var jsonObj = JsonConvert.SerializeObject(snowplowEventData, Formatting.Indented,
                    new JsonSerializerSettings
                    {
                        NullValueHandling = NullValueHandling.Ignore
                    });
                // The logged text is the JSON before base64 encoding.
                _logger.Debug($"Event: {jsonObj}");
                return Convert.ToBase64String(Encoding.UTF8.GetBytes(jsonObj));
            }
        }
        
        /// <summary>
        /// Context starts null, so the With* extensions create it when first needed.
        /// </summary>
        public static SnowplowEvent BuildEvent(string tag, string eventName)
        {
            return new SnowplowEvent
            {
                Tag = tag,
                EventName = eventName,
                EventTime = DateTime.Now,
                Context = null
            };
        }

        /// <summary>
        /// Same as BuildEvent with the tag fixed to TAG_SYSTEM.
        /// </summary>
        public static SnowplowEvent BuildSystemEvent(string eventName)
        {
            return new SnowplowEvent
            {
                Tag = TAG_SYSTEM,
                EventName = eventName,
                EventTime = DateTime.Now,
                Context = null
            };
        }
        
        /// <summary>
        /// Event name and swgAction both come from actionType, e.g. Warn gives
        /// "traffic|swg|url_warn" and "warn", and the default Block gives "traffic|swg|url_block"
        /// and "deny". categories is stored as given, including null, under "urlCategory".
        /// </summary>
        public static SnowplowEvent BuildTrafficEvent(string originalFullUrl,

            string domainName,

            string url,

            string urlParameters,

            string sourceIp,

            string destinationIp,

            SnowplowTrafficActionType actionType = SnowplowTrafficActionType.Block,

            string[] categories = null,

            string ruleId = "",

            string ruleName = "")
        {
            // Any value outside the four handled members throws ArgumentException, which escapes
            // BuildTrafficEvent.
            Func<SnowplowTrafficActionType, string> TrafficActionTypeToSwgAction = actionType =>
            {
                switch (actionType)
                {
                    case SnowplowTrafficActionType.Allow:
                        return TRAFFIC_SWG_ACTION_ALLOW;
                    case SnowplowTrafficActionType.Block:
                        return TRAFFIC_SWG_ACTION_BLOCK;
                    case SnowplowTrafficActionType.Warn:
                        return TRAFFIC_SWG_ACTION_WARN;
                    case SnowplowTrafficActionType.WarnProceed:
                        return TRAFFIC_SWG_ACTION_WARN_PROCEED;
                    default:
                        throw new ArgumentException($"Invalid actionType: {actionType}");
                }
            };
            
            // Runs before the swg mapping in the object initializer, so an unhandled value throws
            // from here first.
            Func<SnowplowTrafficActionType, string> TrafficActionTypeToEventName = actionType =>
            {
                switch (actionType)
                {
                    case SnowplowTrafficActionType.Allow:
                        return TRAFFIC_SWG_EVENT_NAME_URL_ALLOW;
                    case SnowplowTrafficActionType.Block:
                        return TRAFFIC_SWG_EVENT_NAME_URL_BLOCK;
                    case SnowplowTrafficActionType.Warn:
                        return TRAFFIC_SWG_EVENT_NAME_URL_WARN;
                    case SnowplowTrafficActionType.WarnProceed:
                        return TRAFFIC_SWG_EVENT_NAME_URL_WARN_PROCEED;
                    default:
                        throw new ArgumentException($"Invalid actionType: {actionType}");
                }
            };
            
            var snowplowEvent = new SnowplowEvent
            {
                Tag = TAG_TRAFFIC,
                EventName = TrafficActionTypeToEventName(actionType),
                EventTime = DateTime.Now,
                EventAction = EVENT_ACTION_BROWSE,
                Context = new Dictionary<string, object>
                {
                    {"originalFullURL", originalFullUrl},

                    {"domainName", domainName},
                    
                    {"url", url},

                    {"urlParameters", urlParameters},

                    {"sourceIp", sourceIp},

                    {"destinationIp", destinationIp},

                    {"swgAction", TrafficActionTypeToSwgAction(actionType)},

                    {"urlCategory", categories},

                    {"ruleId", ruleId},

                    {"ruleName", ruleName}
                }
            };
            
            return snowplowEvent;
        }
        
        /// <summary>
        /// The event name is always the infected-payload name, no swgAction or rule fields are
        /// added, and additionalData is merged in afterwards.
        /// </summary>
        public static SnowplowEvent BuildMalwareTrafficEvent(string originalFullUrl,

            string domainName,

            string url,

            string urlParameters,

            string sourceIp,

            string destinationIp,

            string[] categories = null,

            Dictionary<string, string> additionalData = null)
        {
            var snowplowEvent = new SnowplowEvent()
            {
                Tag = TAG_TRAFFIC,
                EventName = TRAFFIC_SWG_EVENT_MALWARE_PROTECTION_INFECTED_PAYLOAD,
                EventTime = DateTime.Now,
                EventAction = EVENT_ACTION_BROWSE,
                Context = new Dictionary<string, object>
                {
                    {"originalFullURL", originalFullUrl},

                    {"domainName", domainName},

                    {"url", url},

                    {"urlParameters", urlParameters},

                    {"sourceIp", sourceIp},

                    {"destinationIp", destinationIp},

                    {"urlCategory", categories}
                }
            };
            
            FillAdditionalDataForMalwareBlock(additionalData, snowplowEvent);

            return snowplowEvent;
        }

        /// <summary>
        /// Copies only the eight listed keys into the context and ignores all others; a null
        /// dictionary leaves the context untouched. BuildMalwareTrafficEvent sets none of these
        /// keys, so the Add calls do not collide.
        /// </summary>
        static void FillAdditionalDataForMalwareBlock(Dictionary<string, string> additionalData, SnowplowEvent spe)
        {
            if (additionalData == null)
            {
                return;
            }

            if (additionalData.ContainsKey("sourceApplicationName"))
            {
                spe.Context.Add("sourceApplicationName", additionalData["sourceApplicationName"]);
            }

            if (additionalData.ContainsKey("sourceApplicationProcessId"))
            {
                spe.Context.Add("sourceApplicationProcessId", additionalData["sourceApplicationProcessId"]);
            }

            if (additionalData.ContainsKey("payloadSize"))
            {
                spe.Context.Add("payloadSize", additionalData["payloadSize"]);
            }

            if (additionalData.ContainsKey("mimeType"))
            {
                spe.Context.Add("mimeType", additionalData["mimeType"]);
            }

            if (additionalData.ContainsKey("actionReason"))
            {
                spe.Context.Add("actionReason", additionalData["actionReason"]);
            }

            if (additionalData.ContainsKey("infectionName"))
            {
                spe.Context.Add("infectionName", additionalData["infectionName"]);
            }

            if (additionalData.ContainsKey("infectionType"))
            {
                spe.Context.Add("infectionType", additionalData["infectionType"]);
            }

            if (additionalData.ContainsKey("fileName"))
            {
                spe.Context.Add("fileName", additionalData["fileName"]);
            }
        }

        /// <summary>
        /// protocol is added only when non-empty, while networkId and networkName are stored even
        /// when null.
        /// </summary>
        public static SnowplowEvent BuildNetworkEvent(string eventName, string networkId, string networkName, string protocol=null)
        {
            var snowplowEvent = new SnowplowEvent
            {
                Tag =TAG_NETWORK,
                EventName = eventName,
                EventTime = DateTime.Now,
                Context = new Dictionary<string, object>
                {
                    {"networkID", networkId},
                    {"networkName", networkName}
                }
            };
            if (!string.IsNullOrEmpty(protocol))
            {
                snowplowEvent.Context.Add("protocol", protocol);
            }

            return snowplowEvent;
        }

        /// <summary>
        /// Behaves exactly like BuildEvent.
        /// </summary>
        public static SnowplowEvent BuildSettingsEvent(string tag, string eventName)
        {
            return new SnowplowEvent
            {
                Tag =tag,
                EventName = eventName,
                EventTime = DateTime.Now,
                Context = null
            };
        }
        
        /// <summary>
        /// param becomes the single context key, so a null param throws from the dictionary
        /// initializer.
        /// </summary>
        public static SnowplowEvent BuildSettingsEvent(string tag, string eventName, string param, string newValue)
        {
            return new SnowplowEvent
            {
                Tag =tag,
                EventName = eventName,
                EventTime = DateTime.Now,
                Context = new Dictionary<string, object>()
                {
                    {param, newValue}
                }
            };
        }
    }

    /// <summary>
    /// Each extension changes the event in place and returns the same instance, so calls can be
    /// chained after a Build* factory.
    /// </summary>
    public static class SnowplowEventExtensions
    {
        /// <summary>
        /// Set session id for snowplow event
        /// </summary>
        public static SnowplowEvent WithSessionId(this SnowplowEvent evt, string sessionId)
        {
            evt.SessionId = sessionId;
            return evt;
        }
        /// <summary>
        /// Set environment name for snowplow event
        /// </summary>
        public static SnowplowEvent WithEnvironmentName(this SnowplowEvent evt, string environmentName)
        {
            evt.EnvironmentName = environmentName;
            return evt;
        }
        /// <summary>
        /// A null or whitespace label has no effect on the output, since UnstructuredEventData
        /// skips blank labels.
        /// </summary>
        public static SnowplowEvent WithLabel(this SnowplowEvent evt, string label)
        {
            evt.Label = label;
            return evt;
        }

        /// <summary>
        /// Creates Context if needed; because it uses Add, calling it twice, or after another
        /// writer set error_code, throws ArgumentException.
        /// </summary>
        public static SnowplowEvent WithError(this SnowplowEvent evt, string errorCode, string errorMessage)
        {
            if (evt.Context == null)
            {
                evt.Context = new Dictionary<string, object>();
            }
            
            evt.Context.Add("error_code", errorCode);
            evt.Context.Add("error_message", errorMessage);
            
            return evt;
        }
        
        /// <summary>
        /// Same duplicate-key rule as WithError; error_type is added only for a non-empty
        /// errorType.
        /// </summary>
        public static SnowplowEvent WithErrorAndCallStack(this SnowplowEvent evt, string errorCode, string errorMessage, string callStack, string errorType = null)
        {
            if (evt.Context == null)
            {
                evt.Context = new Dictionary<string, object>();
            }
            
            evt.Context.Add("error_code", errorCode);
            evt.Context.Add("error_message", errorMessage);
            evt.Context.Add("callstack", callStack);
            if (!string.IsNullOrEmpty(errorType))
            {
                evt.Context.Add("error_type", errorType);
            }
            
            return evt;
        }

        /// <summary>
        /// A paramName already in Context throws ArgumentException instead of overwriting the
        /// value.
        /// </summary>
        public static SnowplowEvent WithContextParam(this SnowplowEvent evt, string paramName, string paramValue)
        {
            if (evt.Context == null)
            {
                evt.Context = new Dictionary<string, object>();
            }
            evt.Context.Add(paramName, paramValue);

            return evt;
        }
    }

    /// <summary>
    /// Outer payload_data envelope; JsonObject fills Data with a single item.
    /// </summary>
    class SnowplowData
    {
        [JsonProperty("schema")]
        public string Schema { get; set; }
        [JsonProperty("data")]
        public SnowplowDataItem[] Data { get; set; }
    }

    /// <summary>
    /// Property names are the tracker protocol keys: tna namespace, aid app id, p platform, dtm
    /// device time, tz time zone, e event type, eid event id, tv tracker version, uid user, sid
    /// session, vid session index, and ue_px and cx for the encoded body and contexts.
    /// </summary>
    class SnowplowDataItem
    {
        [JsonProperty("tna")]
        public string Namespace { get; set; }
        [JsonProperty("aid")]
        public string AppId { get; set; }
        [JsonProperty("p")]
        public string Platform { get; set; }
        [JsonProperty("dtm")]
        public string Dtm { get; set; }
        [JsonProperty("tz")]
        public string TimeZone { get; set; }
        [JsonProperty("e")]
        public string Event { get; set; }
        [JsonProperty("eid")]
        public string Eid { get; set; }
        [JsonProperty("tv")]
        public string Version { get; set; }
        [JsonProperty("uid")]
        public string UserId { get; set; }
        [JsonProperty("sid")]
        public string SessionId { get; set; }
        [JsonProperty("vid")]
        public string SessionIndex { get; set; }
        [JsonProperty("ue_px")]
        public string OurData { get; set; }
        [JsonProperty("cx")]
        public string Context { get; set; }
    }

    /// <summary>
    /// Wrapper with one inner item, used for the unstruct_event body.
    /// </summary>
    class SnowplowUnstructedEventData
    {
        [JsonProperty("schema")]
        public string Schema { get; set; }
        [JsonProperty("data")]
        public SnowplowUnstructedEventDataItem Data { get; set; }
    }
    
    /// <summary>
    /// Same shape with an array of items, used for the contexts list.
    /// </summary>
    class SnowplowUContextsData
    {
        [JsonProperty("schema")]
        public string Schema { get; set; }
        [JsonProperty("data")]
        public SnowplowUnstructedEventDataItem[] Data { get; set; }
    }

    /// <summary>
    /// Schema and data pair shared by the event body and each context entry.
    /// </summary>
    class SnowplowUnstructedEventDataItem
    {
        [JsonProperty("schema")]
        public string Schema { get; set; }
        [JsonProperty("data")]
        public Dictionary<string, object> Data { get; set; }
    }
}
