/*
 * WCF contract for OpenVPN connections; AddConnection is one-way, so the caller gets no result or
 * fault back.
 */
using System.ServiceModel;
using DorlaTor.Core.WebApiInterface;

namespace DorlaTor.Core.InterProcCommunication
{
    [ServiceContract(CallbackContract = typeof(IOpenVpnConnectionCallback))]
    public interface IOpenVpnConnectionSvc : IVpnConnectionSvc
    {
        [OperationContract(IsOneWay = true)]
        void AddConnection(OpenVPNConfig config);
    }
}
