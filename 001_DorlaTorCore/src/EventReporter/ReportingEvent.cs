/*
 * Defines an analytics event record, the catalogue of event names, tags and context keys it uses,
 * and factory methods that fill one in for each kind of occurrence. Each factory sets Tag,
 * EventName, a local-time EventTime and a Context dictionary, and returns an instance whose
 * identity fields (device, session, user, workspace) the caller still has to assign. Reading
 * JsonObject then serializes everything into a Snowplow payload_data envelope whose single item
 * embeds two Base64-encoded self-describing JSON documents, built by ContextsData and
 * UnstructuredEventData. Those three properties are computed on every read from the instance's
 * current values, so all properties must be set before JsonObject is read.
 */
#nullable enable
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using DorlaTor.Core.Misc;
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text;

namespace DorlaTor.Core.EventReporter
{
    /// <summary>
    /// A mutable bag of event fields plus static builders; nothing is serialized until JsonObject
    /// is read, so later property changes still reach the output.
    /// </summary>
    public class ReportingEvent
    {
        /// <summary>
        /// Logger named "analytics"; within this class it only receives the warnings
        /// FillAdditionalDataForMPEvent writes when it has nothing to copy.
        /// </summary>
        private static readonly NLog.Logger _logger = NLog.LogManager.GetLogger("analytics");
        private static readonly NLog.Logger _serviceLogger = NLog.LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Written as the platform of every payload item; "pc" is the Snowplow tracker-protocol
        /// code for a desktop or laptop computer.
        /// </summary>
        public const string PLATFORM = "pc";
        /// <summary>
        /// Snowplow event type "ue" marks the item as an unstructured (self-describing) event,
        /// matching the unstruct_event wrapper UnstructuredEventData produces.
        /// </summary>
        public const string UNSTRUCTURED_EVENT = "ue";

        /// <summary>
        /// Tag values are copied verbatim into the custom data as "tag"; several contain spaces, so
        /// they are display-style labels rather than identifiers, and changing one changes what
        /// downstream reports group by.
        /// </summary>
        public const string TAG_SYSTEM = "System";
        public const string TAG_NETWORK = "Networks";
        public const string TAG_SDP = "Sdp";
        public const string TAG_SDPV2 = "Sdpv2";
        public const string CATEGORY_SETTINGS_GENERAL = "General Settings";
        public const string CATEGORY_SETTINGS_PROTOCOLS = "Protocols Settings";
        public const string CATEGORY_SETTINGS_NETWORK = "Network Settings";
        public const string TAG_SIGN_IN = "Sign In";
        public const string TAG_SIGN_UP = "Sign Up";
        public const string TAG_LOGIN = "Login";
        public const string TAG_TROUBLESHOOTING = "Logs";
        public const string TAG_KNOWLEDGEBASE = "Knowledge Base";
        public const string TAG_CHAT = "Chat";
        public const string TAG_STATISTICS = "Statistics";
        public const string TAG_TRAFFIC = "Traffic";
        public const string TAG_SWG = "Swg";
        public const string TAG_UPGRADE = "Upgrade";
        public const string TAG_DOWNGRADE = "Downgrade";
        public const string TAG_DPC = "Dpc";
        public const string TAG_NETFILTER = "Netfilter";
        public const string TAG_STARTUP = "Start App";
        public const string TAG_QUIT_APP = "Quit App";
        public const string TAG_RESET_FROM_SUPPORT_TAB = "Reset From Support Tab";
        public const string TAG_RESET_FROM_MAIN_TAB = "Reset From Main Tab";
        public const string TAG_CONNECT_COMPLETION_TIME = "Connect Completion Time";
        public const string TAG_CONNECT_DISCONNECT_TIME = "Connect To Disconnect Time";
        public const string TAG_AWAKE_CONNECT_TIME = "Awake To Connect Time";
        public const string TAG_ERROR_MSG = "Error Msg";
        public const string TAG_AUTO_LOGOUT = "Auto Logout";
        public const string TAG_SWITCH_USER = "Switch User";
        public const string TAG_IDLE_AUTO_LOGOUT = "Idle Auto Logout";


        /// <summary>
        /// Context keys shared by several builders: FAILURE_REASON by the netfilter event,
        /// USER_CLICKED_FIELD by the quit and reset events, and the two time keys by the
        /// time-measurement and osquery events.
        /// </summary>
        public const string FAILURE_REASON = "failureReason";
        public const string USER_CLICKED_FIELD = "click";
        public const string TOTAL_EXECUTION_TIME_FIELD = "totalExecutionTime";
        public const string TIME_MEASUREMENT_UNIT_FIELD = "unit";
        /// <summary>
        /// This unit text is attached as a fixed label; no builder converts the measured value, so
        /// callers must pass durations already in milliseconds.
        /// </summary>
        public const string CONNECTIONS_TIME_MEASUREMENT_UNIT = "milliseconds";

        /// <summary>
        /// Status strings in upper snake case, a different style from the pipe-separated event
        /// names that follow.
        /// </summary>
        public const string UPGRADE_STARTED = "UPGRADE_STARTED";
        public const string UPGRADE_SUCCEED = "UPGRADE_SUCCEED";
        public const string UPGRADE_FAILED = "UPGRADE_FAILED";
        public const string DOWNGRADE_STARTED = "DOWNGRADE_STARTED";
        public const string DOWNGRADE_SUCCEEDED = "DOWNGRADE_SUCCEEDED";
        public const string DOWNGRADE_FAILED = "DOWNGRADE_FAILED";
        public const string DOWNGRADE_ABORTED = "DOWNGRADE_ABORTED";




        /// <summary>
        /// Event names below are mostly "area|action" paths joined with pipes and are sent
        /// unchanged as the "event_name" field of the custom data.
        /// </summary>
        public const string HEALTH_CHECK = "health_check";
        public const string HEALTH_CHECK_443 = "health_check_443";
        public const string DPC_FAILED = "dpc|device_dpc_failed";
        public const string DPC_OSQUERY = "dpc|osquery";

        //dpc metrics 
        public const string METRIC_DPC_OSQUERY = "metric|dcp|osquery";
        public const string WORKSPACE_LAUNCH = "workspace|launch";
        public const string AUTH_SUCCESS = "workspace|web_auth_success";

        // registration
        public const string DEVICE_REGISTER = "device|register";
        public const string DEVICE_REGISTER_SUCCESS = "device|register_success";
        public const string DEVICE_REGISTER_FAIL = "device|register_failed";

        // SDP
        public const string SDP_LOGIN_ATTEMPT = "sdp|login";
        public const string SDP_LOGIN_SUCCESS = "sdp|login_success";
        public const string SDP_LOGIN_FAILED = "sdp|login_failed";
        public const string SDP_SOCKET_DROPPED = "sdp|socket|dropped";
        public const string SDP_SERVICE_CONNECTION_ERROR = "sdp|service_connection_error";
        public const string SDP_CHANNEL_ERROR = "sdp|channel|error";
        public const string SDP_CHANNEL_CLOSE = "sdp|channel|close";
        public const string SDP_SESSION_TIMEOUT = "sdp|session|timeout|";

        // SDPV2 dmp events
        public const string SDPV2_STATUS_NAME = "sdpv2|status";
        public const string SDPV2_ERROR_NAME = "sdpv2|error";
        public const string SDPV2_STATISTICS_NAME = "sdpv2|statistics";

        /// <summary>
        /// Context keys for the Sdpv2 builders; the "status" key is also reused by the two osquery
        /// builders for their boolean outcome.
        /// </summary>
        public const string SDPV2_CONNECTION_STATUS = "status";
        public const string SDPV2_IS_RECONNECTING = "isReconnecting";
        public const string SDPV2_ERROR_TYPE = "errorType";
        public const string SDPV2_ERROR_TEXT = "errorText";

        /// <summary>
        /// Expected values for the "status" key in BuildSdpv2StatusEvent; the builder accepts any
        /// string and does not check against these.
        /// </summary>
        public const string SDPV2_STATUS_CONNECTION_ATTEMPT = "Connection Attempt";
        public const string SDPV2_STATUS_CONNECTION_FAILURE = "Connection Failure";
        public const string SDPV2_STATUS_CONNECTION_SUCCESS = "Connection Success";

