/*
 * Fills in the IKEv2-specific parts of AService: the "ikev2" type string, and the messages that
 * open and close a connection. The open message holds the network id passed to the constructor.
 * The close message holds the id of the service to close.
 */
using DorlaTor.Core.Sdp.Models;
using DorlaTor.Core.Sdp.Services.Patterns;

namespace DorlaTor.Core.Sdp.Services
{
    public class IKEv2Service : AService
    {
        public override string ServiceType => "ikev2";


        public IKEv2Service(SdpChannel channel, string networkId) : base(channel, networkId)
        {
        }

        protected override ConnectionRequest CreateOpenRequest()
        {
            // The OpenVPN request class is reused here, and the IKEv2 message code is what sets
            // this request apart.
            var request = new OpenVPNConnectionRequest
            {
                MessageCode = SdpCode.Cmd_IKEv2Connection_Open,
                NetworkId = NetworkId
            };

            return request;
        }

        protected override ConnectionClose CreateCloseRequest(string serviceId)
        {
            var request = new ConnectionClose
            {
                MessageCode = SdpCode.Cmd_IKEv2Connection_Close,
                ServiceId = serviceId
            };

            return request;
        }

    }
}
