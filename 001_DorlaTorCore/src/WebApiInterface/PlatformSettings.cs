/*
 * Maps a JSON object of platform settings onto typed properties. Each property wraps its value in
 * PlatformSetting, so every entry also carries its enforceClientValue flag. Most values are
 * booleans, and the rest are a string, arrays, numbers or the nested SignOutOnIdle object. The
 * attributes fix the JSON keys, and several differ from the property names. Renaming a property
 * therefore leaves the wire format unchanged, while editing an attribute string changes which key
 * is read.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using DorlaTor.Core.WebApiInterface;

namespace DorlaTor.Core.WebApiInterface
{
    public class PlatformSettings
    {
        [JsonProperty("forcedUpdate")]
        public PlatformSetting<bool> ForcedUpdate { get; set; }

        /// <summary>
        /// Read from the key "silentUpdate", which does not match the property name.
        /// </summary>
        [JsonProperty("silentUpdate")]
        public PlatformSetting<bool> AutomaticUpdates { get; set; }

        [JsonProperty("crashReports")]
        public PlatformSetting<bool> CrashReports { get; set; }

        [JsonProperty("connectOnLaunch")]
        public PlatformSetting<bool> ConnectOnLaunch { get; set; }

        /// <summary>
        /// Read from the key "vpnAlwaysOn".
        /// </summary>
        [JsonProperty("vpnAlwaysOn")]
        public PlatformSetting<bool> AlwaysOn { get; set; }

        [JsonProperty("killSwitch")]
        public PlatformSetting<bool> KillSwitch { get; set; }

        /// <summary>
        /// The key must keep this spelling, underscore included.
        /// </summary>
        [JsonProperty("blockLAN_whenConnectedToVPN")]
        public PlatformSetting<bool> BlockLanWhenConnectedToVpn { get; set; }
        
        [JsonProperty("automaticWiFiSecurity")]
        public PlatformSetting<bool> AutomaticWiFiSecurity { get; set; }

        [JsonProperty("defaultProtocol")]
        public PlatformSetting<string> DefaultProtocol { get; set; }

        [JsonProperty("notifyReconnect")]
        public PlatformSetting<bool> NotifyReconnect { get; set; }

        [JsonProperty("notifyConnectDisconnect")]
        public PlatformSetting<bool> NotifyConnectDisconnect { get; set; }

        [JsonProperty("dnsLeakStub")]
        public PlatformSetting<bool> DnsLeakStub { get; set; }

        /// <summary>
        /// If the key is missing, the whole property stays null rather than becoming an empty
        /// array.
        /// </summary>
        [JsonProperty("trustedSSIDs")]
        public PlatformSetting<string[]> TrustedSSIDs { get; set; }

        [JsonProperty("trustedWiredNetworks")]
        public PlatformSetting<TrustedWiredNetworkSetting[]> TrustedWiredNetworks { get; set; }

        [JsonProperty("trustedWiredNetworksEnabled")]
        public PlatformSetting<bool> TrustedWiredNetworksEnabled { get; set; }

        /// <summary>
        /// Held as a long, while KeepaliveProbes is an int; this class applies no unit to it.
        /// </summary>
        [JsonProperty("keepaliveTimeout")]
        public PlatformSetting<long> KeepaliveTimeout { get; set; }

        [JsonProperty("keepaliveProbes")]
        public PlatformSetting<int> KeepaliveProbes { get; set; }

        [JsonProperty("disableSignOut")]
        public PlatformSetting<bool> DisableSignOut { get; set; }

        [JsonProperty("blockUninstall")]
        public PlatformSetting<bool> BlockUninstall { get; set; }

        [JsonProperty("credentialPolicyNative")]
        public PlatformSetting<CredentialPolicyNativeValue> CredentialPolicyNative { get; set; }

        [JsonProperty("trustedWebServers")]
        public PlatformSetting<TrustedWebServer[]> TrustedWebServers { get; set; }

        [JsonProperty("signOutOnIdle")]
        public PlatformSetting<SignOutOnIdle> SignOutOnIdle { get; set; }

        [JsonProperty("hiddenResetAgentButton")]
        public PlatformSetting<bool> HiddenResetAgentButton { get; set; }

        [JsonProperty("showIASecurityNotifications")]
        public PlatformSetting<bool> ShowIASecurityNotifications { get; set; }

        [JsonProperty("mtuDetectionEnabled")]
        public PlatformSetting<bool> MtuDetectionEnabled { get; set; }

        [JsonProperty("antiTampering")]
        public PlatformSetting<bool> AntiTampering { get; set; }
    }

    /// <summary>
    /// Nested value of "signOutOnIdle", with its own enable flag and minute count alongside the
    /// outer enforce flag.
    /// </summary>
    public class SignOutOnIdle
    {
        [JsonProperty("signOutOnIdleEnabled")]
        public bool SignOutOnIdleEnabled { get; set; }

        [JsonProperty("idleTimeoutMinutes")]
        public int IdleTimeoutMinutes { get; set; }
    }
}