        // Network Lifecycle
        public const string NETWORK_CONNECT_ATTEMPT_USER = "network|connect_user_initiated";
        public const string NETWORK_CONNECT_ATTEMPT_APP = "network|connect_app_initiated";
        public const string NETWORK_CONNECT_SUCCESS = "network|connect|success";
        public const string NETWORK_CHOOSE_NETWORK = "network|choose_network";
        public const string NETWORK_DISCONNECT_CLICK = "network|disconnect_user_initiated";
        public const string NETWORK_DISCONNECT_APP = "network|disconnect_app_initiated";
        public const string NETWORK_CONNECT_FAILED = "network|connect_failure";
        public const string NETWORK_KEEPALIVE_FAILED = "network|disconnect_keep_alive_fail";
        /// <summary>
        /// Event name used by BuildTrustedNetworkHttpsServerEvent, whose Context keys are the
        /// TRUSTED_NETWORKS_HTTPS_SERVER constants further down.
        /// </summary>
        public const string NETWORK_NETWORK_TRUSTED_NETWORKS_HTTPS_SERVER_CHECK = "network|trusted_network_https_server_check";

        public const string NETWORK_PING = "network|ping";
        public const string NETWORK_FEEDBACK = "network|feedback";
        public const string NETWORK_PUBLIC_CONNECTION_SUCCESS = "network|public_network_connection_success";
        public const string NETWORK_PUBLIC_CONNECTION_FAIL = "network|public_network_connection_fail";

        // MTU Optimization Events
        public const string MTU_VALUE_UPDATED = "mtu|value-updated";
        /// <summary>
        /// The two MTU event names, emitted by BuildMtuValueUpdatedEvent and
        /// BuildMtuDetectionFailedEvent respectively.
        /// </summary>
        public const string MTU_DETECTION_FAILED = "mtu|detection-failed";

        // MTU Event Parameters
        public const string MTU_PARAM_VALUE = "mtu_value";
        /// <summary>
        /// This "failure_reason" key is also used by BuildHMErrorMessage, so both event kinds
        /// report their reason under the same key.
        /// </summary>
        public const string MTU_PARAM_FAILURE_REASON = "failure_reason";
        public const string MTU_PARAM_PROTOCOL = "protocol";
        public const string MTU_PARAM_GATEWAY_IP = "gwIP";
        public const string MTU_PARAM_BASELINE = "baseline_mtu";
        public const string MTU_PARAM_LAST_TESTED = "last_tested_mtu";
        public const string MTU_PARAM_DURATION_MS = "duration_ms";

        // MTU Failure Reasons
        public const string MTU_FAILURE_ALL_PROBES_TIMEOUT = "all_probes_timeout";
        /// <summary>
        /// Suggested failure reasons for BuildMtuDetectionFailedEvent; the builder stores whatever
        /// string it is given without checking it against these.
        /// </summary>
        public const string MTU_FAILURE_APPLY_FAILED = "apply_failed";
        public const string MTU_FAILURE_NO_GATEWAY_IP = "no_gateway_ip";

        // MTU Protocols
        public const string MTU_PROTOCOL_WIREGUARD = "wireguard";
        /// <summary>
        /// These protocol strings double as case labels in GetUnifiedVpnProtocolValue, so editing
        /// either value also changes which numeric code BuildNetworkEvent reports for that
        /// protocol.
        /// </summary>
        public const string MTU_PROTOCOL_OPENVPN = "openvpn";

        public const string SYSTEM_SLEEP = "system|sleep";
        public const string SYSTEM_AWAKE = "system|awake";
        public const string LOGIN_SWITCH_USER = "login|switch_user";
        public const string WORKSPACE_LOGOUT = "workspace|logout";
        public const string WORKSPACE_WEB_AUTHENTICATION_COMPLETED = "workspace|web|authentication_completed";

        // Snowplow - Settings
        public const string SETTINGS_RUN_ON_STARTUP_ENABLED = "settings|general|enable_auto_launch";
        public const string SETTINGS_RUN_ON_STARTUP_DISABLED = "settings|general|disable_auto_launch";
        public const string SETTINGS_START_MINIMIZED_ENABLED = "settings|general|enable_start_minimized";
        public const string SETTINGS_START_MINIMIZED_DISABLED = "settings|general|disable_start_minimized";
        public const string SETTINGS_CONNECT_ON_LAUNCH_ENABLED = "settings|general|enable_connect_on_launch";
        public const string SETTINGS_CONNECT_ON_LAUNCH_DISABLED = "settings|general|disable_connect_on_launch";
        public const string SETTINGS_NOTIFICATIONS_ENABLED = "settings|general|enable_notifications";
        public const string SETTINGS_NOTIFICATIONS_DISABLED = "settings|general|disable_notifications";
        public const string SETTINGS_CHECK_FOR_UPDATES = "settings|general|check_for_updates";


        public const string SETTINGS_PROTOCOL = "settings|protocols|vpn_changed";

        public const string SETTINGS_ALWAYS_ON_ENABLED = "settings|network|enable_always_on";
        public const string SETTINGS_ALWAYS_ON_DISABLED = "settings|network|disable_always_on";
        public const string SETTINGS_WIFI_SECURITY_ENABLED = "settings|network|enable_wifi_security";
        public const string SETTINGS_WIFI_SECURITY_DISABLED = "settings|network|disable_wifi_security";
        public const string SETTINGS_TRUSTED_NETWORK_ADDED = "settings|network|trusted_network_added";
        public const string SETTINGS_TRUSTED_NETWORK_REMOVED = "settings|network|trusted_network_removed";
        public const string SETTINGS_TRUSTED_NETWORKS_ENABLED = "settings|network|enable_trusted_networks";
        public const string SETTINGS_TRUSTED_NETWORKS_DISABLED = "settings|network|disable_trusted_networks";

        // Snowplow - Support
        public const string SUPPORT_USER_GUIDES = "support|user_guides|enter";
        public const string SUPPORT_LIVE_CHAT = "support|chat|start";
        public const string SUPPORT_RUN_TROUBLESHOOT_START = "support|support|run_troubleshooting_start";
        public const string SUPPORT_RUN_TROUBLESHOOT_FAILED = "support|support|run_troubleshooting_failed";
        public const string SUPPORT_RUN_TROUBLESHOOT_COMPLETE = "support|support|run_troubleshooting_completed";

        //Snowplow - Auto Updates
        public const string SETTINGS_AUTOMATICUPDATES_ENABLED = "settings|general|enable_automatic_updates";
        public const string SETTINGS_AUTOMATICUPDATES_DISABLED = "settings|general|disable_automatic_updates";

        // Settings  - ONP
        public const string ONP_SWG_STATUS_CHANGE = "settings|network|onp|swg_status_change";
        public const string ONP_CONNECTED_TO_ENVIRONMENT = "settings|network|onp|connected_to_environment";

        // Sanp2Plow - SWG
        public const string TRAFFIC_SWG_ACTION_BLOCK = "deny";
        /// <summary>
        /// Values of the "swgAction" key chosen by BuildTrafficEvent; note that the Block action is
        /// reported as "deny", not "block".
        /// </summary>
        public const string TRAFFIC_SWG_ACTION_WARN = "warn";
        public const string TRAFFIC_SWG_ACTION_WARN_PROCEED = "warn_proceed";
        public const string TRAFFIC_SWG_ACTION_ALLOW = "allow";

        /// <summary>
        /// The firefly name is used by BuildFireflyEvent; the four url_* names are chosen by
        /// BuildTrafficEvent from the action type.
        /// </summary>
        public const string TRAFFIC_SWG_EVENT_NAME_FIREFLY = "traffic|swg|firefly";
        public const string TRAFFIC_SWG_EVENT_NAME_URL_BLOCK = "traffic|swg|url_block";
        public const string TRAFFIC_SWG_EVENT_NAME_URL_WARN = "traffic|swg|url_warn";
        public const string TRAFFIC_SWG_EVENT_NAME_URL_WARN_PROCEED = "traffic|swg|url_warn_proceed";
        public const string TRAFFIC_SWG_EVENT_NAME_URL_ALLOW = "traffic|swg|url_allow";

        // Sanp2Plow - SWG Malware Protection
        public const string TRAFFIC_SWG_EVENT_MALWARE_PROTECTION = "traffic|swg|malware_protection";
        /// <summary>
        /// Chosen by BuildTrafficMPEvent from the action type; any type it does not map falls back
        /// to the plain malware_protection name declared just above.
        /// </summary>
        public const string TRAFFIC_SWG_EVENT_MALWARE_PROTECTION_SCAN_SKIPPED = "traffic|swg|malware_protection|scan_skipped";
        public const string TRAFFIC_SWG_EVENT_MALWARE_PROTECTION_INFECTED_PAYLOAD = "traffic|swg|malware_protection|infected_payload";
        public const string TRAFFIC_SWG_EVENT_MALWARE_PROTECTION_UPDATE_SUCCEEDED = "traffic|swg|malware_protection|update_succeed";
        public const string TRAFFIC_SWG_EVENT_MALWARE_PROTECTION_UPDATE_FAILED = "traffic|swg|malware_protection|update_failed";
         

