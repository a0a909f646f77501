/*
 * State wrapper whose typed Connection views the base ServiceConnection as an
 * OpenVpnServiceConnection, giving null when the base holds another type. IpAddress reads the
 * gateway IP.
 */
using Newtonsoft.Json;
using DorlaTor.Core.Resources;

namespace DorlaTor.Core.Sdp.Models
{
    public class OpenVpnServiceConnectionState : ServiceConnectionState
    {
        [JsonProperty("serviceConnection")]
        public new OpenVpnServiceConnection? Connection
        {
            get => ServiceConnection as OpenVpnServiceConnection;
            set => ServiceConnection = value;
        }

        public override string? IpAddress => Connection?.GatewayIP;
    }
}
