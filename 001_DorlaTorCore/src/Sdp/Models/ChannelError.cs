/*
 * Channel error message model. messageCode is deserialized into Codes, whose values all share the
 * 0x0001 high word, and message holds the text.
 */
using Newtonsoft.Json;
using DorlaTor.Core.Sdp.Models.Patterns;

namespace DorlaTor.Core.Sdp.Models
{
    public class ChannelError : MessageModel
    {
        public enum Codes
        {
            // Saferxguard service error codes
            ERR_CLIENT_IP_NOT_FOUND = 0x00010000,
            ERR_CERT_INVALID = 0x00010001,
            ERR_DEVICE_NOT_FOUND = 0x00010002,
            ERR_DEVICE_CONFLICT = 0x00010003,
            ERR_UNAUTHORIZED = 0x00010004,
            ERR_GATEWAY_NOT_FOUND = 0x00010005,
            ERR_NOT_IMPLEMENTED = 0x00010006,
            ERR_NO_ADDON = 0x00010007,
            /// <summary>
            /// 0x00010008 and 0x0001000B have no member.
            /// </summary>
            ERR_EXPIRED_ADDON = 0x00010009,
            ERR_SERVER_ERROR = 0x0001FFFF,
            ERR_DEVICE_POSTURE_ENFORCED = 0x0001000A,
            ERR_CHINA_LICENSE_MISSING = 0x0001000C,
            ERR_AGENT_VERSION_TOO_LOW = 0x0001000D,
        }

        /// <summary>
        /// Newtonsoft maps a numeric code that has no member onto Codes without raising an error.
        /// </summary>
        [JsonProperty("messageCode")]
        public Codes MessageCode { get; set; }

        [JsonProperty("message")]
        public string? Message { get; set; }
    }
}