        public const string TRAFFIC_SWG_EVENT_NAME_INIT_FAILED = "traffic|swg|init_failed";
        public const string TRAFFIC_SWG_EVENT_NAME_START_FAILED = "traffic|swg|start_failed";
        public const string TRAFFIC_SWG_EVENT_NAME_REFRESH_FAILED = "traffic|swg|refresh_failed";

        // Errors
        public const string ERROR_TYPE_VPN_CONNECTION_ERROR = "Vpn connection error";
        public const string ERROR_TYPE_NETWORK_CONNECTION_ERROR = "Network connection error";
        public const string ERROR_TYPE_SDP_ERROR = "Sdp error";
        public const string ERROR_TYPE_SWG_ERROR = "SWG error";
        /// <summary>
        /// Action written by every traffic and firefly builder; events built without an action are
        /// serialized with an empty "action" instead.
        /// </summary>
        public const string EVENT_ACTION_BROWSE = "Browse";
        /// <summary>
        /// Event name for BuildAwakeConnectTimeEvent, which differs from the
        /// METRIC_AWAKE_CONNECT_COMPLETION_TIME event built by BuildAwakeToConnectTimeEvent.
        /// </summary>
        public const string AWAKE_CONNECT_TIME = "awake|connect|completion_time";
        public const string AWAKE_DISCONNECT_ONAWAKE = "awake|disconnect|onAwake";
        public const string AWAKE_RECOVERY_FAIL = "awake|recovery|fail";

        public const string CONTEXT_PARAM_REQUEST_ID = "request_id";
        public const string CONTEXT_PARAM_FILE_NAME = "file_name";
        public const string DEVICE_ID_INCONSISTENT = "sdp|device_id|inconsistent";
        public const string DEVICE_ID_MISSING_FOR_ROTATION = "sdp|device_id|missing_for_rotation";
        public const string INSTALLATION_ID_INCONSISTENT = "sdp|installation_id|inconsistent";
        public const string NETFILTER_EVENT_FAILED_TO_START = "netfilter|event_failed_to_start";
        /// <summary>
        /// Unlike most event names this one has no pipe-separated area prefix;
        /// BuildStartAgentAppEvent sends it under the "Start App" tag.
        /// </summary>
        public const string START_AGENT_APP = "start_agent_app";
        public const string STATISTICS_ENTER = "statistics|enter";

        // Snowplow - Quit app
        public const string CLICK_QUIT_BUTTON = "click|quit";

        // Snowplow - Reset
        public const string CLICK_RESET_FROM_SUPPORT_TAB = "click|reset_from_support_tab";
        public const string CLICK_RESET_FROM_MAIN_TAB = "click|reset_from_main_tab";

        //Time Measurement
        public const string METRIC_STARTUP_CONNECT_COMPLETION_TIME = "metric|startup|connect|completion_time";
        public const string METRIC_CONNECT_DISCONNECT_COMPLETION_TIME = "metric|connect|disconnect|completion_time";
        public const string METRIC_AWAKE_CONNECT_COMPLETION_TIME = "metric|awake|connect|completion_time";


        //High Memory Error Message
        public const string HM_ERROR_MESSAGE = "hm|error_message";

        // Auto Logout After
        public const string WORKSPACE_AUTO_LOGOUT = "workspace|auto_logout";
        /// <summary>
        /// Sent by BuildIdleAutoLogout; like START_AGENT_APP it has no area prefix.
        /// </summary>
        public const string IDLE_AUTO_LOGOUT = "idle_auto_logout";

        // Traffic SWG
        public const string TRAFFIC_SWG_PARAM_URL = "url";
        /// <summary>
        /// Context keys for the traffic builders; BuildTrafficEvent and BuildTrafficMPEvent write
        /// the same key set, so consumers can read both kinds alike.
        /// </summary>
        public const string TRAFFIC_SWG_PARAM_DESTINATION_IP = "destinationIp";
        public const string TRAFFIC_SWG_PARAM_DOMAIN_NAME = "domainName";
        public const string TRAFFIC_SWG_PARAM_SOURCE_IP = "sourceIp";
        public const string TRAFFIC_SWG_PARAM_SWG_ACTION = "swgAction";
        public const string TRAFFIC_SWG_PARAM_RULE_ID = "ruleId";
        public const string TRAFFIC_SWG_PARAM_RULE_NAME = "ruleName";
        public const string TRAFFIC_SWG_PARAM_ORIGINAL_FULL_URL = "originalFullURL";
        public const string TRAFFIC_SWG_PARAM_URL_CATEGORY = "urlCategory";
        public const string TRAFFIC_SWG_PARAM_URL_PARAMETERS = "urlParameters";
        public const string TRAFFIC_SWG_PARAM_FIREFLY_EVENT_DATA = "fireflyEventData";

        // Network
        public const string TRUSTED_NETWORKS_HTTPS_SERVER_TIME_INTERVAL = "trustedNetworkHttpsServerTimeInterval";
        public const string NETWORK_TRUSTED_NETWORKS_HTTPS_SERVER_IS_TRUSTED = "trustedNetworkHttpsServerIsTrusted";
        public const string NETWORK_TRUSTED_NETWORKS_HTTPS_SERVER_NAME = "trustedNetworkHttpsServerServerName";
        public const string NETWORK_TRUSTED_NETWORKS_HTTPS_SERVER_IS_USE_CERTIFICATE = "trustedNetworkHttpsServerIsCertificateUsed"; 
        public const string NETWORK_ONP_SWG_OPERATION_TYPE = "swgOperationType";
        public const string NETWORK_ONP_SWG_OPERATION_SUCCESS = "isSwgOperationSuccess";
        public const string NETWORK_ONP_SWG_OPERATION_ERROR = "swgOperationError";
        public const string NETWORK_ONP_CURRENT_NETWORK_NAME = "networkName";
        /// <summary>
        /// Default network name for BuildOnpSwgStatusChangeOnTrustedNetworkEvent, and also written
        /// as the trusted network type by BuildOnpConnectedToEnvironment.
        /// </summary>
        public const string NETWORK_WIRED_DEFAULT_NAME = "wired_network";
        public const string NETWORK_ONP_IS_TRUSTED = "isTrusted";
        public const string NETWORK_ONP_TRUSTED_NETWORK_TYPE = "trustedNetworkType";
        public const string NETWORK_ONP_TRUSTED_NETWORK_NAME = "trustedNetworkName";
        public const string NETWORK_ONP_IS_SWG_ENABLED = "isSwgEnabled";


        //Firefly Data Plane events
        public const string FIREFLY_GENERIC_EVENT = "firefly|generic_event";

        //SWG Data Plane events
        public const string SWG_GENERIC_EVENT = "swg|generic_event";

        //Anti Tampering events
        public const string SECURITY_ANTI_TAMPERING_EVENT = "security|anti_tampering_event";

        public const string SECURITY_PARAM_ANTI_TAMPERING_EVENT = "antiTamperingEvent";

        // DPC
        public const string DPC_CREATE_TASK_FAILED = "createTaskFailed";
        public const string DPC_INVALID_POLICY_JSON = "invalidPolicyJSON";
        public const string DPC_INVALID_LIBRARY_OBJECT = "invalidLibraryObject";
        public const string DPC_LOAD_LIBRARY_FAILED = "loadLibraryFailed";
        public const string DPC_MISSING_EVENT_ID = "missingEventId";
        public const string DPC_MISSING_EVENT_DATA = "missingEventData";
        public const string DPC_UNHANDLED_EVENT = "unhandledEvent";
        public const string DPC_INVALID_RESULT_DATA = "invalidResultData";
        public const string DPC_INVALID_RESULT_JSON = "invalidResultJson";
        public const string DPC_INVALID_RESULT_DICTIONARY = "invalidResultDictionary";
        public const string DPC_SEND_RESULT_INTERRUPTED = "sendResultInterrupted";
        public const string DPC_RESULT_STREAM_INTERRUPTED = "resultStreamInterrupted";

