/*
 * Network status shapes. The base carries only isTrusted; the trusted variant adds a name, the
 * client IP and an swgEnabled flag, and the untrusted variant adds nothing.
 */
using Newtonsoft.Json;

namespace DorlaTor.Core.Sdp.Models
{
    public abstract class NetworkStatusBase
    {
        [JsonProperty("isTrusted")]
        public bool IsTrusted { get; set; }
    }

    public class TrustedNetworkStatus : NetworkStatusBase
    {
        [JsonProperty("name")]
        public string? Name { get; set; }

        [JsonProperty("clientIP")]
        public string? ClientIP { get; set; }

        [JsonProperty("swgEnabled")]
        public bool SwgEnabled { get; set; }
    }

    public class UntrustedNetworkStatus : NetworkStatusBase { }
}
