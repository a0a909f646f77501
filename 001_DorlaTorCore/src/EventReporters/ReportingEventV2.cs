/*
 * Builds analytics events for the agent and writes each one to the log as a single JSON line
 * before returning it to the caller. Each public builder chooses a tag, a pipe-separated event
 * name and an EventType, then calls BuildUTCTimeSampleEvent; the performance and config snapshot
 * builders instead go through BuildPmEvent. For Start, End and Failed events the class keeps
 * process-wide maps, guarded by a lock, from an event group (the name without its last segment) to
 * the current transaction id and retry count, so a Start must come before its End or Failed for
 * them to share an id. Status and FailedSingle events, and every event built by BuildPmEvent, get
 * a fresh transaction id and use no group state. Callers drive retries through RecordRetryAttempt
 * and can end a group early with CloseGroup.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using DorlaTor.Core;
using DorlaTor.Core.EventReporter;
using DorlaTor.Core.Ipc.Model;
using DorlaTor.Core.SwgAlwaysOn;
using Newtonsoft.Json;
using NLog;

namespace DorlaTor.Core.EventReporters
{
    /// <summary>
    /// Every member shown is static, so all callers in the process share the same group maps,
    /// random generator and lock; there is nothing to construct or dispose.
    /// </summary>
    public class ReportingEventV2
    {
        /// <summary>
        /// Uses a named logger rather than a type-based one, so its output goes wherever the
        /// logging configuration routes the "analytics" name. LogEventToYarkon writes every built
        /// event here at Info level.
        /// </summary>
        private static readonly Logger _logger = LogManager.GetLogger("analytics");

        /// <summary>
        /// Holds the open transaction id for each event group. A Start overwrites the entry, an End
        /// removes it, and a Failed leaves it so that a later End or Failed in the same group
        /// reuses the id. CloseGroup also removes it. An entry for a group that never sees an End
        /// or CloseGroup stays for the life of the process. This map is read and written only under
        /// _transactionIdLock.
        /// </summary>
        private static readonly Dictionary<string, string> _eventGroupToTransactionId = new();
        /// <summary>
        /// Holds the retry count for each event group. Each Start adds one, starting from zero when
        /// the entry is absent. RecordRetryAttempt adds one only when an entry already exists. An
        /// End, a CloseGroup, or a Failed in a group outside _sequenceGroups removes the entry.
        /// Example: two Starts in a row leave the count at 2.
        /// </summary>
        private static readonly Dictionary<string, int> _eventGroupToRetryAttempts = new();

        /// <summary>
        /// A single shared generator supplies the numeric suffix of every transaction id, whether
        /// the id comes from the group path, the Status path or BuildPmEvent.
        /// </summary>
        private static readonly Random _random = new();

        /// <summary>
        /// Guards both group maps together. Each lookup and its matching update of those maps runs
        /// inside one lock on this object, so two builders running at once cannot interleave a read
        /// with the write that depends on it.
        /// </summary>
        private static readonly object _transactionIdLock = new();

        /// <summary>
        /// Lists the groups whose retry count survives a Failed event: "agent|sdp|connect" and
        /// "agent|gtw|connect", after GetEventGroup strips the state. In any other group a Failed
        /// drops the count, so the next Start counts from one again. Calling GetEventGroup inside
        /// this initializer works because NAME_SEPARATOR is a const and needs no static
        /// initialization first.
        /// </summary>
        private static readonly HashSet<string> _sequenceGroups = new()
        {
            GetEventGroup(AGENT_SDP_CONNECT_START),
            GetEventGroup(AGENT_GTW_CONNECT_START)
        };

        /// <summary>
        /// Separates the segments of an event name. GetEventGroup splits on the last occurrence
        /// only, so every segment before it stays part of the group.
        /// </summary>
        private const string NAME_SEPARATOR = "|";
        
        /// <summary>
        /// Produces six fractional digits followed by a literal Z. The DateTime is formatted as
        /// given, with no conversion, so callers must pass a UTC time for the Z to be accurate. The
        /// resulting string serves as both the eventTimeV2 value and the prefix of the transaction
        /// id.
        /// </summary>
        private const string ISO_TIME_FORMAT = "yyyy-MM-dd'T'HH:mm:ss.ffffff'Z'";

        /// <summary>
        /// Sets the range of the transaction id suffix. Random.Next excludes its upper bound, so
        /// the suffix is always a four-digit number from 1000 through 9999.
        /// </summary>
        private const int LOWER_BOUND_RANDOM = 1000;
        private const int UPPER_BOUND_RANDOM = 10000;

        /// <summary>
        /// The builders write eventTimeV2 and transactionId after copying the caller's fields, so a
        /// caller field under either key is overwritten.
        /// </summary>
        public const string EVENT_TIME_V2_FIELD = "eventTimeV2";
        public const string TRANSACTION_ID_FIELD = "transactionId";
        /// <summary>
        /// Several field builders share these two keys. BuildSdpFields adds them only when the
        /// value is non-empty, while BuildInternetStatusFields always writes url, even when it is
        /// null.
        /// </summary>
        public const string IP_ADDRESS_FIELD = "ipAddress";
        public const string URL_FIELD = "url";

        // backend analytics API fields variable names
        public const string CONTEXT_RETRY_ATTEMPTS = "retryAttempts";

        /// <summary>
        /// BuildErrorFields writes these two keys as a pair on every Failed and FailedSingle event,
        /// even when both values are null. The log JSON then shows them as empty strings.
        /// </summary>
        public const string CONTEXT_ERROR_CODE = "errorCode";
        public const string CONTEXT_ERROR_MESSAGE = "errorMessage";

        /// <summary>
        /// BuildGtwFields and BuildPmLatencyInTunnelEvent always write all four gateway keys, null
        /// values included. BuildConfigSnapshotEvent writes them too, but replaces null with an
        /// empty string.
        /// </summary>
        public const string CONTEXT_GTW_REGION_NAME = "gtwRegionName";
        public const string CONTEXT_GTW_COUNTRY_CODE = "gtwCountryCode";
        public const string CONTEXT_GATEWAY_DNS = "gatewayDNS";
        public const string CONTEXT_GATEWAY_ENDPOINT = "gatewayEndpoint";

        /// <summary>
        /// macAddress is stored as passed. BuildNetworkFields hashes networkId with SHA-256, but
        /// AddVpnNetworkFields stores it unchanged for the performance events. Only
        /// AddVpnNetworkFields uses networkName.
        /// </summary>
        public const string MAC_ADDRESS_FIELD = "macAddress";
        public const string NETWORK_ID_FIELD = "networkId";
        public const string NETWORK_NAME_FIELD = "networkName";

        /// <summary>
        /// Keys for the FailedSingle status builders. connectionType appears on router and internet
        /// status events, and the next three keys appear on health status events, where stateAge
        /// holds a number of seconds as text.
        /// </summary>
        public const string CONTEXT_CONNECTION_TYPE = "connectionType";
        public const string CONTEXT_HEALTH_CHECK_TYPE = "healthCheckType";
        public const string CONTEXT_CURRENT_VPN_STATE = "currentVpnState";
        public const string CONTEXT_STATE_AGE = "stateAge";
        /// <summary>
        /// outcomeType goes on policy execution failures and dpcState on policy fetch failures. In
        /// both cases a null value is replaced with an empty string, so the key is always present.
        /// </summary>
        public const string CONTEXT_OUTCOME_TYPE = "outcomeType";
        public const string CONTEXT_DPC_STATE = "dpcState";
        
        /// <summary>
        /// BuildConfigSnapshotEvent writes every key from snapshotPoint through activeFeatureFlags
        /// on each snapshot. decisionReason and configSnapshotTransactionId appear only on the
        /// event from BuildDecisionNotConnectToGtwEvent.
        /// </summary>
        public const string CONTEXT_DECISION_REASON = "decisionReason";
        public const string CONTEXT_CONFIG_SNAPSHOT_TRANSACTION_ID = "configSnapshotTransactionId";
        public const string CONTEXT_SNAPSHOT_POINT = "snapshotPoint";
        public const string CONTEXT_ALWAYS_ON = "alwaysOn";
        public const string CONTEXT_KILL_SWITCH = "killSwitch";
        public const string CONTEXT_LAN_ISOLATION = "lanIsolation";
        public const string CONTEXT_WIFI_SECURITY = "wifiSecurity";
        public const string CONTEXT_CONNECT_ON_LAUNCH = "connectOnLaunch";
        public const string CONTEXT_DISABLE_SIGN_OUT = "disableSignOut";
        public const string CONTEXT_BLOCK_UNINSTALL = "blockUninstall";
        public const string CONTEXT_FORCED_UPDATE = "forcedUpdate";
        public const string CONTEXT_SILENT_UPDATE = "silentUpdate";
        public const string CONTEXT_USE_VPN_DNS = "useVpnDNS";
        public const string CONTEXT_USE_CUSTOM_DNS = "useCustomDNS";
        public const string CONTEXT_USE_DNS_FILTERING = "useDNSFiltering";
        public const string CONTEXT_IS_PRIVATE = "isPrivate";
        public const string CONTEXT_ALLOW_ACCESS_PUBLIC_LOCATION = "allowAccessPublicLocation";
        public const string CONTEXT_TRUSTED_WIRELESS_NETWORK = "trustedWirelessNetwork";
        public const string CONTEXT_SPLIT_TUNNEL_MODE = "splitTunnelMode";
        public const string CONTEXT_SESSION_EXPIRATION_INTERVAL = "sessionExpirationPeriodicCheckInterval";
        public const string CONTEXT_SDP_URL = "sdpUrl";
        public const string CONTEXT_SDP_IP_ADDRESS = "sdpIpAddress";
        public const string CONTEXT_OPENVPN_PROTOCOL = "openVPNProtocol";
        public const string CONTEXT_SERVICE_TYPE = "serviceType";
        public const string CONTEXT_ACTIVE_FEATURE_FLAGS = "activeFeatureFlags";

        /// <summary>
        /// Values a caller can pass as snapshotPoint. BuildConfigSnapshotEvent does not check the
        /// value against these; it only replaces null with an empty string.
        /// </summary>
        public const string SNAPSHOT_POINT_LOGIN = "login";
        public const string SNAPSHOT_POINT_SDP = "sdp";
        public const string SNAPSHOT_POINT_GTW = "gtw";

        /// <summary>
        /// Values for the splitTunnelMode key. The full-tunnel value is the parameter default in
        /// BuildConfigSnapshotEvent and is also what a null argument is replaced with there.
        /// </summary>
        public const string SPLIT_TUNNEL_MODE_FULL = "fullTunnel";
        public const string SPLIT_TUNNEL_MODE_EXCLUSION = "stExclusionMode";
        public const string SPLIT_TUNNEL_MODE_INCLUSION = "stInclusionMode";

        // Tags
        public const string TAG_DPC_POLICY_EXECUTION_START = "DPC Policy Execution Start";
        /// <summary>
        /// Each tag is a human-readable label paired with one event name below. Every builder
        /// passes the matching pair, and the tag is copied to ReportingEvent.Tag unchanged. Tags
        /// are never parsed, so only the event name decides the group.
        /// </summary>
        public const string TAG_DPC_POLICY_EXECUTION_END = "DPC Policy Execution End";
        public const string TAG_DPC_POLICY_EXECUTION_FAILED = "DPC Policy Execution Failed";

        public const string TAG_GET_DPC_POLICY_START = "DPC Get DPC Policy Start";
        public const string TAG_GET_DPC_POLICY_END = "DPC Get DPC Policy End";
        public const string TAG_GET_DPC_POLICY_FAILED = "DPC Get DPC Policy Failed";

        public const string TAG_GTW_CONNECT_START = "GTW Connect Start";
        public const string TAG_GTW_CONNECT_END = "GTW Connect End";
        public const string TAG_GTW_CONNECT_FAILED = "GTW Connect Failed";
        public const string TAG_GTW_DISCONNECT_START = "GTW Disconnect Start";
        public const string TAG_GTW_DISCONNECT_END = "GTW Disconnect End";
        public const string TAG_GTW_DISCONNECT_FAILED = "GTW Disconnect Failed";

        /// <summary>
        /// The word "Single" in this tag and the ones below is only text. Whether an event joins a
        /// group depends solely on the EventType its builder passes.
        /// </summary>
        public const string TAG_NETWORK_TUNNEL_STATUS_FAILED_SINGLE = "Network Tunnel Status Failed Single";

        public const string TAG_LOGIN_DEVICE_REGISTER_START = "Login Device Register Start";
        public const string TAG_LOGIN_DEVICE_REGISTER_END = "Login Device Register End";
        public const string TAG_LOGIN_DEVICE_REGISTER_FAILED = "Login Device Register Failed";
        public const string TAG_LOGIN_EVBEZO_API_ACQUIRE_TOKENS_START = "Login EVBEZO API Acquire Tokens Start";
        public const string TAG_LOGIN_EVBEZO_API_ACQUIRE_TOKENS_END = "Login EVBEZO API Acquire Tokens End";
        public const string TAG_LOGIN_EVBEZO_API_ACQUIRE_TOKENS_FAILED = "Login EVBEZO API Acquire Tokens Failed";
        public const string TAG_LOGIN_SILENT_SSO_SUCCEEDED = "Login Silent SSO Succeeded";
        public const string TAG_LOGIN_SILENT_SSO_FAILED = "Login Silent SSO Failed";

        public const string TAG_LOGOUT_EVBEZO_API_LOGOUT_START = "Logout EVBEZO API Logout Start";
        public const string TAG_LOGOUT_EVBEZO_API_LOGOUT_END = "Logout EVBEZO API Logout End";
        public const string TAG_LOGOUT_EVBEZO_API_LOGOUT_FAILED = "Logout EVBEZO API Logout Failed";

        public const string TAG_INIT_AGENT_WOKEN_UP_END = "Init Agent Woken Up End";
        public const string TAG_INIT_AGENT_WOKEN_UP_START = "Init Agent Woken Up Start";
        public const string TAG_INIT_MANUAL_CONNECT_START_SINGLE = "Init Manual Connect Start Single";
        public const string TAG_INIT_START_AGENT_APP_END = "Init Start Agent App End";
        public const string TAG_INIT_START_AGENT_APP_START = "Init Start Agent App Start";
        public const string TAG_LOGIN_EVBEZO_WEB_CLIENT_LOGIN_END = "Login EVBEZO Web Client Login End";
        public const string TAG_LOGIN_EVBEZO_WEB_CLIENT_LOGIN_FAILED = "Login EVBEZO Web Client Login Failed";
        public const string TAG_LOGIN_EVBEZO_WEB_CLIENT_LOGIN_START = "Login EVBEZO Web Client Login Start";

        public const string TAG_NETWORK_KILL_SWITCH_ENABLE_END = "Network Kill Switch Enable End";
        public const string TAG_NETWORK_KILL_SWITCH_ENABLE_FAILED = "Network Kill Switch Enable Failed";
        public const string TAG_NETWORK_KILL_SWITCH_ENABLE_START = "Network Kill Switch Enable Start";
        public const string TAG_NETWORK_KILL_SWITCH_DISABLE_END = "Network Kill Switch Disable End";
        public const string TAG_NETWORK_KILL_SWITCH_DISABLE_FAILED = "Network Kill Switch Disable Failed";
        public const string TAG_NETWORK_KILL_SWITCH_DISABLE_START = "Network Kill Switch Disable Start";
        public const string TAG_NETWORK_SPLIT_EXCLUDE_END = "Network Split Exclude End";
        public const string TAG_NETWORK_SPLIT_EXCLUDE_FAILED = "Network Split Exclude Failed";
        public const string TAG_NETWORK_SPLIT_EXCLUDE_START = "Network Split Exclude Start";
        public const string TAG_NETWORK_SPLIT_INCLUDE_END = "Network Split Include End";
        public const string TAG_NETWORK_SPLIT_INCLUDE_FAILED = "Network Split Include Failed";
        public const string TAG_NETWORK_SPLIT_INCLUDE_START = "Network Split Include Start";
        public const string TAG_NETWORK_CHANGE_END = "Network Change End";
        public const string TAG_NETWORK_CHANGE_FAILED = "Network Change Failed";
        public const string TAG_NETWORK_CHANGE_START = "Network Change Start";
        public const string TAG_NETWORK_LAN_ISOLATION_ENABLE_START = "Network LAN Isolation Enable Start";
        public const string TAG_NETWORK_LAN_ISOLATION_ENABLE_END = "Network LAN Isolation Enable End";
        public const string TAG_NETWORK_LAN_ISOLATION_ENABLE_FAILED = "Network LAN Isolation Enable Failed";
        public const string TAG_NETWORK_LAN_ISOLATION_DISABLE_START = "Network LAN Isolation Disable Start";
        public const string TAG_NETWORK_LAN_ISOLATION_DISABLE_END = "Network LAN Isolation Disable End";
        public const string TAG_NETWORK_LAN_ISOLATION_DISABLE_FAILED = "Network LAN Isolation Disable Failed";

        /// <summary>
        /// The SDP connect tags go with the sequence group "agent|sdp|connect". The SDP logout, SWG
        /// validation and SWG refresh tags each belong to an ordinary group.
        /// </summary>
        public const string TAG_SDP_CONNECT_START = "SDP Connect Start";
        public const string TAG_SDP_CONNECT_END = "SDP Connect End";
        public const string TAG_SDP_CONNECT_FAILED = "SDP Connect Failed";
        public const string TAG_SDP_LOGOUT_START = "SDP Logout Start";
        public const string TAG_SDP_LOGOUT_END = "SDP Logout End";
        public const string TAG_SDP_LOGOUT_FAILED = "SDP Logout Failed";
        public const string TAG_SWG_VALIDATION_START = "SWG Validation Start";
        public const string TAG_SWG_VALIDATION_END = "SWG Validation End";
        public const string TAG_SWG_VALIDATION_FAILED = "SWG Validation Failed";
        public const string TAG_SWG_REFRESH_START = "SWG Refresh Start";
        public const string TAG_SWG_REFRESH_END = "SWG Refresh End";
        public const string TAG_SWG_REFRESH_FAILED = "SWG Refresh Failed";
        public const string TAG_NETWORK_STATUS_TRUSTED_START_SINGLE = "Network Status Trusted Start Single";
        public const string TAG_NETWORK_STATUS_UNTRUSTED_START_SINGLE = "Network Status Untrusted Start Single";

        public const string TAG_SETTINGS_ALWAYS_ON_STATUS_ENABLED_START_SINGLE = "Settings Always On Status Enabled Start Single";
        public const string TAG_SETTINGS_ALWAYS_ON_STATUS_DISABLED_START_SINGLE = "Settings Always On Status Disabled Start Single";
        public const string TAG_WIFI_STATUS_CONNECTED_START_SINGLE = "Wifi Status Connected Start Single";
        public const string TAG_WIFI_STATUS_DISCONNECTED_START_SINGLE = "Wifi Status Disconnected Start Single";
        public const string TAG_LAN_STATUS_CONNECTED_START_SINGLE = "LAN Status Connected Start Single";
        public const string TAG_LAN_STATUS_DISCONNECTED_START_SINGLE = "LAN Status Disconnected Start Single";
        public const string TAG_WIFI_STATUS_SECURED_START_SINGLE = "Wifi Status Secured Start Single";
        public const string TAG_WIFI_STATUS_NOT_SECURED_START_SINGLE = "Wifi Status Not Secured Start Single";
        public const string TAG_WIFI_SECURITY_CHECK_START = "Wifi Security Check Start";
        public const string TAG_WIFI_SECURITY_CHECK_END = "Wifi Security Check End";
        public const string TAG_WIFI_SECURITY_CHECK_FAILED = "Wifi Security Check Failed";
        public const string TAG_PM_LATENCY_OUT_TUNNEL = "PM Latency Out Tunnel Endpoint Start Single";
        public const string TAG_PM_LATENCY_IN_TUNNEL = "PM Latency In Tunnel Endpoint Start Single";
        public const string TAG_PM_OS_PERF_METRICS = "PM OS Perf Metrics Start Single";
        public const string TAG_NETWORK_ROUTER_STATUS_FAILED_SINGLE = "Network Router Status Failed Single";
        public const string TAG_AGENT_HEALTH_STATUS_FAILED_SINGLE = "Agent Health Status Failed Single";
        public const string TAG_NETWORK_INTERNET_STATUS_FAILED_SINGLE = "Network Internet Status Failed Single";
        public const string TAG_CONFIG_SNAPSHOT_START_SINGLE = "Config Snapshot Start Single";
        public const string TAG_INIT_INSTALLATION_ID_INPUTS_START_SINGLE = "Init Installation Id Inputs Start Single";
        public const string TAG_DECISION_NOT_CONNECT_TO_GTW = "Decision Not Connect To GTW";

        /// <summary>
        /// Tags for the detection events. Every builder for these emits a Status event, so none of
        /// them take part in group tracking.
        /// </summary>
        public const string TAG_CHINA_DETECTION_TRIGGERED = "China Detection Triggered";
        public const string TAG_CHINA_DETECTION_DETECTED = "China Detection Detected";
        public const string TAG_CHINA_PROBE_FAILED = "China Probe Failed";
        public const string TAG_CHINA_LICENSE_RECEIVED = "China License Received";
        public const string TAG_CHINA_ENV_SWITCHED = "China Env Switched";
        public const string TAG_CHINA_FIREFLY_STOPPED = "China FireFly Stopped";
        public const string TAG_CHINA_FIREFLY_RESTARTED = "China FireFly Restarted";

        // Event Names
        public const string AGENT_DPC_EXECUTE_POLICY_START = "agent|dpc|execute-policy|start";
        /// <summary>
        /// Each event name has four pipe-separated segments, and the last one is the state.
        /// GetEventGroup drops that state, so the start, end and failed names of one action share a
        /// group. For example, "agent|dpc|execute-policy|start" and
        /// "agent|dpc|execute-policy|failed" both map to "agent|dpc|execute-policy".
        /// </summary>
        public const string AGENT_DPC_EXECUTE_POLICY_END = "agent|dpc|execute-policy|end";
        public const string AGENT_DPC_EXECUTE_POLICY_FAILED = "agent|dpc|execute-policy|failed";

        public const string AGENT_DPC_GET_DPC_POLICY_START = "agent|dpc|get-dpc-policy|start";
        public const string AGENT_DPC_GET_DPC_POLICY_END = "agent|dpc|get-dpc-policy|end";
        public const string AGENT_DPC_GET_DPC_POLICY_FAILED = "agent|dpc|get-dpc-policy|failed";

        public const string AGENT_GTW_CONNECT_START = "agent|gtw|connect|start";
        public const string AGENT_GTW_CONNECT_END = "agent|gtw|connect|end";
        public const string AGENT_GTW_CONNECT_FAILED = "agent|gtw|connect|failed";
        public const string AGENT_GTW_DISCONNECT_START = "agent|gtw|disconnect|start";
        public const string AGENT_GTW_DISCONNECT_END = "agent|gtw|disconnect|end";
        public const string AGENT_GTW_DISCONNECT_FAILED = "agent|gtw|disconnect|failed";

        /// <summary>
        /// Only the last segment is dropped here as well, so this name would map to the group
        /// "agent|network|tunnel-status". Its builder sends it as FailedSingle, however, and that
        /// type never touches the group maps.
        /// </summary>
        public const string AGENT_NETWORK_TUNNEL_STATUS_FAILED_SINGLE = "agent|network|tunnel-status|failed-single";

        public const string AGENT_LOGIN_DEVICE_REGISTER_START = "agent|login|device-register|start";
        public const string AGENT_LOGIN_DEVICE_REGISTER_END = "agent|login|device-register|end";
        public const string AGENT_LOGIN_DEVICE_REGISTER_FAILED = "agent|login|device-register|failed";
        /// <summary>
        /// The three names of one action must match in every segment except the last. If one middle
        /// segment differed, that name would fall into a different group from its Start and would
        /// get a standalone transaction id.
        /// </summary>
        public const string AGENT_LOGIN_EVBEZO_API_ACQUIRE_TOKENS_START = "agent|login|evbezo-api-aquire-tokens|start";
        public const string AGENT_LOGIN_EVBEZO_API_ACQUIRE_TOKENS_END = "agent|login|evbezo-api-aquire-tokens|end";
        public const string AGENT_LOGIN_EVBEZO_API_ACQUIRE_TOKENS_FAILED = "agent|login|evbezo-api-aquire-tokens|failed";
        public const string AGENT_LOGIN_SILENT_SSO_SUCCEEDED = "agent|login|silent-sso|succeeded";
        public const string AGENT_LOGIN_SILENT_SSO_FAILED = "agent|login|silent-sso|failed";

        public const string AGENT_LOGOUT_EVBEZO_API_LOGOUT_START = "agent|logout|evbezo-api-logout|start";
        public const string AGENT_LOGOUT_EVBEZO_API_LOGOUT_END = "agent|logout|evbezo-api-logout|end";
        public const string AGENT_LOGOUT_EVBEZO_API_LOGOUT_FAILED = "agent|logout|evbezo-api-logout|failed";

        public const string USER_INIT_AGENT_WOKEN_UP_END = "user|init|agent-woken-up|end";
        public const string USER_INIT_AGENT_WOKEN_UP_START = "user|init|agent-woken-up|start";
        public const string USER_INIT_MANUAL_CONNECT_START_SINGLE = "user|init|manual-connect|start-single";
        public const string USER_INIT_START_AGENT_APP_END = "user|init|start-agent-app|end";
        public const string USER_INIT_START_AGENT_APP_START = "user|init|start-agent-app|start";
        public const string USER_LOGIN_EVBEZO_WEB_CLIENT_LOGIN_END = "user|login|evbezo-web-client-login|end";
        public const string USER_LOGIN_EVBEZO_WEB_CLIENT_LOGIN_FAILED = "user|login|evbezo-web-client-login|failed";
        public const string USER_LOGIN_EVBEZO_WEB_CLIENT_LOGIN_START = "user|login|evbezo-web-client-login|start";

        public const string AGENT_NETWORK_KILL_SWITCH_ENABLE_END = "agent|network|kill-switch-enable|end";
        public const string AGENT_NETWORK_KILL_SWITCH_ENABLE_FAILED = "agent|network|kill-switch-enable|failed";
        public const string AGENT_NETWORK_KILL_SWITCH_ENABLE_START = "agent|network|kill-switch-enable|start";
        public const string AGENT_NETWORK_KILL_SWITCH_DISABLE_END = "agent|network|kill-switch-disable|end";
        public const string AGENT_NETWORK_KILL_SWITCH_DISABLE_FAILED = "agent|network|kill-switch-disable|failed";
        public const string AGENT_NETWORK_KILL_SWITCH_DISABLE_START = "agent|network|kill-switch-disable|start";
        public const string AGENT_NETWORK_SPLIT_EXCLUDE_END = "agent|network|split-exclude|end";
        public const string AGENT_NETWORK_SPLIT_EXCLUDE_FAILED = "agent|network|split-exclude|failed";
        public const string AGENT_NETWORK_SPLIT_EXCLUDE_START = "agent|network|split-exclude|start";
        public const string AGENT_NETWORK_SPLIT_INCLUDE_END = "agent|network|split-include|end";
        public const string AGENT_NETWORK_SPLIT_INCLUDE_FAILED = "agent|network|split-include|failed";
        public const string AGENT_NETWORK_SPLIT_INCLUDE_START = "agent|network|split-include|start";
        public const string USER_NETWORK_NETWORK_CHANGE_END = "user|network|network-change|end";
        public const string USER_NETWORK_NETWORK_CHANGE_FAILED = "user|network|network-change|failed";
        public const string USER_NETWORK_NETWORK_CHANGE_START = "user|network|network-change|start";
        public const string AGENT_NETWORK_LAN_ISOLATION_ENABLE_START = "agent|network|lan-isolation-enable|start";
        public const string AGENT_NETWORK_LAN_ISOLATION_ENABLE_END = "agent|network|lan-isolation-enable|end";
        public const string AGENT_NETWORK_LAN_ISOLATION_ENABLE_FAILED = "agent|network|lan-isolation-enable|failed";
        public const string AGENT_NETWORK_LAN_ISOLATION_DISABLE_START = "agent|network|lan-isolation-disable|start";
        public const string AGENT_NETWORK_LAN_ISOLATION_DISABLE_END = "agent|network|lan-isolation-disable|end";
        public const string AGENT_NETWORK_LAN_ISOLATION_DISABLE_FAILED = "agent|network|lan-isolation-disable|failed";

        /// <summary>
        /// Together with the gtw connect names, these make up the two sequence groups in
        /// _sequenceGroups, where a Failed event keeps the retry count instead of clearing it.
        /// </summary>
        public const string AGENT_SDP_CONNECT_START = "agent|sdp|connect|start";
        public const string AGENT_SDP_CONNECT_END = "agent|sdp|connect|end";
        public const string AGENT_SDP_CONNECT_FAILED = "agent|sdp|connect|failed";
        public const string AGENT_SDP_LOGOUT_START = "agent|sdp|logout|start";
        public const string AGENT_SDP_LOGOUT_END = "agent|sdp|logout|end";
        public const string AGENT_SDP_LOGOUT_FAILED = "agent|sdp|logout|failed";
        public const string AGENT_SWG_VALIDATION_START = "agent|swg|validation|start";
        public const string AGENT_SWG_VALIDATION_END = "agent|swg|validation|end";
        public const string AGENT_SWG_VALIDATION_FAILED = "agent|swg|validation|failed";
        public const string AGENT_SWG_REFRESH_START = "agent|swg|refresh|start";
        public const string AGENT_SWG_REFRESH_END = "agent|swg|refresh|end";
        public const string AGENT_SWG_REFRESH_FAILED = "agent|swg|refresh|failed";
        /// <summary>
        /// Names ending in start-single go to Status builders, each of which gets a fresh
        /// transaction id. The segment itself has no effect on tracking.
        /// </summary>
        public const string AGENT_NETWORK_NETWORK_STATUS_TRUSTED_START_SINGLE = "agent|network|network-status-trusted|start-single";
        public const string AGENT_NETWORK_NETWORK_STATUS_UNTRUSTED_START_SINGLE = "agent|network|network-status-untrusted|start-single";

        public const string AGENT_SETTINGS_ALWAYS_ON_STATUS_ENABLED_START_SINGLE = "agent|settings|always-on-status-enabled|start-single";
        public const string AGENT_SETTINGS_ALWAYS_ON_STATUS_DISABLED_START_SINGLE = "agent|settings|always-on-status-disabled|start-single";
        public const string USER_NETWORK_WIFI_STATUS_CONNECTED_START_SINGLE = "user|network|wifi-status-connected|start-single";
        public const string USER_NETWORK_WIFI_STATUS_DISCONNECTED_START_SINGLE = "user|network|wifi-status-disconnected|start-single";
        public const string USER_NETWORK_LAN_STATUS_CONNECTED_START_SINGLE = "user|network|lan-status-connected|start-single";
        public const string USER_NETWORK_LAN_STATUS_DISCONNECTED_START_SINGLE = "user|network|lan-status-disconnected|start-single";
        public const string AGENT_NETWORK_WIFI_STATUS_SECURED_START_SINGLE = "agent|network|wifi-status-secured|start-single";
        public const string AGENT_NETWORK_WIFI_STATUS_NOT_SECURED_START_SINGLE = "agent|network|wifi-status-not-secured|start-single";
        public const string AGENT_NETWORK_WIFI_SECURITY_CHECK_START = "agent|network|wifi-security-check|start";
        public const string AGENT_NETWORK_WIFI_SECURITY_CHECK_END = "agent|network|wifi-security-check|end";
        public const string AGENT_NETWORK_WIFI_SECURITY_CHECK_FAILED = "agent|network|wifi-security-check|failed";

        public const string AGENT_NETWORK_LATENCY_OUT_TUNNEL_START_SINGLE = "agent|network|latency-out-tunnel-endpoint|start-single";
        public const string AGENT_NETWORK_LATENCY_IN_TUNNEL_START_SINGLE = "agent|network|latency-in-tunnel-endpoint|start-single";
        public const string AGENT_OS_PERF_METRICS_START_SINGLE = "agent|os|perf-metrics|start-single";
        public const string AGENT_NETWORK_ROUTER_STATUS_FAILED_SINGLE = "agent|network|router-status|failed-single";
        public const string AGENT_HEALTH_STATUS_FAILED_SINGLE = "agent|health|status|failed-single";
        public const string AGENT_NETWORK_INTERNET_STATUS_FAILED_SINGLE = "agent|network|internet-status|failed-single";
        public const string AGENT_CONFIG_SNAPSHOT_START_SINGLE = "agent|config|snapshot|start-single";
        public const string AGENT_INIT_INSTALLATION_ID_INPUTS_START_SINGLE = "agent|init|installation-id-inputs|start-single";

        /// <summary>
        /// Keys for the installation id inputs event. GetSystemUuidState returns exactly one of the
        /// four uuidState strings declared just below.
        /// </summary>
        public const string CONTEXT_HOSTNAME = "hostname";
        public const string CONTEXT_SYSTEM_UUID_SHA256 = "systemUuidSha256";
        public const string CONTEXT_UUID_STATE = "uuidState";
        public const string UUID_STATE_VALID = "valid";
        public const string UUID_STATE_EMPTY = "empty";
        public const string UUID_STATE_ALL_ZERO = "all_zero";
        public const string UUID_STATE_ALL_FF = "all_ff";
        /// <summary>
        /// This name would map to the group "agent|decision|status-not-connect-to-gtw", but it is
        /// sent as a Status event, so it never enters the group maps.
        /// </summary>
        public const string AGENT_DECISION_NOT_CONNECT_TO_GTW_START_SINGLE = "agent|decision|status-not-connect-to-gtw|start-single";

        /// <summary>
        /// The detection event names end in segments such as triggered, detected or switched
        /// instead of start, end or failed. All of them are built as Status events.
        /// </summary>
        public const string AGENT_CHINA_DETECTION_TRIGGERED = "agent|china|detection|triggered";
        public const string AGENT_CHINA_DETECTION_DETECTED = "agent|china|detection|detected";
        public const string AGENT_CHINA_PROBE_FAILED = "agent|china|probe|failed";
        public const string AGENT_CHINA_LICENSE_RECEIVED = "agent|china|license|received";
        public const string AGENT_CHINA_ENV_SWITCHED = "agent|china|env|switched";
        public const string AGENT_CHINA_FIREFLY_STOPPED = "agent|china|firefly|stopped";
        public const string AGENT_CHINA_FIREFLY_RESTARTED = "agent|china|firefly|restarted";

        /// <summary>
        /// Context keys of the detection events. Every value is stored as a string: booleans go
        /// through FormatBool, numbers through invariant-culture ToString, and null strings become
        /// empty.
        /// </summary>
        public const string CONTEXT_CHINA_TRIGGER = "trigger";
        public const string CONTEXT_CHINA_PROBE_RESULT = "probeResult";
        public const string CONTEXT_CHINA_DECISION = "decision";
        public const string CONTEXT_CHINA_LATENCY_MS = "latencyMs";
        public const string CONTEXT_CHINA_ERROR_TYPE = "errorType";
        public const string CONTEXT_CHINA_LICENSE = "chinaLicense";
        public const string CONTEXT_CHINA_SOURCE = "source";
        public const string CONTEXT_CHINA_CHANGED = "changed";
        public const string CONTEXT_CHINA_DIRECTION = "direction";
        public const string CONTEXT_CHINA_REASON = "reason";
        public const string CONTEXT_CHINA_DURATION_MS = "durationMs";
        public const string CONTEXT_CHINA_FROM_ENV = "fromEnv";
        public const string CONTEXT_CHINA_TO_ENV = "toEnv";

        /// <summary>
        /// BuildChinaLicenseReceivedEvent writes this fixed source value on every license event;
        /// callers have no parameter to change it.
        /// </summary>
        public const string CHINA_SOURCE_INFO_ACK = "infoACK";

        /// <summary>
        /// Values for the direction and trigger keys. The builders store whatever string they
        /// receive and do not compare it with these constants.
        /// </summary>
        public const string CHINA_DIRECTION_TO_CHINA = "to-china";
        public const string CHINA_DIRECTION_TO_GLOBAL = "to-global";

        public const string CHINA_TRIGGER_NETWORK_CHANGE = "network-change";
        public const string CHINA_TRIGGER_MANUAL = "manual";
        public const string CHINA_TRIGGER_FRESH_INSTALL = "fresh-install";
        public const string CHINA_TRIGGER_VPN_STATE_REARM = "vpn-state-rearm";

        /// <summary>
        /// Reason values for the environment switch, stop and restart events. The builders pass any
        /// reason string through unchanged.
        /// </summary>
        public const string CHINA_REASON_DETECTION = "detection";
        public const string CHINA_REASON_LICENSE = "license";

        // FireFly stop/restart reason: SWG pushed the on-call directly.
        // Distinct from CHINA_REASON_DETECTION (= pilot probe disconnect).
        public const string CHINA_FIREFLY_REASON_SWG_PUSH = "swg-push";

        /// <summary>
        /// BuildLogJson writes the event name under this key first in every logged JSON object.
        /// Context entries are written after it, so a context key with the same name would replace
        /// it.
        /// </summary>
        public const string JSON_EVENT_TYPE = "eventType";
        
        /// <summary>
        /// Builds an id from the formatted event time, an underscore and the four-digit random
        /// suffix, for example "&lt;time&gt;_4821". Two events built with the same time differ only
        /// by the suffix. The same lock does not cover this method, because the Status path and
        /// BuildPmEvent call it outside the lock.
        /// </summary>
        private static string GenerateTransactionId(string formattedUtcTime)
        {
            return $"{formattedUtcTime}_{_random.Next(LOWER_BOUND_RANDOM, UPPER_BOUND_RANDOM)}";
        }

        /// <summary>
        /// Returns an event group by trimming the trailing state segment from the event name. Transaction ids and retry attempts are tracked per event group. Never use raw state event names to identify transaction groups.
        /// </summary>
        /// <param name="eventName"></param>
        /// <returns></returns>
        private static string GetEventGroup(string eventName)
        {
            // LastIndexOf finds the final separator, so only the state segment is removed, however
            // many segments come before it. Example: "agent|sdp|connect|start" gives lastIndex 17
            // and the group "agent|sdp|connect". A null name throws here; every builder shown
            // passes a constant.
            var lastIndex = eventName.LastIndexOf(NAME_SEPARATOR);
            if (lastIndex < 0)
            {
                // A name with no separator is its own group, so it shares state only with events
                // that have the identical name.
                return eventName;
            }
            return eventName.Substring(0, lastIndex);
        }

        /// <summary>
        /// Must be used once an inprogress event group has been concluded after exiting the retry loop, so that we can start a new group with new retry attempts and transaction id (if connection occurs after this event gtoup has been concluded)
        /// </summary>
        /// <param name="startEventName"></param>
        public static void CloseGroup(string startEventName)

        {
            // Only the group is used, so any state name of the group works.
            // CloseGroup(AGENT_SDP_CONNECT_FAILED) clears the same entries as
            // CloseGroup(AGENT_SDP_CONNECT_START).
            var eventGroup = GetEventGroup(startEventName);
            lock (_transactionIdLock)
            {
                // Both maps are cleared within one lock, so a concurrent builder sees either the
                // whole old group or none of it. After this call, an End or Failed in the group
                // gets a standalone id and no retryAttempts field, and the next Start counts from
                // one.
                _eventGroupToTransactionId.Remove(eventGroup);
                _eventGroupToRetryAttempts.Remove(eventGroup);
            }
        }
        
        /// <summary>
        /// Adds one retry to a group that already has a count, which is the case after a Start and
        /// before an End, a CloseGroup, or a Failed in a group outside _sequenceGroups. With no
        /// count the call does nothing, so it cannot open a group. Example for sdp connect: Start
        /// sets the count to 1, Failed reports 1 and keeps it, this call raises it to 2, and a
        /// later End reports 2 if no further Start came first.
        /// </summary>
        public static void RecordRetryAttempt(string startEventName)
        {
            var eventGroup = GetEventGroup(startEventName);
            lock (_transactionIdLock)
            {
                // TryGetValue guards the increment, so a missing key stays missing instead of
                // being created with the value 1.
                if (_eventGroupToRetryAttempts.TryGetValue(eventGroup, out var currentCount))
                {
                    _eventGroupToRetryAttempts[eventGroup] = currentCount + 1;
                }
            }
        }

        /// <summary>
        /// Ensures a transaction id and retry attempts are allocated in a valid way, to be passed as part of Context of the analytics event being built
        /// </summary>
        private static (string transactionId, int retryAttempts) ManageTransactionAndRetryAttempts(
            EventType eventType,
            string eventGroup,            
            string formattedUtcTime)
        {
            // Status / FailedSingle events do not open or close groups and have no retries, so each gets its own transaction id.
            if (eventType == EventType.Status || eventType == EventType.FailedSingle)
            {
                // Returning before the lock means these events neither read nor change the group
                // maps, even when a group with the same name is open. The zero count keeps
                // retryAttempts off Status events; FailedSingle events get the key as 0 further
                // down, in BuildUTCTimeSampleEvent.
                return (GenerateTransactionId(formattedUtcTime), 0);
            }
            
            // Group-based event types: use or create group-based transaction id; we still need to keep count of retry attempts.
            string transactionId;
            // Stays 0 for Start events and for groups with no count, and that 0 is what keeps
            // retryAttempts out of the context.
            int retryAttempts = 0;
            // The id branch and the count branch run under one lock. This keeps a Start's new id
            // and its count update together, and keeps an End's lookup together with its removal,
            // so another thread cannot slip in between.
            lock (_transactionIdLock)
            {
                // A Start always creates a new id, even while the group is still open, so a
                // connect attempt that starts again reports under the new id from then on. End and
                // Failed reuse the open id; End also removes it, while Failed leaves it for the
                // End that may follow.
                if (eventType == EventType.Start)
                {
                    transactionId = GenerateTransactionId(formattedUtcTime);
                    _eventGroupToTransactionId[eventGroup] = transactionId; // Overwrite transaction id with new event group to account for re-connection events
                } else if (!_eventGroupToTransactionId.TryGetValue(eventGroup, out transactionId))
                {
                    // End or Failed without an active start in this process: generate a standalone id.
                    transactionId = GenerateTransactionId(formattedUtcTime);
                } else if (eventType == EventType.End)
                {
                    // The id is removed only when one was found. An End with no open group already
                    // received its standalone id in the branch above.
                    _eventGroupToTransactionId.Remove(eventGroup);
                }
                
                // Each Start counts an attempt: a missing count becomes 0 + 1 = 1, and a count
                // kept by a sequence-group Failed or raised by RecordRetryAttempt keeps growing.
                // Example: Start, Failed, Start in sdp connect leaves the count at 2, and the
                // second Start gets a new id.
                if (eventType == EventType.Start)
                {
                    // On a miss, TryGetValue sets currentCount to 0, so the first Start needs no
                    // separate branch.
                    _eventGroupToRetryAttempts.TryGetValue(eventGroup, out var currentCount);
                    _eventGroupToRetryAttempts[eventGroup] = currentCount + 1;
                }
                else if (_eventGroupToRetryAttempts.TryGetValue(eventGroup, out retryAttempts))
                {
                    // Sequence groups (sdp|connect, gtw|connect) keep their retry count on failure until the group ends or is closed.
                    if (eventType == EventType.End || !_sequenceGroups.Contains(eventGroup))
                    {
                        // An End always clears the count; a Failed clears it only outside
                        // _sequenceGroups. Example: in gtw disconnect, Start sets 1 and Failed
                        // reports 1 and clears it, so a following End reports no retryAttempts. In
                        // gtw connect the same Failed keeps the 1, and a later End still reports
                        // 1.
                        _eventGroupToRetryAttempts.Remove(eventGroup);
                    }
                }
                
            }
            // The count is read before any removal, so an End reports the number of attempts its
            // group had.
            return (transactionId, retryAttempts);
        }

        /// <summary>
        /// This is the shared path for every builder except the performance and config snapshot
        /// ones. Fixed fields are written after the caller's fields, and error fields are written
        /// last, so for a duplicate key the later write wins. The returned ReportingEvent and the
        /// log line use the same context object.
        /// </summary>
        private static ReportingEvent BuildUTCTimeSampleEvent(
            EventType eventType,
            DateTime utcTime,
            string tag,
            string eventName,
            Dictionary<string, string> additionalFields = null,
            string errorCode = null,
            string errorMessage = null)
        {
            // The group comes from the full name of whichever state event is being built, which is
            // how the start, end and failed builders of one action meet in the same map entries.
            var eventGroup = GetEventGroup(eventName);
            // The time is formatted once and reused for eventTimeV2, the transaction id prefix and
            // the log line, so all three show the same time.
            var formattedTime = utcTime.ToString(ISO_TIME_FORMAT);
            
            // Copies the caller's fields into a new dictionary of objects, so the fields added
            // below never change the caller's dictionary. A null additionalFields gives an empty
            // context.
            var context = additionalFields != null
                ? new Dictionary<string, object>(additionalFields.ToDictionary(kvp => kvp.Key, kvp => kvp.Value as object))
                : new Dictionary<string, object>();

            // This call must come after the time is formatted, because new ids embed that time,
            // and before the fields below, which depend on its result.
            var (transactionId, retryAttempts) = ManageTransactionAndRetryAttempts(eventType, eventGroup, formattedTime);
            
            context[EVENT_TIME_V2_FIELD] = formattedTime;
            context[TRANSACTION_ID_FIELD] = transactionId;
            
            // retryAttempts is left out of Start events and out of any event whose count is 0.
            // Example: a Failed in a group with count 2 gets retryAttempts 2, while an End with no
            // open count gets no retryAttempts key at all.
            if (eventType != EventType.Start && retryAttempts > 0)
            {
                context[CONTEXT_RETRY_ATTEMPTS] = retryAttempts;
            }
            
            // FailedSingle always carries retryAttempts as the int 0, because its count is 0 and
            // the check above therefore skipped it.
            if (eventType == EventType.FailedSingle)
            {
                context[CONTEXT_RETRY_ATTEMPTS] = 0;
            }
            
            // Both Failed kinds always receive the errorCode and errorMessage keys, even when the
            // caller passed no error. Other types never receive them, so error arguments given to
            // Status builders have no effect.
            if (eventType == EventType.Failed || eventType == EventType.FailedSingle)
            {
                foreach (var kvp in BuildErrorFields(errorCode, errorMessage))
                {
                    context[kvp.Key] = kvp.Value;
                }
            }

            // EventTime is read from the local clock when the event is built and does not depend
            // on the utcTime argument; only eventTimeV2 in the context reflects that argument.
            var reportingEvent = new ReportingEvent
            {
                Tag = tag,
                EventName = eventName,
                EventTime = DateTime.Now,
                Context = context
            };

            // Every build is logged, before the caller decides whether to use the event. Building
            // an event only to inspect it still writes a log line and, for a Start, still changes
            // the group state.
            LogEventToYarkon(eventName, formattedTime, context);
            return reportingEvent;
        }

        /// <summary>
        /// The DPC policy builders below map one to one onto Start, End and Failed. Execution and
        /// fetch each form their own group, and neither is a sequence group.
        /// </summary>
        public static ReportingEvent BuildExecuteDPCPolicyStartEvent(DateTime utcTime)
        {
            return BuildUTCTimeSampleEvent(EventType.Start, utcTime, TAG_DPC_POLICY_EXECUTION_START, AGENT_DPC_EXECUTE_POLICY_START);
        }

        public static ReportingEvent BuildExecuteDPCPolicyEndEvent(DateTime utcTime)
        {
            return BuildUTCTimeSampleEvent(EventType.End, utcTime, TAG_DPC_POLICY_EXECUTION_END, AGENT_DPC_EXECUTE_POLICY_END);
        }

        /// <summary>
        /// A missing error tuple becomes two nulls, which BuildUTCTimeSampleEvent still writes as
        /// the error keys. outcomeType always appears as a key, empty when null.
        /// </summary>
        public static ReportingEvent BuildExecuteDPCPolicyFailedEvent(DateTime utcTime, string outcomeType, (string errorCode, string errorMessage)? error = default)
        {
            var (errorCode, errorMessage) = error ?? (null, null);
            return BuildUTCTimeSampleEvent(EventType.Failed, utcTime, TAG_DPC_POLICY_EXECUTION_FAILED, AGENT_DPC_EXECUTE_POLICY_FAILED, BuildDpcOutcomeFields(outcomeType), errorCode, errorMessage);
        }

        public static ReportingEvent BuildGetDPCPolicyStartEvent(DateTime utcTime)
        {
            return BuildUTCTimeSampleEvent(EventType.Start, utcTime, TAG_GET_DPC_POLICY_START, AGENT_DPC_GET_DPC_POLICY_START);
        }

        public static ReportingEvent BuildGetDPCPolicyEndEvent(DateTime utcTime)
        {
            return BuildUTCTimeSampleEvent(EventType.End, utcTime, TAG_GET_DPC_POLICY_END, AGENT_DPC_GET_DPC_POLICY_END);
        }

        public static ReportingEvent BuildGetDPCPolicyFailedEvent(DateTime utcTime, string dpcState, (string errorCode, string errorMessage)? error = default)
        {
            var (errorCode, errorMessage) = error ?? (null, null);
            return BuildUTCTimeSampleEvent(EventType.Failed, utcTime, TAG_GET_DPC_POLICY_FAILED, AGENT_DPC_GET_DPC_POLICY_FAILED, BuildDpcStateFields(dpcState), errorCode, errorMessage);
        }

        /// <summary>
        /// These single-key field maps replace null with an empty string, so the key is present on
        /// every failure of that kind.
        /// </summary>
        private static Dictionary<string, string> BuildDpcOutcomeFields(string outcomeType)
        {
            return new Dictionary<string, string>
            {
                [CONTEXT_OUTCOME_TYPE] = outcomeType ?? string.Empty
            };
        }
        
        private static Dictionary<string, string> BuildDpcStateFields(string dpcState)
        {
            return new Dictionary<string, string>
            {
                [CONTEXT_DPC_STATE] = dpcState ?? string.Empty
            };
        }
        
        /// <summary>
        /// The gateway builders all take the same four optional strings and pass them through
        /// BuildGtwFields, so each key appears even when its value is null. The connect trio forms
        /// a sequence group; the disconnect trio does not.
        /// </summary>
        public static ReportingEvent BuildGtwConnectStartEvent(DateTime utcTime, string gtwRegionName = null, string gwCountryCode = null, string gatewayDNS = null, string gatewayEndpoint = null)
        {
            return BuildUTCTimeSampleEvent(EventType.Start, utcTime, TAG_GTW_CONNECT_START, AGENT_GTW_CONNECT_START, BuildGtwFields(gtwRegionName, gwCountryCode, gatewayDNS, gatewayEndpoint));
        }

        public static ReportingEvent BuildGtwConnectEndEvent(DateTime utcTime, string gtwRegionName = null, string gwCountryCode = null, string gatewayDNS = null, string gatewayEndpoint = null)
        {
            return BuildUTCTimeSampleEvent(EventType.End, utcTime, TAG_GTW_CONNECT_END, AGENT_GTW_CONNECT_END, BuildGtwFields(gtwRegionName, gwCountryCode, gatewayDNS, gatewayEndpoint));
        }

        public static ReportingEvent BuildGtwConnectFailedEvent(DateTime utcTime, string gtwRegionName = null, string gwCountryCode = null, string gatewayDNS = null, string gatewayEndpoint = null, (string errorCode, string errorMessage)? error = default)
        {
            var (errorCode, errorMessage) = error ?? (null, null);
            return BuildUTCTimeSampleEvent(EventType.Failed, utcTime, TAG_GTW_CONNECT_FAILED, AGENT_GTW_CONNECT_FAILED, BuildGtwFields(gtwRegionName, gwCountryCode, gatewayDNS, gatewayEndpoint), errorCode, errorMessage);
        }

        public static ReportingEvent BuildGtwDisconnectStartEvent(DateTime utcTime, string gtwRegionName = null, string gwCountryCode = null, string gatewayDNS = null, string gatewayEndpoint = null)
        {
            return BuildUTCTimeSampleEvent(EventType.Start, utcTime, TAG_GTW_DISCONNECT_START, AGENT_GTW_DISCONNECT_START, BuildGtwFields(gtwRegionName, gwCountryCode, gatewayDNS, gatewayEndpoint));
        }

        public static ReportingEvent BuildGtwDisconnectEndEvent(DateTime utcTime, string gtwRegionName = null, string gwCountryCode = null, string gatewayDNS = null, string gatewayEndpoint = null)
        {
            return BuildUTCTimeSampleEvent(EventType.End, utcTime, TAG_GTW_DISCONNECT_END, AGENT_GTW_DISCONNECT_END, BuildGtwFields(gtwRegionName, gwCountryCode, gatewayDNS, gatewayEndpoint));
        }

        public static ReportingEvent BuildGtwDisconnectFailedEvent(DateTime utcTime, string gtwRegionName = null, string gwCountryCode = null, string gatewayDNS = null, string gatewayEndpoint = null, (string errorCode, string errorMessage)? error = default)
        {
            var (errorCode, errorMessage) = error ?? (null, null);
            return BuildUTCTimeSampleEvent(EventType.Failed, utcTime, TAG_GTW_DISCONNECT_FAILED, AGENT_GTW_DISCONNECT_FAILED, BuildGtwFields(gtwRegionName, gwCountryCode, gatewayDNS, gatewayEndpoint), errorCode, errorMessage);
        }
        
        /// <summary>
        /// Keeps null values under their keys instead of leaving the keys out, unlike
        /// BuildSdpFields. In the log JSON those nulls appear as empty strings.
        /// </summary>
        private static Dictionary<string, string> BuildGtwFields(string gtwRegionName, string gwCountryCode, string gatewayDNS, string gatewayEndpoint)
        {
            return new Dictionary<string, string>
            {
                [CONTEXT_GTW_REGION_NAME] = gtwRegionName,
                [CONTEXT_GTW_COUNTRY_CODE] = gwCountryCode,
                [CONTEXT_GATEWAY_DNS] = gatewayDNS,
                [CONTEXT_GATEWAY_ENDPOINT] = gatewayEndpoint
            };
        }

        /// <summary>
        /// The MAC address goes in unchanged. The network id goes through HashNetworkId, so null or
        /// empty stays as it is and anything else becomes a 64-character lowercase hex digest.
        /// </summary>
        private static Dictionary<string, string> BuildNetworkFields(string macAddress = null, string networkId = null)
        {
            return new Dictionary<string, string>
            {
                [MAC_ADDRESS_FIELD] = macAddress,
                [NETWORK_ID_FIELD] = HashNetworkId(networkId),
            };
        }

        /// <summary>
        /// Returns null for null input and an empty string for empty input, without hashing.
        /// Otherwise the UTF-8 bytes are hashed with SHA-256, and BitConverter renders the 32 bytes
        /// as dash-separated pairs, which are then joined without dashes and lowercased into 64 hex
        /// characters.
        /// </summary>
        private static string HashNetworkId(string networkId)
        {
            if (string.IsNullOrEmpty(networkId))
            {
                return networkId;
            }

            using var sha256 = SHA256.Create();
            var bytes = Encoding.UTF8.GetBytes(networkId);
            var hash = sha256.ComputeHash(bytes);
            return BitConverter.ToString(hash).Replace("-", "").ToLowerInvariant();
        }

        /// <summary>
        /// Each key is added only when its value is non-empty, so an SDP event built without
        /// arguments has neither ipAddress nor url in its context.
        /// </summary>
        private static Dictionary<string, string> BuildSdpFields(string sdpIpAddress, string url = null)
        {
            var fields = new Dictionary<string, string>();
            if (!string.IsNullOrEmpty(sdpIpAddress))
            {
                fields[IP_ADDRESS_FIELD] = sdpIpAddress;
            }
            if (!string.IsNullOrEmpty(url))
            {
                fields[URL_FIELD] = url;
            }
            return fields;
        }

        /// <summary>
        /// Both keys are always present. Null values stay null in the context and become empty
        /// strings only in the log JSON.
        /// </summary>
        private static Dictionary<string, string> BuildErrorFields(string errorCode, string errorMessage)
        {
            return new Dictionary<string, string>
            {
                [CONTEXT_ERROR_CODE] = errorCode,
                [CONTEXT_ERROR_MESSAGE] = errorMessage
            };
        }

        /// <summary>
        /// Writes one Info line per event containing the event name, the formatted UTC time and a
        /// compact JSON copy of the context.
        /// </summary>
        private static void LogEventToYarkon(string eventName, string formattedUtcTime, Dictionary<string, object> context)
        {
            var agentJson = BuildLogJson(eventName, context);
            _logger.Info($"[AGE] Agent event: [{eventName}] [created at {formattedUtcTime}] Agent json: {agentJson}");
        }

        /// <summary>
        /// Marked internal, so other code in the same assembly can produce the same JSON shape. The
        /// event name goes in first under eventType, followed by every context entry passed through
        /// FormatLogValue.
        /// </summary>
        internal static string BuildLogJson(string eventName, Dictionary<string, object> context)
        {
            var payload = new Dictionary<string, object>
            {
                [JSON_EVENT_TYPE] = eventName
            };

            foreach (var pair in context)
            {
                payload[pair.Key] = FormatLogValue(pair.Value);
            }

            // Formatting.None keeps the JSON on a single line, so each event stays one log record.
            return JsonConvert.SerializeObject(payload, Newtonsoft.Json.Formatting.None);
        }

        /// <summary>
        /// Normalises a value for the log JSON only; the context keeps its original types.
        /// </summary>
        private static object FormatLogValue(object value)
        {
            // Null becomes an empty string, so null gateway or error fields appear as "" rather
            // than as JSON null.
            if (value == null)
            {
                return string.Empty;
            }

            if (value is string text)
            {
                return text;
            }

            // Sequences of strings become arrays so that they serialize as JSON arrays, such as
            // the config snapshot's feature flag list when its items are strings. An existing
            // string array is used as it is; any other sequence is copied by ToArray.
            if (value is IEnumerable<string> values)
            {
                return values as string[] ?? values.ToArray();
            }

            // Every other value uses ToString, so a bool true logs as "True" and a long 300 logs
            // as "300". The detection builders avoid this by storing lowercase "true" and "false"
            // themselves through FormatBool.
            return value.ToString();
        }
        
        /// <summary>
        /// The FailedSingle builders require an error tuple, and each event always gets a fresh id,
        /// retryAttempts 0 and both error keys.
        /// </summary>
        public static ReportingEvent BuildTunnelStatusFailedEvent(DateTime utcTime, (string errorCode, string errorMessage) error)
        {
            return BuildUTCTimeSampleEvent(EventType.FailedSingle, utcTime, TAG_NETWORK_TUNNEL_STATUS_FAILED_SINGLE, AGENT_NETWORK_TUNNEL_STATUS_FAILED_SINGLE, null, error.errorCode, error.errorMessage);
        }

        /// <summary>
        /// SDP connect is a sequence group: after a Failed the count stays, so the next Start and
        /// any RecordRetryAttempt keep adding to it until an End or a CloseGroup.
        /// </summary>
        public static ReportingEvent BuildSdpConnectStartEvent(DateTime utcTime, string sdpIpAddress = null, string sdpUrl = null)
        {
            return BuildUTCTimeSampleEvent(EventType.Start, utcTime, TAG_SDP_CONNECT_START, AGENT_SDP_CONNECT_START, BuildSdpFields(sdpIpAddress, sdpUrl));
        }

        public static ReportingEvent BuildSdpConnectEndEvent(DateTime utcTime, string sdpIpAddress = null, string sdpUrl = null)
        {
            return BuildUTCTimeSampleEvent(EventType.End, utcTime, TAG_SDP_CONNECT_END, AGENT_SDP_CONNECT_END, BuildSdpFields(sdpIpAddress, sdpUrl));
        }

        /// <summary>
        /// In this signature the error tuple comes before sdpUrl, unlike in the Start and End
        /// builders, so callers passing arguments by position give it third.
        /// </summary>
        public static ReportingEvent BuildSdpConnectFailedEvent(DateTime utcTime, string sdpIpAddress = null, (string errorCode, string errorMessage)? error = default, string sdpUrl = null)
        {
            var (errorCode, errorMessage) = error ?? (null, null);
            return BuildUTCTimeSampleEvent(EventType.Failed, utcTime, TAG_SDP_CONNECT_FAILED, AGENT_SDP_CONNECT_FAILED, BuildSdpFields(sdpIpAddress, sdpUrl), errorCode, errorMessage);
        }

        /// <summary>
        /// SDP logout is not in _sequenceGroups, so a Failed here clears the group's retry count.
        /// </summary>
        public static ReportingEvent BuildSdpLogoutStartEvent(DateTime utcTime, string sdpIpAddress = null, string sdpUrl = null)
        {
            return BuildUTCTimeSampleEvent(EventType.Start, utcTime, TAG_SDP_LOGOUT_START, AGENT_SDP_LOGOUT_START, BuildSdpFields(sdpIpAddress, sdpUrl));
        }

        public static ReportingEvent BuildSdpLogoutEndEvent(DateTime utcTime, string sdpIpAddress = null, string sdpUrl = null)
        {
            return BuildUTCTimeSampleEvent(EventType.End, utcTime, TAG_SDP_LOGOUT_END, AGENT_SDP_LOGOUT_END, BuildSdpFields(sdpIpAddress, sdpUrl));
        }

        public static ReportingEvent BuildSdpLogoutFailedEvent(DateTime utcTime, string sdpIpAddress = null, (string errorCode, string errorMessage)? error = default, string sdpUrl = null)
        {
            var (errorCode, errorMessage) = error ?? (null, null);
            return BuildUTCTimeSampleEvent(EventType.Failed, utcTime, TAG_SDP_LOGOUT_FAILED, AGENT_SDP_LOGOUT_FAILED, BuildSdpFields(sdpIpAddress, sdpUrl), errorCode, errorMessage);
        }

        /// <summary>
        /// Validation and refresh events carry no extra fields; only their Failed variants add the
        /// error keys.
        /// </summary>
        public static ReportingEvent BuildSwgValidationStartEvent(DateTime utcTime)
        {
            return BuildUTCTimeSampleEvent(EventType.Start, utcTime, TAG_SWG_VALIDATION_START, AGENT_SWG_VALIDATION_START);
        }

        public static ReportingEvent BuildSwgValidationEndEvent(DateTime utcTime)
        {
            return BuildUTCTimeSampleEvent(EventType.End, utcTime, TAG_SWG_VALIDATION_END, AGENT_SWG_VALIDATION_END);
        }

        public static ReportingEvent BuildSwgValidationFailedEvent(DateTime utcTime, (string errorCode, string errorMessage)? error = default)
        {
            var (errorCode, errorMessage) = error ?? (null, null);
            return BuildUTCTimeSampleEvent(EventType.Failed, utcTime, TAG_SWG_VALIDATION_FAILED, AGENT_SWG_VALIDATION_FAILED, null, errorCode, errorMessage);
        }

        public static ReportingEvent BuildSwgRefreshStartEvent(DateTime utcTime)
        {
            return BuildUTCTimeSampleEvent(EventType.Start, utcTime, TAG_SWG_REFRESH_START, AGENT_SWG_REFRESH_START);
        }

        public static ReportingEvent BuildSwgRefreshEndEvent(DateTime utcTime)
        {
            return BuildUTCTimeSampleEvent(EventType.End, utcTime, TAG_SWG_REFRESH_END, AGENT_SWG_REFRESH_END);
        }

        public static ReportingEvent BuildSwgRefreshFailedEvent(DateTime utcTime, (string errorCode, string errorMessage)? error = default)
        {
            var (errorCode, errorMessage) = error ?? (null, null);
            return BuildUTCTimeSampleEvent(EventType.Failed, utcTime, TAG_SWG_REFRESH_FAILED, AGENT_SWG_REFRESH_FAILED, null, errorCode, errorMessage);
        }

        /// <summary>
        /// Device registration, token acquisition and logout each form an ordinary group. None of
        /// them is a sequence group, so a Failed clears its retry count.
        /// </summary>
        public static ReportingEvent BuildLoginDeviceRegisterStartEvent(DateTime utcTime)
        {
            return BuildUTCTimeSampleEvent(EventType.Start, utcTime, TAG_LOGIN_DEVICE_REGISTER_START, AGENT_LOGIN_DEVICE_REGISTER_START);
        }

        public static ReportingEvent BuildLoginDeviceRegisterEndEvent(DateTime utcTime)
        {
            return BuildUTCTimeSampleEvent(EventType.End, utcTime, TAG_LOGIN_DEVICE_REGISTER_END, AGENT_LOGIN_DEVICE_REGISTER_END);
        }

        public static ReportingEvent BuildLoginDeviceRegisterFailedEvent(DateTime utcTime, (string errorCode, string errorMessage)? error = default)
        {
            var (errorCode, errorMessage) = error ?? (null, null);
            return BuildUTCTimeSampleEvent(EventType.Failed, utcTime, TAG_LOGIN_DEVICE_REGISTER_FAILED, AGENT_LOGIN_DEVICE_REGISTER_FAILED, null, errorCode, errorMessage);
        }

        public static ReportingEvent BuildLoginP81ApiAcquireTokensStartEvent(DateTime utcTime)
        {
            return BuildUTCTimeSampleEvent(EventType.Start, utcTime, TAG_LOGIN_EVBEZO_API_ACQUIRE_TOKENS_START, AGENT_LOGIN_EVBEZO_API_ACQUIRE_TOKENS_START);
        }

        public static ReportingEvent BuildLoginP81ApiAcquireTokensEndEvent(DateTime utcTime)
        {
            return BuildUTCTimeSampleEvent(EventType.End, utcTime, TAG_LOGIN_EVBEZO_API_ACQUIRE_TOKENS_END, AGENT_LOGIN_EVBEZO_API_ACQUIRE_TOKENS_END);
        }

        public static ReportingEvent BuildLoginP81ApiAcquireTokensFailedEvent(DateTime utcTime, (string errorCode, string errorMessage)? error = default)
        {
            var (errorCode, errorMessage) = error ?? (null, null);
            return BuildUTCTimeSampleEvent(EventType.Failed, utcTime, TAG_LOGIN_EVBEZO_API_ACQUIRE_TOKENS_FAILED, AGENT_LOGIN_EVBEZO_API_ACQUIRE_TOKENS_FAILED, null, errorCode, errorMessage);
        }

        /// <summary>
        /// Silent SSO outcomes are one-off events: success is sent as Status and failure as
        /// FailedSingle. Neither opens a group, and the two are not linked by transaction id.
        /// </summary>
        public static ReportingEvent BuildLoginSilentSsoSucceededEvent(DateTime utcTime)
        {
            return BuildUTCTimeSampleEvent(EventType.Status, utcTime, TAG_LOGIN_SILENT_SSO_SUCCEEDED, AGENT_LOGIN_SILENT_SSO_SUCCEEDED);
        }

        public static ReportingEvent BuildLoginSilentSsoFailedEvent(DateTime utcTime, (string errorCode, string errorMessage) error)
        {
            return BuildUTCTimeSampleEvent(EventType.FailedSingle, utcTime, TAG_LOGIN_SILENT_SSO_FAILED, AGENT_LOGIN_SILENT_SSO_FAILED, null, error.errorCode, error.errorMessage);
        }

        public static ReportingEvent BuildLogoutP81ApiLogoutStartEvent(DateTime utcTime)
        {
            return BuildUTCTimeSampleEvent(EventType.Start, utcTime, TAG_LOGOUT_EVBEZO_API_LOGOUT_START, AGENT_LOGOUT_EVBEZO_API_LOGOUT_START);
        }

        public static ReportingEvent BuildLogoutP81ApiLogoutEndEvent(DateTime utcTime)
        {
            return BuildUTCTimeSampleEvent(EventType.End, utcTime, TAG_LOGOUT_EVBEZO_API_LOGOUT_END, AGENT_LOGOUT_EVBEZO_API_LOGOUT_END);
        }

        public static ReportingEvent BuildLogoutP81ApiLogoutFailedEvent(DateTime utcTime, (string errorCode, string errorMessage)? error = default)
        {
            var (errorCode, errorMessage) = error ?? (null, null);
            return BuildUTCTimeSampleEvent(EventType.Failed, utcTime, TAG_LOGOUT_EVBEZO_API_LOGOUT_FAILED, AGENT_LOGOUT_EVBEZO_API_LOGOUT_FAILED, null, errorCode, errorMessage);
        }

        /// <summary>
        /// Declaring the End builder before its Start has no effect; the pairing relies only on the
        /// shared group "user|init|agent-woken-up".
        /// </summary>
        public static ReportingEvent BuildInitAgentWokenUpEndEvent(DateTime utcTime)
        {
            return BuildUTCTimeSampleEvent(EventType.End, utcTime, TAG_INIT_AGENT_WOKEN_UP_END, USER_INIT_AGENT_WOKEN_UP_END);
        }

        public static ReportingEvent BuildInitAgentWokenUpStartEvent(DateTime utcTime)
        {
            return BuildUTCTimeSampleEvent(EventType.Start, utcTime, TAG_INIT_AGENT_WOKEN_UP_START, USER_INIT_AGENT_WOKEN_UP_START);
        }

        /// <summary>
        /// This builder passes EventType.Start even though the name ends in start-single. It
        /// therefore opens the group "user|init|manual-connect", gets a new id on each call, and
        /// raises that group's count by one each time until CloseGroup is called for the name.
        /// </summary>
        public static ReportingEvent BuildInitManualConnectStartSingleEvent(DateTime utcTime)
        {
            return BuildUTCTimeSampleEvent(EventType.Start, utcTime, TAG_INIT_MANUAL_CONNECT_START_SINGLE, USER_INIT_MANUAL_CONNECT_START_SINGLE);
        }

        public static ReportingEvent BuildInitStartAgentAppEndEvent(DateTime utcTime)
        {
            return BuildUTCTimeSampleEvent(EventType.End, utcTime, TAG_INIT_START_AGENT_APP_END, USER_INIT_START_AGENT_APP_END);
        }

        /// <summary>
        /// App start and its End share the group "user|init|start-agent-app". The maps live only in
        /// memory, so an End built in a process that did not build the Start gets a standalone id.
        /// </summary>
        public static ReportingEvent BuildInitStartAgentAppStartEvent(DateTime utcTime)
        {
            return BuildUTCTimeSampleEvent(EventType.Start, utcTime, TAG_INIT_START_AGENT_APP_START, USER_INIT_START_AGENT_APP_START);
        }

        /// <summary>
        /// These are user events, but they follow the same group rules as agent events; the first
        /// segment simply becomes part of the group string.
        /// </summary>
        public static ReportingEvent BuildLoginP81WebClientLoginEndEvent(DateTime utcTime)
        {
            return BuildUTCTimeSampleEvent(EventType.End, utcTime, TAG_LOGIN_EVBEZO_WEB_CLIENT_LOGIN_END, USER_LOGIN_EVBEZO_WEB_CLIENT_LOGIN_END);
        }

        public static ReportingEvent BuildLoginP81WebClientLoginFailedEvent(DateTime utcTime, (string errorCode, string errorMessage)? error = default)
        {
            var (errorCode, errorMessage) = error ?? (null, null);
            return BuildUTCTimeSampleEvent(EventType.Failed, utcTime, TAG_LOGIN_EVBEZO_WEB_CLIENT_LOGIN_FAILED, USER_LOGIN_EVBEZO_WEB_CLIENT_LOGIN_FAILED, null, errorCode, errorMessage);
        }

        public static ReportingEvent BuildLoginP81WebClientLoginStartEvent(DateTime utcTime)
        {
            return BuildUTCTimeSampleEvent(EventType.Start, utcTime, TAG_LOGIN_EVBEZO_WEB_CLIENT_LOGIN_START, USER_LOGIN_EVBEZO_WEB_CLIENT_LOGIN_START);
        }

        /// <summary>
        /// The kill switch and split tunnel builders come in Start, End and Failed trios for each
        /// action. Enable and disable are separate groups, so ending one never closes the other.
        /// </summary>
        public static ReportingEvent BuildNetworkKillSwitchEnableEndEvent(DateTime utcTime)
        {
            return BuildUTCTimeSampleEvent(EventType.End, utcTime, TAG_NETWORK_KILL_SWITCH_ENABLE_END, AGENT_NETWORK_KILL_SWITCH_ENABLE_END);
        }

        public static ReportingEvent BuildNetworkKillSwitchEnableFailedEvent(DateTime utcTime, (string errorCode, string errorMessage)? error = default)
        {
            var (errorCode, errorMessage) = error ?? (null, null);
            return BuildUTCTimeSampleEvent(EventType.Failed, utcTime, TAG_NETWORK_KILL_SWITCH_ENABLE_FAILED, AGENT_NETWORK_KILL_SWITCH_ENABLE_FAILED, null, errorCode, errorMessage);
        }

        public static ReportingEvent BuildNetworkKillSwitchEnableStartEvent(DateTime utcTime)
        {
            return BuildUTCTimeSampleEvent(EventType.Start, utcTime, TAG_NETWORK_KILL_SWITCH_ENABLE_START, AGENT_NETWORK_KILL_SWITCH_ENABLE_START);
        }

        public static ReportingEvent BuildNetworkKillSwitchDisableEndEvent(DateTime utcTime)
        {
            return BuildUTCTimeSampleEvent(EventType.End, utcTime, TAG_NETWORK_KILL_SWITCH_DISABLE_END, AGENT_NETWORK_KILL_SWITCH_DISABLE_END);
        }

        public static ReportingEvent BuildNetworkKillSwitchDisableFailedEvent(DateTime utcTime, (string errorCode, string errorMessage)? error = default)
        {
            var (errorCode, errorMessage) = error ?? (null, null);
            return BuildUTCTimeSampleEvent(EventType.Failed, utcTime, TAG_NETWORK_KILL_SWITCH_DISABLE_FAILED, AGENT_NETWORK_KILL_SWITCH_DISABLE_FAILED, null, errorCode, errorMessage);
        }

        public static ReportingEvent BuildNetworkKillSwitchDisableStartEvent(DateTime utcTime)
        {
            return BuildUTCTimeSampleEvent(EventType.Start, utcTime, TAG_NETWORK_KILL_SWITCH_DISABLE_START, AGENT_NETWORK_KILL_SWITCH_DISABLE_START);
        }

        public static ReportingEvent BuildNetworkSplitExcludeEndEvent(DateTime utcTime)
        {
            return BuildUTCTimeSampleEvent(EventType.End, utcTime, TAG_NETWORK_SPLIT_EXCLUDE_END, AGENT_NETWORK_SPLIT_EXCLUDE_END);
        }

        public static ReportingEvent BuildNetworkSplitExcludeFailedEvent(DateTime utcTime, (string errorCode, string errorMessage)? error = default)
        {
            var (errorCode, errorMessage) = error ?? (null, null);
            return BuildUTCTimeSampleEvent(EventType.Failed, utcTime, TAG_NETWORK_SPLIT_EXCLUDE_FAILED, AGENT_NETWORK_SPLIT_EXCLUDE_FAILED, null, errorCode, errorMessage);
        }

        public static ReportingEvent BuildNetworkSplitExcludeStartEvent(DateTime utcTime)
        {
            return BuildUTCTimeSampleEvent(EventType.Start, utcTime, TAG_NETWORK_SPLIT_EXCLUDE_START, AGENT_NETWORK_SPLIT_EXCLUDE_START);
        }

        public static ReportingEvent BuildNetworkSplitIncludeEndEvent(DateTime utcTime)
        {
            return BuildUTCTimeSampleEvent(EventType.End, utcTime, TAG_NETWORK_SPLIT_INCLUDE_END, AGENT_NETWORK_SPLIT_INCLUDE_END);
        }

        public static ReportingEvent BuildNetworkSplitIncludeFailedEvent(DateTime utcTime, (string errorCode, string errorMessage)? error = default)
        {
            var (errorCode, errorMessage) = error ?? (null, null);
            return BuildUTCTimeSampleEvent(EventType.Failed, utcTime, TAG_NETWORK_SPLIT_INCLUDE_FAILED, AGENT_NETWORK_SPLIT_INCLUDE_FAILED, null, errorCode, errorMessage);
        }

        public static ReportingEvent BuildNetworkSplitIncludeStartEvent(DateTime utcTime)
        {
            return BuildUTCTimeSampleEvent(EventType.Start, utcTime, TAG_NETWORK_SPLIT_INCLUDE_START, AGENT_NETWORK_SPLIT_INCLUDE_START);
        }

        /// <summary>
        /// Network change events hash the network id through BuildNetworkFields before it reaches
        /// the context or the log.
        /// </summary>
        public static ReportingEvent BuildNetworkChangeEndEvent(DateTime utcTime, string macAddress = null, string networkId = null)
        {
            return BuildUTCTimeSampleEvent(EventType.End, utcTime, TAG_NETWORK_CHANGE_END, USER_NETWORK_NETWORK_CHANGE_END, BuildNetworkFields(macAddress, networkId));
        }

        public static ReportingEvent BuildNetworkChangeFailedEvent(DateTime utcTime, (string errorCode, string errorMessage)? error = default, string macAddress = null, string networkId = null)
        {
            var (errorCode, errorMessage) = error ?? (null, null);
            return BuildUTCTimeSampleEvent(EventType.Failed, utcTime, TAG_NETWORK_CHANGE_FAILED, USER_NETWORK_NETWORK_CHANGE_FAILED, BuildNetworkFields(macAddress, networkId), errorCode, errorMessage);
        }

        public static ReportingEvent BuildNetworkChangeStartEvent(DateTime utcTime, string macAddress = null, string networkId = null)
        {
            return BuildUTCTimeSampleEvent(EventType.Start, utcTime, TAG_NETWORK_CHANGE_START, USER_NETWORK_NETWORK_CHANGE_START, BuildNetworkFields(macAddress, networkId));
        }

        /// <summary>
        /// LAN isolation enable and disable use the same network fields as network change, and each
        /// forms its own group.
        /// </summary>
        public static ReportingEvent BuildNetworkLanIsolationEnableStartEvent(DateTime utcTime, string macAddress = null, string networkId = null)
        {
            return BuildUTCTimeSampleEvent(EventType.Start, utcTime, TAG_NETWORK_LAN_ISOLATION_ENABLE_START, AGENT_NETWORK_LAN_ISOLATION_ENABLE_START, BuildNetworkFields(macAddress, networkId));
        }

        public static ReportingEvent BuildNetworkLanIsolationEnableEndEvent(DateTime utcTime, string macAddress = null, string networkId = null)
        {
            return BuildUTCTimeSampleEvent(EventType.End, utcTime, TAG_NETWORK_LAN_ISOLATION_ENABLE_END, AGENT_NETWORK_LAN_ISOLATION_ENABLE_END, BuildNetworkFields(macAddress, networkId));
        }

        public static ReportingEvent BuildNetworkLanIsolationEnableFailedEvent(DateTime utcTime, (string errorCode, string errorMessage)? error = default, string macAddress = null, string networkId = null)
        {
            var (errorCode, errorMessage) = error ?? (null, null);
            return BuildUTCTimeSampleEvent(EventType.Failed, utcTime, TAG_NETWORK_LAN_ISOLATION_ENABLE_FAILED, AGENT_NETWORK_LAN_ISOLATION_ENABLE_FAILED, BuildNetworkFields(macAddress, networkId), errorCode, errorMessage);
        }

        public static ReportingEvent BuildNetworkLanIsolationDisableStartEvent(DateTime utcTime, string macAddress = null, string networkId = null)
        {
            return BuildUTCTimeSampleEvent(EventType.Start, utcTime, TAG_NETWORK_LAN_ISOLATION_DISABLE_START, AGENT_NETWORK_LAN_ISOLATION_DISABLE_START, BuildNetworkFields(macAddress, networkId));
        }

        public static ReportingEvent BuildNetworkLanIsolationDisableEndEvent(DateTime utcTime, string macAddress = null, string networkId = null)
        {
            return BuildUTCTimeSampleEvent(EventType.End, utcTime, TAG_NETWORK_LAN_ISOLATION_DISABLE_END, AGENT_NETWORK_LAN_ISOLATION_DISABLE_END, BuildNetworkFields(macAddress, networkId));
        }

        public static ReportingEvent BuildNetworkLanIsolationDisableFailedEvent(DateTime utcTime, (string errorCode, string errorMessage)? error = default, string macAddress = null, string networkId = null)
        {
            var (errorCode, errorMessage) = error ?? (null, null);
            return BuildUTCTimeSampleEvent(EventType.Failed, utcTime, TAG_NETWORK_LAN_ISOLATION_DISABLE_FAILED, AGENT_NETWORK_LAN_ISOLATION_DISABLE_FAILED, BuildNetworkFields(macAddress, networkId), errorCode, errorMessage);
        }

        /// <summary>
        /// Trusted and untrusted network states are Status events with the same hashed network
        /// fields, and each one gets its own id.
        /// </summary>
        public static ReportingEvent BuildNetworkStatusTrustedStartSingleEvent(DateTime utcTime, string macAddress = null, string networkId = null)
        {
            return BuildUTCTimeSampleEvent(EventType.Status, utcTime, TAG_NETWORK_STATUS_TRUSTED_START_SINGLE, AGENT_NETWORK_NETWORK_STATUS_TRUSTED_START_SINGLE, BuildNetworkFields(macAddress, networkId));
        }

        public static ReportingEvent BuildNetworkStatusUntrustedStartSingleEvent(DateTime utcTime, string macAddress = null, string networkId = null)
        {
            return BuildUTCTimeSampleEvent(EventType.Status, utcTime, TAG_NETWORK_STATUS_UNTRUSTED_START_SINGLE, AGENT_NETWORK_NETWORK_STATUS_UNTRUSTED_START_SINGLE, BuildNetworkFields(macAddress, networkId));
        }

        public static ReportingEvent BuildSettingsAlwaysOnStatusEnabledStartSingleEvent(DateTime utcTime)
        {
            return BuildUTCTimeSampleEvent(EventType.Status, utcTime, TAG_SETTINGS_ALWAYS_ON_STATUS_ENABLED_START_SINGLE, AGENT_SETTINGS_ALWAYS_ON_STATUS_ENABLED_START_SINGLE);
        }

        public static ReportingEvent BuildSettingsAlwaysOnStatusDisabledStartSingleEvent(DateTime utcTime)
        {
            return BuildUTCTimeSampleEvent(EventType.Status, utcTime, TAG_SETTINGS_ALWAYS_ON_STATUS_DISABLED_START_SINGLE, AGENT_SETTINGS_ALWAYS_ON_STATUS_DISABLED_START_SINGLE);
        }

        /// <summary>
        /// Chooses one of the two Status builders from the flag, so callers do not need to branch
        /// themselves.
        /// </summary>
        public static ReportingEvent BuildSettingsAlwaysOnStatusEvent(bool isEnabled, DateTime utcTime)
        {
            return isEnabled
                ? BuildSettingsAlwaysOnStatusEnabledStartSingleEvent(utcTime)
                : BuildSettingsAlwaysOnStatusDisabledStartSingleEvent(utcTime);
        }

        /// <summary>
        /// All Wi-Fi and LAN connection states are Status events with hashed network fields, so
        /// repeated reports are never linked by id.
        /// </summary>
        public static ReportingEvent BuildWifiStatusConnectedStartSingleEvent(DateTime utcTime, string macAddress = null, string networkId = null)
        {
            return BuildUTCTimeSampleEvent(EventType.Status, utcTime, TAG_WIFI_STATUS_CONNECTED_START_SINGLE, USER_NETWORK_WIFI_STATUS_CONNECTED_START_SINGLE, BuildNetworkFields(macAddress, networkId));
        }

        public static ReportingEvent BuildWifiStatusDisconnectedStartSingleEvent(DateTime utcTime, string macAddress = null, string networkId = null)
        {
            return BuildUTCTimeSampleEvent(EventType.Status, utcTime, TAG_WIFI_STATUS_DISCONNECTED_START_SINGLE, USER_NETWORK_WIFI_STATUS_DISCONNECTED_START_SINGLE, BuildNetworkFields(macAddress, networkId));
        }

        public static ReportingEvent BuildLanStatusConnectedStartSingleEvent(DateTime utcTime, string macAddress = null, string networkId = null)
        {
            return BuildUTCTimeSampleEvent(EventType.Status, utcTime, TAG_LAN_STATUS_CONNECTED_START_SINGLE, USER_NETWORK_LAN_STATUS_CONNECTED_START_SINGLE, BuildNetworkFields(macAddress, networkId));
        }

        public static ReportingEvent BuildLanStatusDisconnectedStartSingleEvent(DateTime utcTime, string macAddress = null, string networkId = null)
        {
            return BuildUTCTimeSampleEvent(EventType.Status, utcTime, TAG_LAN_STATUS_DISCONNECTED_START_SINGLE, USER_NETWORK_LAN_STATUS_DISCONNECTED_START_SINGLE, BuildNetworkFields(macAddress, networkId));
        }

        public static ReportingEvent BuildWifiStatusSecuredStartSingleEvent(DateTime utcTime, string macAddress = null, string networkId = null)
        {
            return BuildUTCTimeSampleEvent(EventType.Status, utcTime, TAG_WIFI_STATUS_SECURED_START_SINGLE, AGENT_NETWORK_WIFI_STATUS_SECURED_START_SINGLE, BuildNetworkFields(macAddress, networkId));
        }

        public static ReportingEvent BuildWifiStatusNotSecuredStartSingleEvent(DateTime utcTime, string macAddress = null, string networkId = null)
        {
            return BuildUTCTimeSampleEvent(EventType.Status, utcTime, TAG_WIFI_STATUS_NOT_SECURED_START_SINGLE, AGENT_NETWORK_WIFI_STATUS_NOT_SECURED_START_SINGLE, BuildNetworkFields(macAddress, networkId));
        }

        /// <summary>
        /// The Wi-Fi security check is the only Wi-Fi action with Start, End and Failed builders,
        /// so it is the only one that opens a group.
        /// </summary>
        public static ReportingEvent BuildWifiSecurityCheckStartEvent(DateTime utcTime, string macAddress = null, string networkId = null)
        {
            return BuildUTCTimeSampleEvent(EventType.Start, utcTime, TAG_WIFI_SECURITY_CHECK_START, AGENT_NETWORK_WIFI_SECURITY_CHECK_START, BuildNetworkFields(macAddress, networkId));
        }

        public static ReportingEvent BuildWifiSecurityCheckEndEvent(DateTime utcTime, string macAddress = null, string networkId = null)
        {
            return BuildUTCTimeSampleEvent(EventType.End, utcTime, TAG_WIFI_SECURITY_CHECK_END, AGENT_NETWORK_WIFI_SECURITY_CHECK_END, BuildNetworkFields(macAddress, networkId));
        }

        public static ReportingEvent BuildWifiSecurityCheckFailedEvent(DateTime utcTime, (string errorCode, string errorMessage)? error = default, string macAddress = null, string networkId = null)
        {
            var (errorCode, errorMessage) = error ?? (null, null);
            return BuildUTCTimeSampleEvent(EventType.Failed, utcTime, TAG_WIFI_SECURITY_CHECK_FAILED, AGENT_NETWORK_WIFI_SECURITY_CHECK_FAILED, BuildNetworkFields(macAddress, networkId), errorCode, errorMessage);
        }

        // Performance monitoring analytics.
        // Unlike other builders, these accept pre-built fields dictionaries because measurement content varies per event depending on current network and connection state.

        public static ReportingEvent BuildPmLatencyOutTunnelEvent(DateTime utcTime, Dictionary<string, object> measurementFields, string networkId = null, string networkName = null)
        {
            // The caller's dictionary is changed in place: network fields are added here,
            // eventTimeV2 and transactionId are added in BuildPmEvent, and the dictionary becomes
            // the event's Context.
            AddVpnNetworkFields(measurementFields, networkId, networkName);
            return BuildPmEvent(utcTime, TAG_PM_LATENCY_OUT_TUNNEL, AGENT_NETWORK_LATENCY_OUT_TUNNEL_START_SINGLE, measurementFields);
        }

        public static ReportingEvent BuildPmLatencyInTunnelEvent(DateTime utcTime, Dictionary<string, object> measurementFields, string gtwRegionName = null, string gwCountryCode = null, string gatewayDNS = null, string gatewayEndpoint = null, string networkId = null, string networkName = null)
        {
            // The gateway keys are written even when their values are null, as in BuildGtwFields,
            // and they replace any gateway values already present in the measurement fields.
            measurementFields[CONTEXT_GTW_REGION_NAME] = gtwRegionName;
            measurementFields[CONTEXT_GTW_COUNTRY_CODE] = gwCountryCode;
            measurementFields[CONTEXT_GATEWAY_DNS] = gatewayDNS;
            measurementFields[CONTEXT_GATEWAY_ENDPOINT] = gatewayEndpoint;
            AddVpnNetworkFields(measurementFields, networkId, networkName);
            return BuildPmEvent(utcTime, TAG_PM_LATENCY_IN_TUNNEL, AGENT_NETWORK_LATENCY_IN_TUNNEL_START_SINGLE, measurementFields);
        }

        /// <summary>
        /// OS metrics follow the same path as the latency events: network fields are added in
        /// place, then BuildPmEvent stamps the time and id.
        /// </summary>
        public static ReportingEvent BuildPmOsPerfMetricsEvent(DateTime utcTime, Dictionary<string, object> metricsFields, string networkId = null, string networkName = null)
        {
            AddVpnNetworkFields(metricsFields, networkId, networkName);
            return BuildPmEvent(utcTime, TAG_PM_OS_PERF_METRICS, AGENT_OS_PERF_METRICS_START_SINGLE, metricsFields);
        }

        // PM events: caller supplies complete fields dict, which varies by event type (measurement fields, GTW context, or network fields).
        private static void AddVpnNetworkFields(Dictionary<string, object> fields, string networkId, string networkName)
        {
            // Unlike BuildNetworkFields, the network id is written as passed, without hashing.
            // Each key is set only when its value is non-empty, and otherwise any existing value
            // is left in place.
            if (!string.IsNullOrEmpty(networkId))
            {
                fields[NETWORK_ID_FIELD] = networkId;
            }

            if (!string.IsNullOrEmpty(networkName))
            {
                fields[NETWORK_NAME_FIELD] = networkName;
            }
        }

        /// <summary>
        /// Bypasses ManageTransactionAndRetryAttempts, so these events always get a fresh id, never
        /// get retryAttempts or error keys, and never read or change group state.
        /// </summary>
        private static ReportingEvent BuildPmEvent(DateTime utcTime, string tag, string eventName, Dictionary<string, object> fields)
        {
            var formattedTime = utcTime.ToString(ISO_TIME_FORMAT);
            var transactionId = GenerateTransactionId(formattedTime);
            // These keys are written into the caller's dictionary and overwrite any values already
            // stored under them.
            fields[EVENT_TIME_V2_FIELD] = formattedTime;
            fields[TRANSACTION_ID_FIELD] = transactionId;

            // The same dictionary object becomes the Context, so any later change the caller makes
            // to it also appears in the event.
            var reportingEvent = new ReportingEvent
            {
                Tag = tag,
                EventName = eventName,
                EventTime = DateTime.Now,
                Context = fields
            };

            LogEventToYarkon(eventName, formattedTime, fields);
            return reportingEvent;
        }

        private static Dictionary<string, string> BuildRouterStatusFields(string connectionType)
        {
            return new Dictionary<string, string>
            {
                [CONTEXT_CONNECTION_TYPE] = connectionType,
            };
        }

        /// <summary>
        /// Router status failure: connectionType is stored as passed, null included, alongside the
        /// error pair and retryAttempts 0.
        /// </summary>
        public static ReportingEvent BuildRouterStatusFailedEvent(DateTime utcTime, string connectionType, (string errorCode, string errorMessage) error)
        {
            return BuildUTCTimeSampleEvent(EventType.FailedSingle, utcTime, TAG_NETWORK_ROUTER_STATUS_FAILED_SINGLE, AGENT_NETWORK_ROUTER_STATUS_FAILED_SINGLE, BuildRouterStatusFields(connectionType), error.errorCode, error.errorMessage);
        }

        /// <summary>
        /// stateAgeSec becomes its decimal text, or an empty string when it is null; for example,
        /// 42 becomes "42".
        /// </summary>
        private static Dictionary<string, string> BuildHealthStatusFields(string healthCheckType, string currentVpnState, int? stateAgeSec)
        {
            return new Dictionary<string, string>
            {
                [CONTEXT_HEALTH_CHECK_TYPE] = healthCheckType,
                [CONTEXT_CURRENT_VPN_STATE] = currentVpnState,
                [CONTEXT_STATE_AGE] = stateAgeSec?.ToString() ?? string.Empty
            };
        }

        /// <summary>
        /// Health status failures carry the check type, VPN state and state age together with the
        /// error pair and retryAttempts 0.
        /// </summary>
        public static ReportingEvent BuildHealthStatusFailedEvent(DateTime utcTime, string healthCheckType, string currentVpnState, int? stateAgeSec, (string errorCode, string errorMessage) error)
        {
            return BuildUTCTimeSampleEvent(EventType.FailedSingle, utcTime, TAG_AGENT_HEALTH_STATUS_FAILED_SINGLE, AGENT_HEALTH_STATUS_FAILED_SINGLE, BuildHealthStatusFields(healthCheckType, currentVpnState, stateAgeSec), error.errorCode, error.errorMessage);
        }

        /// <summary>
        /// Both keys are always present. url is written even when null, unlike in BuildSdpFields,
        /// which skips empty values.
        /// </summary>
        private static Dictionary<string, string> BuildInternetStatusFields(string connectionType, string url)
        {
            return new Dictionary<string, string>
            {
                [CONTEXT_CONNECTION_TYPE] = connectionType,
                [URL_FIELD] = url
            };
        }

        /// <summary>
        /// Internet status failure: the same as router status, with the probed url added.
        /// </summary>
        public static ReportingEvent BuildInternetStatusFailedEvent(DateTime utcTime, string connectionType, string url, (string errorCode, string errorMessage) error)
        {
            return BuildUTCTimeSampleEvent(EventType.FailedSingle, utcTime, TAG_NETWORK_INTERNET_STATUS_FAILED_SINGLE, AGENT_NETWORK_INTERNET_STATUS_FAILED_SINGLE, BuildInternetStatusFields(connectionType, url), error.errorCode, error.errorMessage);
        }

        // Config snapshot event: a single event logging the effective config snapshot at the given snapshot point.
        // SDP fields (sdpUrl, sdpIpAddress) are optional and only populated when SDP is available; empty strings otherwise.
        // Gateway fields (gtwRegionName, gtwCountryCode, gatewayDNS, gatewayEndpoint) are empty pre-connect.
        public static ReportingEvent BuildConfigSnapshotEvent(
            DateTime utcTime,
            string snapshotPoint,
            UserProfile userProfile,
            GlobalConfig globalConfig,
            string sdpUrl = "",
            string sdpIpAddress = "",
            string gtwRegionName = "",
            string gtwCountryCode = "",
            string gatewayDNS = "",
            string gatewayEndpoint = "",
            string openVPNProtocol = "",
            string serviceType = "",
            bool isPrivate = false,
            bool useCustomDNS = false,
            bool useDNSFiltering = false,
            string splitTunnelMode = "fullTunnel",
            long sessionExpirationPeriodicCheckIntervalSec = 0
        )
        {
            // Local helper: a missing profile, a missing setting and a null value all read as
            // false, so every boolean key is always present.
            bool GetBool(UserProfileSetting<bool> s) => s?.Value ?? false;
            // Values keep their types in the context (bool, long, string, array). Only the log
            // JSON turns bools and numbers into text, through FormatLogValue.
            var context = new Dictionary<string, object>
            {
                [CONTEXT_SNAPSHOT_POINT]          = snapshotPoint ?? string.Empty,
                [CONTEXT_ALWAYS_ON]               = GetBool(userProfile?.AlwaysOnEnabled),
                [CONTEXT_KILL_SWITCH]             = GetBool(userProfile?.KillSwitch),
                [CONTEXT_LAN_ISOLATION]           = GetBool(userProfile?.BlockLanWhenConnectedToVpn),
                [CONTEXT_WIFI_SECURITY]           = GetBool(userProfile?.AutoWifiSecurity),
                [CONTEXT_CONNECT_ON_LAUNCH]       = GetBool(userProfile?.ConnectOnLaunch),
                [CONTEXT_DISABLE_SIGN_OUT]        = GetBool(userProfile?.DisableSignOut),
                [CONTEXT_BLOCK_UNINSTALL]         = GetBool(userProfile?.BlockUninstall),
                [CONTEXT_FORCED_UPDATE]           = GetBool(userProfile?.ForcedUpdate),
                [CONTEXT_SILENT_UPDATE]           = GetBool(userProfile?.AutomaticUpdates),
                [CONTEXT_TRUSTED_WIRELESS_NETWORK]= GetBool(userProfile?.TrustedWifi),
                [CONTEXT_USE_VPN_DNS]             = false,
                [CONTEXT_ALLOW_ACCESS_PUBLIC_LOCATION] = false,
                [CONTEXT_SESSION_EXPIRATION_INTERVAL] = sessionExpirationPeriodicCheckIntervalSec,
                [CONTEXT_USE_CUSTOM_DNS]          = useCustomDNS,
                [CONTEXT_USE_DNS_FILTERING]       = useDNSFiltering,
                [CONTEXT_IS_PRIVATE]              = isPrivate,
                [CONTEXT_SPLIT_TUNNEL_MODE]       = splitTunnelMode ?? SPLIT_TUNNEL_MODE_FULL,
                [CONTEXT_SDP_URL]                 = sdpUrl ?? string.Empty,
                [CONTEXT_SDP_IP_ADDRESS]          = sdpIpAddress ?? string.Empty,
                [CONTEXT_GTW_REGION_NAME]         = gtwRegionName ?? string.Empty,
                [CONTEXT_GTW_COUNTRY_CODE]        = gtwCountryCode ?? string.Empty,
                [CONTEXT_GATEWAY_DNS]             = gatewayDNS ?? string.Empty,
                [CONTEXT_GATEWAY_ENDPOINT]        = gatewayEndpoint ?? string.Empty,
                [CONTEXT_OPENVPN_PROTOCOL]        = openVPNProtocol ?? string.Empty,
                [CONTEXT_SERVICE_TYPE]            = serviceType ?? string.Empty,
                [CONTEXT_ACTIVE_FEATURE_FLAGS]    = globalConfig?.FeatureFlags?.ToArray() ?? Array.Empty<string>(),
            };
            // Goes through BuildPmEvent, so each snapshot gets a fresh id that is not tied to any
            // group. That id can be read from the returned Context under transactionId.
            return BuildPmEvent(utcTime, TAG_CONFIG_SNAPSHOT_START_SINGLE, AGENT_CONFIG_SNAPSHOT_START_SINGLE, context);
        }

        // Installation ID inputs event: a single event capturing the hostname and system UUID as seen by the agent.
        // systemUuid is hashed (SHA256) before logging, never logged in plaintext. uuidState categorizes whether the UUID came back usable or as one of the known degenerate
        // values (empty string, all-zero, all-FF).
        public static ReportingEvent BuildInitInstallationIdInputsStartSingleEvent(DateTime utcTime, string hostname, string systemUuid)
        {
            // A null UUID is treated as an empty string, so it is hashed and classified like one
            // instead of throwing.
            var rawUuid = systemUuid ?? string.Empty;
            // Convert.ToHexString yields 64 uppercase hex characters, whereas HashNetworkId
            // produces lowercase, so comparing the two forms needs a case-insensitive match.
            var hashedUuid = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(rawUuid)));
            var context = new Dictionary<string, string>
            {
                [CONTEXT_HOSTNAME]           = hostname ?? string.Empty,
                [CONTEXT_SYSTEM_UUID_SHA256] = hashedUuid,
                [CONTEXT_UUID_STATE]         = GetSystemUuidState(rawUuid),
            };
            // Sent as Status, so the null error arguments go unused and the event gets its own id.
            return BuildUTCTimeSampleEvent(EventType.Status, utcTime, TAG_INIT_INSTALLATION_ID_INPUTS_START_SINGLE, AGENT_INIT_INSTALLATION_ID_INPUTS_START_SINGLE, context, null, null);
        }

        // Classify the system UUID so valid inputs can be distinguished from degenerate values (empty/all-zero/all-FF).
        private static string GetSystemUuidState(string systemUuid)
        {
            // Only hyphens are removed; braces or spaces remain and make the value count as valid.
            var normalized = systemUuid.Replace("-", string.Empty);

            if (normalized.Length == 0)
            {
                return UUID_STATE_EMPTY;
            }

            // Trim strips zeros from both ends, so an empty result means every character was '0'.
            // Example: "0000-00" becomes "000000" and then "", which gives all_zero.
            if (normalized.Trim('0').Length == 0)
            {
                return UUID_STATE_ALL_ZERO;
            }

            // Both cases of F count. Example: "FFff-FF" gives all_ff, while "0F" survives both
            // trims (leaving "F", then "0") and is therefore valid.
            if (normalized.Trim('F', 'f').Length == 0)
            {
                return UUID_STATE_ALL_FF;
            }

            // Anything with at least one other character is valid, as is any mix of zeros and Fs.
            // For example, "00FF" is valid because each trim leaves the other digit.
            return UUID_STATE_VALID;
        }

        // Decision reporter event builders

        // "Connect to GTW" decision outcome, fired when it is resolved that the agent should NOT connect to the gateway.
        public static ReportingEvent BuildDecisionNotConnectToGtwEvent(DateTime utcTime, string decisionReason, string configSnapshotTransactionId)
        {
            // Both strings are always present, empty when null. The event is a Status event, so
            // its own transaction id is separate from the snapshot id it quotes.
            var context = new Dictionary<string, string>
            {
                [CONTEXT_DECISION_REASON]            = decisionReason ?? string.Empty,
                [CONTEXT_CONFIG_SNAPSHOT_TRANSACTION_ID] = configSnapshotTransactionId ?? string.Empty,
            };
            return BuildUTCTimeSampleEvent(EventType.Status, utcTime, TAG_DECISION_NOT_CONNECT_TO_GTW, AGENT_DECISION_NOT_CONNECT_TO_GTW_START_SINGLE, context, null, null);
        }

        // FireFly / China detection event builders

        public static ReportingEvent BuildChinaDetectionTriggeredEvent(DateTime utcTime, string trigger)
        {
            // The trigger string is stored unchanged, or as an empty string when it is null.
            var context = new Dictionary<string, string>
            {
                [CONTEXT_CHINA_TRIGGER] = trigger ?? string.Empty,
            };
            return BuildUTCTimeSampleEvent(EventType.Status, utcTime, TAG_CHINA_DETECTION_TRIGGERED, AGENT_CHINA_DETECTION_TRIGGERED, context, null, null);
        }

        /// <summary>
        /// A null probeResult gives an empty string, and true or false give lowercase text.
        /// latencyMs uses the invariant culture, so 1234 is always stored as "1234".
        /// </summary>
        public static ReportingEvent BuildChinaDetectedEvent(DateTime utcTime, bool? probeResult, bool decision, long latencyMs)
        {
            var context = new Dictionary<string, string>
            {
                [CONTEXT_CHINA_PROBE_RESULT]  = FormatNullableBool(probeResult),
                [CONTEXT_CHINA_DECISION]      = FormatBool(decision),
                [CONTEXT_CHINA_LATENCY_MS]    = latencyMs.ToString(System.Globalization.CultureInfo.InvariantCulture),
            };
            return BuildUTCTimeSampleEvent(EventType.Status, utcTime, TAG_CHINA_DETECTION_DETECTED, AGENT_CHINA_DETECTION_DETECTED, context, null, null);
        }

        /// <summary>
        /// A probe failure is sent as Status, not Failed, so errorType goes under its own key and
        /// no errorCode, errorMessage or retryAttempts keys are added.
        /// </summary>
        public static ReportingEvent BuildChinaProbeFailedEvent(DateTime utcTime, string errorType, long latencyMs)
        {
            var context = new Dictionary<string, string>
            {
                [CONTEXT_CHINA_ERROR_TYPE]   = errorType ?? string.Empty,
                [CONTEXT_CHINA_LATENCY_MS]   = latencyMs.ToString(System.Globalization.CultureInfo.InvariantCulture),
            };
            return BuildUTCTimeSampleEvent(EventType.Status, utcTime, TAG_CHINA_PROBE_FAILED, AGENT_CHINA_PROBE_FAILED, context, null, null);
        }

        /// <summary>
        /// source is always infoACK, and chinaLicense and changed become "true" or "false".
        /// </summary>
        public static ReportingEvent BuildChinaLicenseReceivedEvent(DateTime utcTime, bool chinaLicense, bool changed)
        {
            var context = new Dictionary<string, string>
            {
                [CONTEXT_CHINA_LICENSE]      = FormatBool(chinaLicense),
                [CONTEXT_CHINA_SOURCE]       = CHINA_SOURCE_INFO_ACK,
                [CONTEXT_CHINA_CHANGED]      = FormatBool(changed),
            };
            return BuildUTCTimeSampleEvent(EventType.Status, utcTime, TAG_CHINA_LICENSE_RECEIVED, AGENT_CHINA_LICENSE_RECEIVED, context, null, null);
        }

        /// <summary>
        /// All five keys are always present. durationMs is stored as invariant-culture text, and
        /// null strings become empty.
        /// </summary>
        public static ReportingEvent BuildChinaEnvSwitchedEvent(DateTime utcTime, string direction, string reason, long durationMs, string fromEnv, string toEnv)
        {
            var context = new Dictionary<string, string>
            {
                [CONTEXT_CHINA_DIRECTION]    = direction ?? string.Empty,
                [CONTEXT_CHINA_REASON]       = reason ?? string.Empty,
                [CONTEXT_CHINA_DURATION_MS]  = durationMs.ToString(System.Globalization.CultureInfo.InvariantCulture),
                [CONTEXT_CHINA_FROM_ENV]     = fromEnv ?? string.Empty,
                [CONTEXT_CHINA_TO_ENV]       = toEnv ?? string.Empty,
            };
            return BuildUTCTimeSampleEvent(EventType.Status, utcTime, TAG_CHINA_ENV_SWITCHED, AGENT_CHINA_ENV_SWITCHED, context, null, null);
        }

        /// <summary>
        /// Stop and restart events carry only the reason, which is empty when null. Both are Status
        /// events with their own ids.
        /// </summary>
        public static ReportingEvent BuildChinaFireflyStoppedEvent(DateTime utcTime, string reason)
        {
            var context = new Dictionary<string, string>
            {
                [CONTEXT_CHINA_REASON]       = reason ?? string.Empty,
            };
            return BuildUTCTimeSampleEvent(EventType.Status, utcTime, TAG_CHINA_FIREFLY_STOPPED, AGENT_CHINA_FIREFLY_STOPPED, context, null, null);
        }

        public static ReportingEvent BuildChinaFireflyRestartedEvent(DateTime utcTime, string reason)
        {
            var context = new Dictionary<string, string>
            {
                [CONTEXT_CHINA_REASON]       = reason ?? string.Empty,
            };
            return BuildUTCTimeSampleEvent(EventType.Status, utcTime, TAG_CHINA_FIREFLY_RESTARTED, AGENT_CHINA_FIREFLY_RESTARTED, context, null, null);
        }

        // Format helpers
        private static string FormatNullableBool(bool? value) => value.HasValue ? FormatBool(value.Value) : string.Empty;
        /// <summary>
        /// Lowercase literals that do not depend on culture, unlike bool.ToString, which gives
        /// "True".
        /// </summary>
        private static string FormatBool(bool value) => value ? "true" : "false";
    }
}