        /// <summary>
        /// Tag and EventName are copied as-is into "tag" and "event_name"; a null here is written
        /// as a null value, not replaced.
        /// </summary>
        public string Tag { get; set; }
        public string EventName { get; set; }
        /// <summary>
        /// Optional; a null action is serialized as an empty string rather than omitted.
        /// </summary>
        public string EventAction { get; set; }
        /// <summary>
        /// Factories set local time via DateTime.Now; JsonObject turns it into Unix epoch
        /// milliseconds, so the local offset is applied during conversion and the resulting instant
        /// is correct.
        /// </summary>
        public DateTime EventTime { get; set; }
        /// <summary>
        /// Only code in the same assembly can set this, and it is sent as "label" only when it
        /// holds non-whitespace text.
        /// </summary>
        public string Label { get; internal set; }
        /// <summary>
        /// None of the factories set DeviceId, SessionId, UserId or TenantId; the caller fills them
        /// in after building and before reading JsonObject.
        /// </summary>
        public string DeviceId { get; set; }
        /// <summary>
        /// A blank SessionId is replaced by a new GUID in the payload item, but the session context
        /// from ContextsData carries the raw value unchanged.
        /// </summary>
        public string SessionId { get; set; }
        /// <summary>
        /// When this is null the session context carries the literal text "null", not a JSON null.
        /// </summary>
        public string PreviousSessionId { get; set; }
        public string ServiceId { get; set; }
        /// <summary>
        /// Set only by BuildRegisterEvent; the custom data built by UnstructuredEventData does not
        /// include it.
        /// </summary>
        public bool TenantTokenBased { get; set; }
        /// <summary>
        /// Sent as "env"; stays "prod" unless a caller overrides it.
        /// </summary>
        public string EnvironmentName { get; set; } = "prod";
        /// <summary>
        /// Sent as "workspace_id"; the empty default keeps the field present but blank.
        /// </summary>
        public string TenantId  { get; set; } = string.Empty;
        public string UserId { get; set; } = string.Empty;
        public string OsUserSid { get; set; } = string.Empty;
        public string OsUserName { get; set; } = string.Empty;
        /// <summary>
        /// Never null by default; builders replace it with their own dictionary, and it is emitted
        /// as "sub_properties" only when it has at least one entry.
        /// </summary>
        public Dictionary<String, Object> Context { get; internal set; } = new Dictionary<string, object>();
        public bool SchemaValidationAttempted { get; set; }

        /// <summary>
        ///     jsonfiy based on snowplow payload schema
        /// </summary>
        public string JsonObject
        {
            // Recomputed on every read: each call makes new GUIDs for the event id and the
            // session's firstEventId (and for the session id when that is blank), so read it once
            // per send and reuse the string.
            get
            {
                // Envelope with exactly one item, so each ReportingEvent serializes as a
                // one-element batch under the payload_data schema.
                SnowplowData se = new SnowplowData
                {
                    Schema = $"iglu:com.snowplowanalytics.snowplow/payload_data/jsonschema/1-0-4",

                    Data = new SnowplowDataItem[]
                    {
                        new SnowplowDataItem()
                        {
                            Namespace = "DorlaTor.Core.Snowplow",
                            AppId = $"{DorlaTorProcess.ProductName.ToLower()}-win",
                            Platform = PLATFORM,
                            Dtm = new DateTimeOffset(EventTime).ToUnixTimeMilliseconds().ToString(),
                            TimeZone = TimeZoneIds.LocalIana,
                            Event = UNSTRUCTURED_EVENT,
                            Eid = Guid.NewGuid().ToString().ToLower(),
                            Version = $"{DorlaTorProcess.ProductName.ToLower()}-win-{Assembly.GetExecutingAssembly().GetName().Version}",
                            OurData = UnstructuredEventData,
                            UserId = !string.IsNullOrWhiteSpace(UserId) ? UserId : null,
                            SessionId = !string.IsNullOrWhiteSpace(SessionId) ? SessionId : Guid.NewGuid().ToString(),
                            SessionIndex = "1",
                            Context = ContextsData
                        }
                    }
                };

                // Ignoring nulls is what removes the blank-user field from the item; indented
                // output only affects whitespace.
                return JsonConvert.SerializeObject(se, Formatting.Indented,
                    new JsonSerializerSettings() { NullValueHandling = NullValueHandling.Ignore });
            }
        }

        public string ContextsData
        {
            // Builds the session context on every read, serializes it, and returns it
            // Base64-encoded so it can sit in the item as a single string.
            get
            {
                // Uses SessionId as stored, so this can differ from the item's session id when
                // SessionId is blank and JsonObject had to generate one.
                var sessionData = new Dictionary<String, Object>
                {
                    { "sessionId", SessionId }
                };

                // Null becomes the text "null" here; an empty string is kept as an empty string.
                sessionData.Add("previousSessionId", PreviousSessionId ?? "null");
                sessionData.Add("storageMechanism", "LOCAL_STORAGE");
                sessionData.Add("userId", UserId);
                // A fresh GUID each read, separate from the item's event id, so it is not the id
                // of any real event.
                sessionData.Add("firstEventId", Guid.NewGuid().ToString());
                sessionData.Add("sessionIndex", 1);

                // Wraps the session fields in the client_session schema so the collector can
                // validate them as one self-describing entity.
                var session = new SnowplowUnstructedEventDataItem
                {
                    Schema = "iglu:zenrora/client_session/jsonschema/1-0-0",

                    Data = sessionData
                };

                // The contexts envelope holds an array; this code always puts exactly one entity,
                // the session, in it.
                var data = new SnowplowUContextsData
                {
                    Schema = $"iglu:com.snowplowanalytics.snowplow/contexts/jsonschema/1-0-0",

                    Data = new SnowplowUnstructedEventDataItem[] { session }
                };

                var jsonData = JsonConvert.SerializeObject(data, Formatting.Indented,
                    new JsonSerializerSettings() { NullValueHandling = NullValueHandling.Ignore });

                // UTF-8 then Base64: for example the JSON text "{}" would become "e30="; consumers
                // must decode before parsing.
                return Convert.ToBase64String(Encoding.UTF8.GetBytes(jsonData));
            }
        }

        public string UnstructuredEventData
        {
            // Builds the event's own custom data, wraps it twice in self-describing schemas, and
            // returns it Base64-encoded like ContextsData.
            get
            {
                // Fixed values ("Agent", "member", "desktop", "win") sit beside instance fields;
                // os_version and app_version are read from the running process each time this
                // property is evaluated.
                var customData = new Dictionary<String, Object>
                {
                    { "app", "Agent" },
                    { "event_name", EventName },
                    { "tag", Tag },
                    { "action", EventAction ?? string.Empty },
                    { "workspace_id", TenantId },
                    { "user_id", UserId },
                    { "user_type", "member" },
                    { "device_id", DeviceId },
                    { "device_type", "desktop" },
                    { "env", EnvironmentName },
                    { "os", "win" },
                    { "os_version", Environment.OSVersion.Version.ToString() },
                    { "app_version", Assembly.GetExecutingAssembly().GetName().Version!.ToString() }
                };

                // With an empty Context, such as the public-network events create,
                // "sub_properties" is left out instead of sent as an empty object.
                if (Context is not null && Context.Count > 0)
                {
                    customData.Add("sub_properties", Context);
                }

                // Label is added last and only when non-blank, so most events carry no "label" key
                // at all.
                if (!string.IsNullOrWhiteSpace(Label))
                {
                    customData.Add("label", Label);
                }

                // Outer unstruct_event schema wraps the inner agent schema, whose data is the
                // custom dictionary built above.
                var data = new SnowplowUnstructedEventData
                {
                    Schema = $"iglu:com.snowplowanalytics.snowplow/unstruct_event/jsonschema/1-0-0",

                    Data = new SnowplowUnstructedEventDataItem
                    {
                        Schema = $"iglu:zenrora/agent/jsonschema/1-0-0",

                        Data = customData
                    }
                };
                var jsonData = JsonConvert.SerializeObject(data, Formatting.Indented,
                    new JsonSerializerSettings() { NullValueHandling = NullValueHandling.Ignore });
                // Same encoding as ContextsData: UTF-8 bytes of the indented JSON, Base64-encoded.
                return Convert.ToBase64String(Encoding.UTF8.GetBytes(jsonData));
            }
        }

        /// <summary>
        /// Generic builder with no Context entries and no action; callers supply any tag and event
        /// name.
        /// </summary>
        public static ReportingEvent BuildEvent(string tag, string eventName)
        {
            return new ReportingEvent()
            {
                Tag = tag,
                EventName = eventName,
                EventTime = DateTime.Now
            };
        }

