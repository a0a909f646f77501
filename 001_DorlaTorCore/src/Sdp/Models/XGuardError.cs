/*
 * Error and connection-state payloads. SaferXGuardError carries a raw numeric code and a text, and
 * WireGuardConnectionState combines a service id, an integer state, an optional
 * WireGuardServiceConnection and an optional error.
 */
using Newtonsoft.Json;

namespace DorlaTor.Core.Sdp.Models
{
    public class SaferXGuardError
    {
        [JsonProperty("messageCode")]
        public int MessageCode { get; set; }

        [JsonProperty("message")]
        public string? Message { get; set; }
    }

    public class WireGuardConnectionState
    {
        [JsonProperty("serviceId")]
        public string? ServiceId { get; set; }

        [JsonProperty("state")]
        public int State { get; set; }

        [JsonProperty("serviceConnection")]
        public WireGuardServiceConnection? ServiceConnection { get; set; }

        [JsonProperty("error")]
        public SaferXGuardError? Error { get; set; }
    }
}
