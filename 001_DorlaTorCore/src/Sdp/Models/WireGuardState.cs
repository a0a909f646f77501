using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;
using DorlaTor.Core.Misc;
using DorlaTor.Core.Resources;
using DorlaTor.Core.Sdp.Models.Patterns;
using System;
using System.Text;

namespace DorlaTor.Core.Sdp.Models
{
    /// <summary>
    /// Error for one service connection. MessageCode stays an int, so codes outside Codes still
    /// deserialize.
    /// </summary>
    public class ServiceConnectionError
    {
        public enum Codes
        {
            /// <summary>
            /// Service connection codes use the 0x0003 high word, apart from the channel's 0x0001.
            /// </summary>
            ERR_NETWORK_NOT_FOUND = 0x00030001,
            ERR_GATEWAY_NOT_READY = 0x00030002,
            ERR_EXPIRED_ADDON = 0x00030008,
        }

        [JsonProperty("message")]
        public string? Message { get; set; }

        [JsonProperty("messageCode")]
        public int MessageCode { get; set; }
        
        [JsonProperty("serviceType")]
        public string? ServiceType { get; set; }

        [JsonProperty("serviceConnection")]
        public WireGuardServiceConnection? ServiceConnection { get; set; }
    }

    public static class ServiceConnectionErrorExtensions
    {
        /// <summary>
        /// Serializes the error without its null fields and wraps the UTF-8 JSON in a message with
        /// the given code.
        /// </summary>
        public static Message ToMessage(this ServiceConnectionError error, SdpCode code)
        {
            var settings = new JsonSerializerSettings
            {
                NullValueHandling = NullValueHandling.Ignore
            };
            var json = JsonConvert.SerializeObject(error, settings);
            var contentBytes = Encoding.UTF8.GetBytes(json);
            return new Message(code, contentBytes);
        }
    }

    /// <summary>
    /// Service connection state. GetFromJson picks the subclass from "serviceType".
    /// </summary>
    public class ServiceConnectionState
    {
        public enum CloseReasons
        {
            /// <summary>
            /// use this for logout, clean close 
            /// </summary>
            GracefulShutdown = 1,

            /// <summary>
            /// use this when roaming 
            /// </summary>
            UserStateChanged = 2,

            /// <summary>
            /// use this when removing a device
            /// </summary>
            UserDeleted = 3,

            /// <summary>
            /// when user deleted \ changed network assignment from the admin panel, to distinguish from user deleted, which should not attempt to reconnect, but connect on manual
            /// </summary>
            DeviceLoggedOutByManager = 4,

            /// <summary>
            /// when user token is revoked
            /// </summary>
            SessionRevoked = 5,

            /// <summary>
            /// when agent closes the channel connection permanently
            /// </summary>
            ChannelClosedByAgent = 6,

            /// <summary>
            /// when the agent closes the service connection permanently
            /// </summary>
            ServiceClosedByAgent = 7,
            
            /// <summary>
            /// when the Success message is being to the MB as closed and recorded
            /// </summary>
            SetState = 8,

            /// <summary>
            /// when the socket is being closed and the data being sent to ORT and tracking
            /// </summary>
            SocketClosed = 9,
        }

        /// <summary>
        /// Closed is 0, so a state missing from the JSON reads as Closed.
        /// </summary>
        public enum Codes
        {
            Closed = 0,
            Opened = 1,
            Updated = 2,
        }

        [JsonProperty("state")]
        public Codes State { get; set; }

        [JsonProperty("serviceType")]
        public string? ServiceType { get; set; }

        [JsonProperty("serviceConnection")]
        public ServiceConnectionBase? ServiceConnection { get; set; }

        /// <summary>
        /// Null in the base; subclasses derive it from their connection.
        /// </summary>
        public virtual string? IpAddress { get; }

        [JsonProperty("stateReasonCode")]
        public CloseReasons CloseReason { get; set; }

        /// <summary>
        /// Dispatches on "serviceType". A missing or unknown type falls back to the base class,
        /// "ikev2" throws, and invalid JSON makes JObject.Parse throw.
        /// </summary>
        public static ServiceConnectionState? GetFromJson(string content)
        {
            var obj = JObject.Parse(content);
            var serviceType = obj["serviceType"]?.Value<string>();

            switch (serviceType)
            {
                case "wireguard":
                    return content.DeserializeAndVerify<WireGuardServiceConnectionState>();
                case "ikev2":
                    throw new InvalidOperationException("Deprecated protocol used");
                case "openvpn":
                    return content.DeserializeAndVerify<OpenVpnServiceConnectionState>();
                default:
                    return content.DeserializeAndVerify<ServiceConnectionState>();
            }
        }
    }

    /// <summary>
    /// WireGuard view of a state that shares the base ServiceConnection slot.
    /// </summary>
    public class WireGuardServiceConnectionState : ServiceConnectionState
    {
        [JsonProperty("serviceConnection")]
        public new WireGuardServiceConnection? Connection
        {
            get => ServiceConnection as WireGuardServiceConnection;
            set => ServiceConnection = value;
        }

        public override string? IpAddress => Connection?.GatewayEndpoint?.Split(':')[0];
    }
}