        /// <summary>
        /// Carries the value under "wakeup_completion_time" with no unit key and an empty tag,
        /// unlike BuildAwakeToConnectTimeEvent, which adds a milliseconds unit.
        /// </summary>
        public static ReportingEvent BuildAwakeConnectTimeEvent(int timeInSeconds)
        {
            return new ReportingEvent()
            {
                Tag = string.Empty,
                EventName = AWAKE_CONNECT_TIME,
                EventTime = DateTime.Now,
                Context = new()
                {
                    { "wakeup_completion_time", timeInSeconds }
                }
            };
        }

        /// <summary>
        /// Same as BuildEvent but with the tag fixed to "System", for names such as system|sleep or
        /// system|awake.
        /// </summary>
        public static ReportingEvent BuildSystemEvent(string eventName)
        {
            return new ReportingEvent()
            {
                Tag = TAG_SYSTEM,
                EventName = eventName,
                EventTime = DateTime.Now
            };
        }

        /// <summary>
        /// Places the whole event data string under one key; the string is not parsed, so its
        /// structure is up to the caller.
        /// </summary>
        public static ReportingEvent BuildFireflyEvent(string eventData)
        {
            return new ReportingEvent()
            {
                Tag = TAG_TRAFFIC,
                EventName = TRAFFIC_SWG_EVENT_NAME_FIREFLY,
                EventTime = DateTime.Now,
                EventAction = EVENT_ACTION_BROWSE,
                Context = new()
                {
                    { TRAFFIC_SWG_PARAM_FIREFLY_EVENT_DATA, eventData }
                }
            };
        }

        /// <summary>
        /// Builds a structured firefly event: three required fields are always present, and each
        /// optional one appears only when supplied.
        /// </summary>
        public static ReportingEvent BuildFireflyGenericEvent(
            string eventType,
            string initiator,
            string severity,
            int? errorCode = null,
            string? flow = null,
            string? dstIp = null,
            int? dstPort = null,
            string? url = null,
            string? userAgent = null,
            string? httpVersion = null,
            string? fireflyVersion = null)
        {
            // These three keys are added even when their values are null; the optional keys below
            // are added only if set.
            var context = new Dictionary<string, Object>
            {
                { "eventType", eventType },
                { "initiator", initiator },
                { "severity", severity }
            };

            // The check is for null, not zero, so an error code of 0 is still reported.
            if (errorCode != null)
            {
                context["errorCode"] = errorCode.Value;
            }

            if (!string.IsNullOrEmpty(flow))
            {
                context["flow"] = flow;
            }

            // The "network" object appears if either part is present: dstIp "" with dstPort 443
            // gives network = { dstPort: 443 }, and neither present means no "network" key.
            if (!string.IsNullOrEmpty(dstIp) || dstPort != null)
            {
                var network = new Dictionary<string, Object>();

                if (!string.IsNullOrEmpty(dstIp))
                {
                    network["dstIp"] = dstIp;
                }

                if (dstPort != null)
                {
                    network["dstPort"] = dstPort.Value;
                }

                context["network"] = network;
            }

            // Reuses the traffic "url" key so URLs appear under the same name as in the SWG
            // traffic events.
            if (!string.IsNullOrEmpty(url))
            {
                context[TRAFFIC_SWG_PARAM_URL] = url;
            }

            if (!string.IsNullOrEmpty(userAgent))
            {
                context["userAgent"] = userAgent;
            }

            if (!string.IsNullOrEmpty(httpVersion))
            {
                context["httpVersion"] = httpVersion;
            }

            if (!string.IsNullOrEmpty(fireflyVersion))
            {
                context["fireflyVersion"] = fireflyVersion;
            }

            return new ReportingEvent()
            {
                Tag = TAG_TRAFFIC,
                EventName = FIREFLY_GENERIC_EVENT,
                EventTime = DateTime.Now,
                EventAction = EVENT_ACTION_BROWSE,
                Context = context
            };
        }

        /// <summary>
        /// Copies a fixed set of fields from the incoming JSON into Context, skipping missing or
        /// empty ones; any other properties of eventData are ignored.
        /// </summary>
        public static ReportingEvent BuildSwgGenericEvent(JObject eventData)
        {
            var context = new Dictionary<String, Object>();

            // Value<string> yields null for a missing property, and empty strings are skipped too,
            // so both cases leave the key out.
            string? eventType = eventData.Value<string>("eventType");
            if (!string.IsNullOrEmpty(eventType))
                context["eventType"] = eventType;

            string? eventName = eventData.Value<string>("eventName");
            if (!string.IsNullOrEmpty(eventName))
                context["eventName"] = eventName;

            string? module = eventData.Value<string>("module");
            if (!string.IsNullOrEmpty(module))
                context["module"] = module;

            string? uoUrl = eventData.Value<string>("uoUrl");
            if (!string.IsNullOrEmpty(uoUrl))
                context["uoUrl"] = uoUrl;

            string? status = eventData.Value<string>("status");
            if (!string.IsNullOrEmpty(status))
                context["status"] = status;

            string? errorMessage = eventData.Value<string>("errorMessage");
            if (!string.IsNullOrEmpty(errorMessage))
                context["errorMessage"] = errorMessage;

            // Numeric fields are kept whenever present, including 0, because the test is for null
            // rather than for a positive value.
            int? taskIntervalMs = eventData.Value<int?>("taskIntervalMs");
            if (taskIntervalMs != null)
                context["taskIntervalMs"] = taskIntervalMs.Value;

            int? retryAttempt = eventData.Value<int?>("retryAttempt");
            if (retryAttempt != null)
                context["retryAttempt"] = retryAttempt.Value;

            int? errorCode = eventData.Value<int?>("errorCode");
            if (errorCode != null)
                context["errorCode"] = errorCode.Value;

            int? uoIdsProcessed = eventData.Value<int?>("uoIdsProcessed");
            if (uoIdsProcessed != null)
                context["uoIdsProcessed"] = uoIdsProcessed.Value;

            int? routesCount = eventData.Value<int?>("routesCount");
            if (routesCount != null)
                context["routesCount"] = routesCount.Value;

            int? paramsJsonSize = eventData.Value<int?>("paramsJsonSize");
            if (paramsJsonSize != null)
                context["paramsJsonSize"] = paramsJsonSize.Value;

            // A false flag is still reported; only a missing property leaves "routesUpdated" out.
            bool? routesUpdated = eventData.Value<bool?>("routesUpdated");
            if (routesUpdated != null)
                context["routesUpdated"] = routesUpdated.Value;

            // No action is set, so the serialized "action" is an empty string.
            return new ReportingEvent()
            {
                Tag = TAG_SWG,
                EventName = SWG_GENERIC_EVENT,
                EventTime = DateTime.Now,
                Context = context
            };
        }

        /// <exception cref="ArgumentException"></exception>
        public static ReportingEvent BuildRegisterEvent(string eventName, bool tenantTokenBased)
        {
            // Only the three device-register names pass; any other name, including null, throws
            // before an event is created.
            if (eventName != DEVICE_REGISTER
                && eventName != DEVICE_REGISTER_SUCCESS
                && eventName != DEVICE_REGISTER_FAIL)
            {
                throw new ArgumentException($"Invalid register event name: {eventName}");
            }

            return new ReportingEvent()
            {
                Tag = TAG_SIGN_UP,
                EventName = eventName,
                EventTime = DateTime.Now,
                TenantTokenBased = tenantTokenBased
            };
        }

        /// <summary>
        /// Reports a trusted-network HTTPS check; serverName defaults to an empty string, so the
        /// key is always present.
        /// </summary>
        public static ReportingEvent BuildTrustedNetworkHttpsServerEvent(
            TimeSpan interval,
            bool isTrusted,
            bool isCertificateUsed,
            string serverName = "")
        {
            // The interval is sent as TimeSpan text (5 seconds becomes "00:00:05") and isTrusted
            // as "True"/"False" text, while the certificate flag stays a JSON boolean.
            return new ReportingEvent()
            {
                Tag = TAG_NETWORK,
                EventName = NETWORK_NETWORK_TRUSTED_NETWORKS_HTTPS_SERVER_CHECK,
                EventTime = DateTime.Now,
                Context = new()
                {
                    { TRUSTED_NETWORKS_HTTPS_SERVER_TIME_INTERVAL, interval.ToString() },
                    { NETWORK_TRUSTED_NETWORKS_HTTPS_SERVER_IS_TRUSTED, isTrusted.ToString() },
                    { NETWORK_TRUSTED_NETWORKS_HTTPS_SERVER_NAME, serverName },
                    { NETWORK_TRUSTED_NETWORKS_HTTPS_SERVER_IS_USE_CERTIFICATE, isCertificateUsed }
                }
            };
        }

        /// <summary>
        /// Reports turning SWG on or off on a trusted network; the network name defaults to the
        /// wired placeholder when the caller has none.
        /// </summary>
        public static ReportingEvent BuildOnpSwgStatusChangeOnTrustedNetworkEvent(bool enable, bool swgChangeSuccess, string swgChangeError = "", string currentNetworkName = NETWORK_WIRED_DEFAULT_NAME)
        {
            // The operation type becomes "enable" or "disable", and success is sent as
            // "True"/"False" text, not a boolean.
            return new ReportingEvent()
            {
                Tag = TAG_NETWORK,
                EventName = ONP_SWG_STATUS_CHANGE,
                EventTime = DateTime.Now,
                Context = new()
                {
                    { NETWORK_ONP_SWG_OPERATION_TYPE, enable ? "enable" : "disable" },
                    { NETWORK_ONP_SWG_OPERATION_SUCCESS, swgChangeSuccess.ToString() },
                    { NETWORK_ONP_SWG_OPERATION_ERROR, swgChangeError },
                    { NETWORK_ONP_CURRENT_NETWORK_NAME, currentNetworkName },
                }
            };
        }

        /// <summary>
        /// Reports joining a network environment; the same network name is written both as the
        /// current and the trusted network name.
        /// </summary>
        public static ReportingEvent BuildOnpConnectedToEnvironment(string networkName, bool isTrusted, string trustedNetworkType, bool isSwgEnabled)
        {
            // isTrusted and isSwgEnabled stay booleans here, unlike the text flags in the
            // neighbouring builders.
            return new ReportingEvent()
            {
                Tag = TAG_NETWORK,
                EventName = ONP_CONNECTED_TO_ENVIRONMENT,
                EventTime = DateTime.Now,
                Context = new()
                {
                    { NETWORK_ONP_CURRENT_NETWORK_NAME, networkName },
                    { NETWORK_ONP_IS_TRUSTED, isTrusted },
                    { NETWORK_ONP_TRUSTED_NETWORK_TYPE, NETWORK_WIRED_DEFAULT_NAME },
                    { NETWORK_ONP_TRUSTED_NETWORK_NAME, networkName },
                    { NETWORK_ONP_IS_SWG_ENABLED, isSwgEnabled },
                }
            };
        }

        /// <exception cref="ArgumentException"></exception>
        public static ReportingEvent BuildTrafficEvent(
            string originalFullUrl,
            string domainName,
            string url,
            string urlParameters,
            string sourceIp,
            string destinationIp,
            SnowplowTrafficActionType actionType = SnowplowTrafficActionType.Block,
            string[]? categories = null,
            string ruleId = "",
            string ruleName = "")
        {
            // Maps only the four browsing actions; any other value of the enum, such as the
            // malware-protection ones, throws ArgumentException.
            static string TrafficActionTypeToSwgAction(SnowplowTrafficActionType actionType)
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
            }

            // Uses the same four cases as the swg-action mapping, so an action type is either
            // valid for both or throws in the first call.
            static string TrafficActionTypeToEventName(SnowplowTrafficActionType actionType)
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
            }


            // Both mappings run before the event is built, so an unsupported action type throws
            // and no partial event is returned.
            var swgActionType = TrafficActionTypeToSwgAction(actionType);
            var eventName = TrafficActionTypeToEventName(actionType);

            // All ten keys are always written; categories may be null and ruleId and ruleName
            // default to empty strings.
            return new ReportingEvent()
            {
                Tag = TAG_TRAFFIC,
                EventName = eventName,
                EventTime = DateTime.Now,
                EventAction = EVENT_ACTION_BROWSE,
                Context = new()
                {
                    { TRAFFIC_SWG_PARAM_ORIGINAL_FULL_URL, originalFullUrl },
                    { TRAFFIC_SWG_PARAM_DOMAIN_NAME, domainName },
                    { TRAFFIC_SWG_PARAM_URL, url },
                    { TRAFFIC_SWG_PARAM_URL_PARAMETERS, urlParameters },
                    { TRAFFIC_SWG_PARAM_SOURCE_IP, sourceIp },
                    { TRAFFIC_SWG_PARAM_DESTINATION_IP, destinationIp },
                    { TRAFFIC_SWG_PARAM_SWG_ACTION, swgActionType },
                    { TRAFFIC_SWG_PARAM_URL_CATEGORY, categories },
                    { TRAFFIC_SWG_PARAM_RULE_ID, ruleId },
                    { TRAFFIC_SWG_PARAM_RULE_NAME, ruleName }
                }
            };
        }
        /// <summary>
        /// Build event for Malware Protection event's
        /// </summary>
        public static ReportingEvent BuildTrafficMPEvent(
            SnowplowTrafficActionType type,
            string originalFullUrl,
            string domainName,
            string url,
            string urlParameters,
            string sourceIp,
            string destinationIp,
            string[]? categories = null,
            Dictionary<string, string>? additionalData = null)
        {
            // Never throws: the four malware-protection types get specific names and every other
            // type, including the browsing ones, falls back to the generic malware_protection
            // name.
            static string TrafficActionTypeToEventName(SnowplowTrafficActionType type)
            {
                switch (type)
                {
                    case SnowplowTrafficActionType.MPScanSkipped:
                        return TRAFFIC_SWG_EVENT_MALWARE_PROTECTION_SCAN_SKIPPED;

                    case SnowplowTrafficActionType.MPPayloadBlocked:
                        return TRAFFIC_SWG_EVENT_MALWARE_PROTECTION_INFECTED_PAYLOAD;

                    case SnowplowTrafficActionType.MPUpdateSucceeded:
                        return TRAFFIC_SWG_EVENT_MALWARE_PROTECTION_UPDATE_SUCCEEDED;

                    case SnowplowTrafficActionType.MPUpdateFailed:
                        return TRAFFIC_SWG_EVENT_MALWARE_PROTECTION_UPDATE_FAILED;

                    default:
                        return TRAFFIC_SWG_EVENT_MALWARE_PROTECTION;
                }
            }

            var eventName = TrafficActionTypeToEventName(type);

            // Same seven traffic keys as BuildTrafficEvent but without swgAction or rule fields;
            // extra details are merged in afterwards.
            var report = new ReportingEvent()
            {
                Tag = TAG_TRAFFIC,
                EventName = eventName,
                EventTime = DateTime.Now,
                EventAction = EVENT_ACTION_BROWSE,
                Context = new()
                {
                    { TRAFFIC_SWG_PARAM_ORIGINAL_FULL_URL, originalFullUrl },
                    { TRAFFIC_SWG_PARAM_DOMAIN_NAME, domainName },
                    { TRAFFIC_SWG_PARAM_URL, url },
                    { TRAFFIC_SWG_PARAM_URL_PARAMETERS, urlParameters },
                    { TRAFFIC_SWG_PARAM_SOURCE_IP, sourceIp },
                    { TRAFFIC_SWG_PARAM_DESTINATION_IP, destinationIp },
                    { TRAFFIC_SWG_PARAM_URL_CATEGORY, categories },
                }
            };

            // Runs after the core keys are set, so additional entries are appended to this event's
            // Context.
            FillAdditionalDataForMPEvent(additionalData, report);

            return report;
        }

        /// <summary>
        /// Copies up to nine known keys from additionalData into the event's Context as strings;
        /// keys outside that list are ignored.
        /// </summary>
        private static void FillAdditionalDataForMPEvent(Dictionary<string, string>? additionalData, ReportingEvent snowplowEvent)
        {
            // A null map only logs a warning; the event is still returned, just without the extra
            // fields.
            if (additionalData == null)
            {
                _logger.Warn("additionalData is null");
                return;
            }

            // Also guarded with a warning and early return; nothing is copied in that case.
            if (snowplowEvent == null)
            {
                _logger.Warn("yarkonEvent is null");
                return;
            }

            // Extract additional from additionalData
            if (additionalData.ContainsKey("sourceApplicationName"))
            {
                // Add throws on a duplicate key, but none of these nine names match the seven keys
                // BuildTrafficMPEvent already wrote, so each is added at most once.
                snowplowEvent.Context.Add("sourceApplicationName", additionalData["sourceApplicationName"]);
            }

            if (additionalData.ContainsKey("sourceApplicationProcessId"))
            {
                snowplowEvent.Context.Add("sourceApplicationProcessId", additionalData["sourceApplicationProcessId"]);
            }

            if (additionalData.ContainsKey("payloadSize"))
            {
                snowplowEvent.Context.Add("payloadSize", additionalData["payloadSize"]);
            }

            if (additionalData.ContainsKey("mimeType"))
            {
                snowplowEvent.Context.Add("mimeType", additionalData["mimeType"]);
            }

            if (additionalData.ContainsKey("actionReason"))
            {
                snowplowEvent.Context.Add("actionReason", additionalData["actionReason"]);
            }

            if (additionalData.ContainsKey("infectionName"))
            {
                snowplowEvent.Context.Add("infectionName", additionalData["infectionName"]);
            }

            if (additionalData.ContainsKey("infectionType"))
            {
                snowplowEvent.Context.Add("infectionType", additionalData["infectionType"]);
            }

            if (additionalData.ContainsKey("fileName"))
            {
                snowplowEvent.Context.Add("fileName", additionalData["fileName"]);
            }

            if (additionalData.ContainsKey("skipReason"))
            {
                snowplowEvent.Context.Add("skipReason", additionalData["skipReason"]);
            }
        }

        /// <summary>
        /// Builds a network lifecycle event with the network id and name always set and the
        /// disconnect reason and protocol only when given.
        /// </summary>
        public static ReportingEvent BuildNetworkEvent(
            string eventName,
            string networkId,
            string networkName,
            string? protocol = null,
            string? disconnectReason = null)
        {
            // Note the key spelling "networkID", while the name uses the shared "networkName" key.
            var reporti = new ReportingEvent()
            {
                Tag = TAG_NETWORK,
                EventName = eventName,
                EventTime = DateTime.Now,
                Context = new()
                {
                    { "networkID", networkId },
                    { NETWORK_ONP_CURRENT_NETWORK_NAME, networkName }
                }
            };

            // Empty or null reasons are skipped, so connect events normally carry no
            // "disconnectReason".
            if (!string.IsNullOrEmpty(disconnectReason))
            {
                reporti.Context.Add("disconnectReason", disconnectReason);
            }

            if (!string.IsNullOrEmpty(protocol))
            {
                // The protocol is sent as a numeric code in text form, not by name, under
                // "vpn_protocol".
                reporti.Context.Add("vpn_protocol", GetUnifiedVpnProtocolValue(protocol));
            }

            return reporti;
        }

        // Maps the protocol name to its numeric value (0 none, 1 ikev2, 2 wireguard, 3 openvpn).
        private static string GetUnifiedVpnProtocolValue(string protocol)
        {
            // Matching is case-insensitive: "WireGuard" becomes "2", "OpenVPN" becomes "3", and an
            // unlisted value such as "l2tp" becomes "0".
            switch (protocol.ToLowerInvariant())
            {
                case "ikev2": return "1";
                case MTU_PROTOCOL_WIREGUARD: return "2";
                case MTU_PROTOCOL_OPENVPN: return "3";
                default: return "0";
            }
        }

        /// <summary>
        /// Settings toggle without a value; identical in effect to BuildEvent.
        /// </summary>
        public static ReportingEvent BuildSettingsEvent(string tag, string eventName)
        {
            return new ReportingEvent()
            {
                Tag = tag,
                EventName = eventName,
                EventTime = DateTime.Now
            };
        }

        /// <summary>
        /// Records one setting change, using the caller's param as the only Context key; a null
        /// param would make the dictionary throw.
        /// </summary>
        public static ReportingEvent BuildSettingsEvent(
            string tag,
            string eventName,
            string param,
            string newValue)
        {
            return new ReportingEvent()
            {
                Tag = tag,
                EventName = eventName,
                EventTime = DateTime.Now,
                Context = new()
                {
                    { param, newValue }
                }
            };
        }


        /// <summary>
        /// Reports why the network filter failed to start, under the shared "failureReason" key.
        /// </summary>
        public static ReportingEvent BuildNetfilterEventFailedToStart(string failureReason)
        {
            return new ReportingEvent()
            {
                Tag = TAG_NETFILTER,
                EventName = NETFILTER_EVENT_FAILED_TO_START,
                EventTime = DateTime.Now,
                Context = new()
                {
                    { FAILURE_REASON, failureReason }
                }
            };
        }

        /// <summary>
        /// DPC failure with no Context; the given string becomes the event name as-is.
        /// </summary>
        public static ReportingEvent BuilDPCFailureEvent(string eventType)
        {
            return new ReportingEvent()
            {
                Tag = TAG_DPC,
                EventName = eventType,
                EventTime = DateTime.Now
            };
        }

        /// <summary>
        /// Status only; use the overload below when the reconnecting flag is known.
        /// </summary>
        public static ReportingEvent BuildSdpv2StatusEvent(string conntectionStatus)
        {
            return new ReportingEvent()
            {
                Tag = TAG_SDPV2,
                EventName = SDPV2_STATUS_NAME,
                EventTime = DateTime.Now,
                Context = new()
                {
                    { SDPV2_CONNECTION_STATUS, conntectionStatus }
                }
            };
        }

        /// <summary>
        /// Same event name as the single-argument overload with an extra boolean "isReconnecting",
        /// so consumers must accept both shapes.
        /// </summary>
        public static ReportingEvent BuildSdpv2StatusEvent(string conntectionStatus, bool isReconnecting)
        {
            return new ReportingEvent()
            {
                Tag = TAG_SDPV2,
                EventName = SDPV2_STATUS_NAME,
                EventTime = DateTime.Now,
                Context = new()
                {
                    { SDPV2_CONNECTION_STATUS, conntectionStatus },
                    { SDPV2_IS_RECONNECTING, isReconnecting }
                }
            };
        }

        /// <summary>
        /// Both values are stored as given, with no check that errorType is one of the ERROR_TYPE
        /// constants.
        /// </summary>
        public static ReportingEvent BuildSdpv2ErrorEvent(string errorType, string errorText)
        {
            return new ReportingEvent()
            {
                Tag = TAG_SDPV2,
                EventName = SDPV2_ERROR_NAME,
                EventTime = DateTime.Now,
                Context = new()
                {
                    { SDPV2_ERROR_TYPE, errorType },
                    { SDPV2_ERROR_TEXT, errorText }
                }
            };
        }


        /// <summary>
        /// Startup marker with no Context and no action.
        /// </summary>
        public static ReportingEvent BuildStartAgentAppEvent()
        {
            return new ReportingEvent()
            {
                Tag = TAG_STARTUP,
                EventName = START_AGENT_APP,
                EventTime = DateTime.Now
            };
        }


        /// <summary>
        /// "click" tells apart a user-initiated quit (true) from one triggered by the app (false).
        /// </summary>
        public static ReportingEvent BuildQuitAppEvent(bool userClicked)
        {
            return new ReportingEvent()
            {
                Tag = TAG_QUIT_APP,
                EventName = CLICK_QUIT_BUTTON,
                EventTime = DateTime.Now,
                Context = new()
                {
                    { USER_CLICKED_FIELD, userClicked }
                }
            };
        }


        /// <summary>
        /// Unlike the quit event, "click" is always true here because this builder has no
        /// caller-supplied flag.
        /// </summary>
        public static ReportingEvent BuildResetFromSupportTabEvent()
        {
            return new ReportingEvent()
            {
                Tag = TAG_RESET_FROM_SUPPORT_TAB,
                EventName = CLICK_RESET_FROM_SUPPORT_TAB,
                EventTime = DateTime.Now,
                Context = new()
                {
                    { USER_CLICKED_FIELD, true }
                }
            };
        }

        /// <summary>
        /// Same shape as the support-tab reset, differing only in tag and event name.
        /// </summary>
        public static ReportingEvent BuildResetFromMainTabEvent()
        {
            return new ReportingEvent()
            {
                Tag = TAG_RESET_FROM_MAIN_TAB,
                EventName = CLICK_RESET_FROM_MAIN_TAB,
                EventTime = DateTime.Now,
                Context = new()
                {
                    { USER_CLICKED_FIELD, true }
                }
            };
        }

        /// <summary>
        /// Plain marker event for opening the statistics view, with no Context.
        /// </summary>
        public static ReportingEvent BuildStatisticsEnterEvent()
        {
            return new ReportingEvent()
            {
                Tag = TAG_STATISTICS,
                EventName = STATISTICS_ENTER,
                EventTime = DateTime.Now
            };
        }

        /// <summary>
        /// Shared by the three public time builders: stores the value unchanged and labels it
        /// "milliseconds", so 1534.2 ms must be passed as 1534.2, not as seconds.
        /// </summary>
        private static ReportingEvent BuildTimeMeasurementEvent(double timeMeasurement, string eventName, string eventTag)
        {
            return new ReportingEvent()
            {
                Tag = eventTag,
                EventName = eventName,
                EventTime = DateTime.Now,
                Context = new()
                {
                    { TOTAL_EXECUTION_TIME_FIELD, timeMeasurement},
                    { TIME_MEASUREMENT_UNIT_FIELD, CONNECTIONS_TIME_MEASUREMENT_UNIT}
                }
            };
        }


        /// <summary>
        /// Startup-to-connected duration, in milliseconds.
        /// </summary>
        public static ReportingEvent BuildStartupToConnectionTimeEvent(double timeMeasurement)
        {
            return BuildTimeMeasurementEvent(timeMeasurement, METRIC_STARTUP_CONNECT_COMPLETION_TIME, TAG_CONNECT_COMPLETION_TIME);
        }

        /// <summary>
        /// Duration from connect to disconnect, in milliseconds.
        /// </summary>
        public static ReportingEvent BuildConnectToDisconnectTimeEvent(double timeMeasurement)
        {
            return BuildTimeMeasurementEvent(timeMeasurement, METRIC_CONNECT_DISCONNECT_COMPLETION_TIME, TAG_CONNECT_DISCONNECT_TIME);
        }

        /// <summary>
        /// Wake-to-connected duration in milliseconds, under a different name and tag than
        /// BuildAwakeConnectTimeEvent.
        /// </summary>
        public static ReportingEvent BuildAwakeToConnectTimeEvent(double timeMeasurement)
        {
            return BuildTimeMeasurementEvent(timeMeasurement, METRIC_AWAKE_CONNECT_COMPLETION_TIME, TAG_AWAKE_CONNECT_TIME);
        }


        /// <summary>
        /// Records one osquery run: the boolean outcome goes under the "status" key and the
        /// execution time is labelled milliseconds.
        /// </summary>
        public static ReportingEvent BuildDpcOsquery(
            string queryType,
            string query,
            bool status,
            string output,
            double executionTime)
        {
            return new ReportingEvent()
            {
                Tag = TAG_DPC,
                EventName = DPC_OSQUERY,
                EventTime = DateTime.Now,
                Context = new()
                {
                    { "queryType", queryType },
                    { "query", query },
                    { SDPV2_CONNECTION_STATUS, status },
                    { "output", output },
                    { "executionTime", executionTime },
                    { TIME_MEASUREMENT_UNIT_FIELD, CONNECTIONS_TIME_MEASUREMENT_UNIT }
                }
            };
        }


        /// <summary>
        /// Aggregate osquery metric with the same status, output and unit keys as BuildDpcOsquery,
        /// but timing under "totalExecutionTime".
        /// </summary>
        public static ReportingEvent BuildMetricDcpOsquery(double totalExecutionTime, bool status, string output)
        {
            return new ReportingEvent
            {
                Tag = TAG_DPC,
                EventName = METRIC_DPC_OSQUERY,
                EventTime = DateTime.Now,
                Context = new()
                {
                   {TOTAL_EXECUTION_TIME_FIELD, totalExecutionTime },
                   {TIME_MEASUREMENT_UNIT_FIELD, CONNECTIONS_TIME_MEASUREMENT_UNIT },
                   {SDPV2_CONNECTION_STATUS, status},
                    { "output", output }
                }
            };
        }

        /// <summary>
        /// The error type and failure reason are always present; code, message and call stack are
        /// added only when non-empty.
        /// </summary>
        public static ReportingEvent BuildHMErrorMessage(string errorType, string failureReason, string? errorCode = null, string? errorMessage = null, string? callStack = null)
        {
            var context = new Dictionary<string, object>
            {
                { "error_type", errorType },
                { MTU_PARAM_FAILURE_REASON, failureReason }
            };

            if (!string.IsNullOrEmpty(errorCode))
            {
                context.Add("error_code", errorCode);
            }

            if (!string.IsNullOrEmpty(errorMessage))
            {
                context.Add("error_message", errorMessage);
            }

            if (!string.IsNullOrEmpty(callStack))
            {
                context.Add("call_stack", callStack);
            }


            return new ReportingEvent()
            {
                Tag = TAG_ERROR_MSG,
                EventName = HM_ERROR_MESSAGE,
                EventTime = DateTime.Now,
                Context = context
            };
        }

        /// <summary>
        /// Context is set to an empty dictionary, so serialization leaves out "sub_properties" for
        /// this event.
        /// </summary>
        public static ReportingEvent BuildPublicNetworkConnectionSuccessEvent()
        {
            return new ReportingEvent()
            {
                Tag = TAG_NETWORK,
                EventName = NETWORK_PUBLIC_CONNECTION_SUCCESS,
                EventTime = DateTime.Now,
                Context = new()
            };
        }

        /// <summary>
        /// Same empty-Context shape as the success event, differing only in event name.
        /// </summary>
        public static ReportingEvent BuildPublicNetworkConnectionFailEvent()
        {
            return new ReportingEvent()
            {
                Tag = TAG_NETWORK,
                EventName = NETWORK_PUBLIC_CONNECTION_FAIL,
                EventTime = DateTime.Now,
                Context = new()
            };
        }

        /// <summary>
        /// Builds an event for MTU value update
        /// </summary>
        /// <param name="mtuValue">Updated MTU value</param>
        /// <returns>ReportingEvent for MTU update</returns>
        public static ReportingEvent BuildMtuValueUpdatedEvent(int mtuValue)
        {
            // The MTU value is kept as an integer, so it serializes as a JSON number.
            return new ReportingEvent()
            {
                Tag = TAG_NETWORK,
                EventName = MTU_VALUE_UPDATED,
                EventTime = DateTime.Now,
                Context = new()
                {
                    { MTU_PARAM_VALUE, mtuValue }
                }
            };
        }

        /// <summary>
        /// Builds an event for MTU detection failure
        /// </summary>
        /// <param name="failureReason">Reason for failure</param>
        /// <param name="protocol">Protocol used</param>
        /// <param name="baselineMtu">Baseline MTU value</param>
        /// <param name="durationMs">Duration of the operation in milliseconds</param>
        /// <param name="gwIp">Gateway IP (optional)</param>
        /// <param name="lastTestedMtu">Last tested MTU value (optional)</param>
        /// <returns>ReportingEvent for MTU detection failure</returns>
        public static ReportingEvent BuildMtuDetectionFailedEvent(
            string failureReason,
            string protocol,
            int baselineMtu,
            long durationMs,
            string? gwIp = null,
            int? lastTestedMtu = null)
        {
            // The four required fields are always present; the duration stays a long integer of
            // milliseconds.
            var context = new Dictionary<string, object>
            {
                { MTU_PARAM_FAILURE_REASON, failureReason },
                { MTU_PARAM_PROTOCOL, protocol },
                { MTU_PARAM_BASELINE, baselineMtu },
                { MTU_PARAM_DURATION_MS, durationMs }
            };

            // An empty or null gateway IP leaves the "gwIP" key out entirely.
            if (!string.IsNullOrEmpty(gwIp))
            {
                context[MTU_PARAM_GATEWAY_IP] = gwIp;
            }

            // HasValue rather than a positive check, so a last tested MTU of 0 is still reported.
            if (lastTestedMtu.HasValue)
            {
                context[MTU_PARAM_LAST_TESTED] = lastTestedMtu.Value;
            }

            return new ReportingEvent()
            {
                Tag = TAG_NETWORK,
                EventName = MTU_DETECTION_FAILED,
                EventTime = DateTime.Now,
                Context = context
            };
        }
        /// <summary>
        /// Carries the number of days left before the refresh token expires, as given; fractional
        /// days are kept.
        /// </summary>
        public static ReportingEvent BuildWorkspaceAutoLogout(double daysToExpiredRefreshToken)
        {
            var context = new Dictionary<string, object>
            {
                { "daysToExpiredRefreshToken", daysToExpiredRefreshToken },
            };
            return new ReportingEvent()
            {
                Tag = TAG_AUTO_LOGOUT,
                EventName = WORKSPACE_AUTO_LOGOUT,
                EventTime = DateTime.Now,
                Context = context
            };
        }

        /// <summary>
        /// The limit is labelled "minutes", unlike the millisecond unit of the time-measurement
        /// events.
        /// </summary>
        public static ReportingEvent BuildIdleAutoLogout(double signoutLimit)
        {
            var context = new Dictionary<string, object>
            {
                { "signoutLimit", signoutLimit },
                { TIME_MEASUREMENT_UNIT_FIELD, "minutes" }
            };

            return new ReportingEvent
            {
                Tag = TAG_IDLE_AUTO_LOGOUT,
                EventName = IDLE_AUTO_LOGOUT,
                EventTime = DateTime.Now,
                Context = context
            };
        }
    }
}
