/*
 * Base WCF contract shared by the OpenVPN and RAS services: check, connect, disconnect and query
 * the state of a connection by its name, with IVpnConnectionCallback as the duplex callback.
 */
using DorlaTor.Core.Vpn;
using System.ServiceModel;

namespace DorlaTor.Core.InterProcCommunication
{
    [ServiceContract(CallbackContract = typeof(IVpnConnectionCallback))]
    public interface IVpnConnectionSvc
    {
        [OperationContract]
        bool Exists(string connectionName);

        [OperationContract]
        bool Connect(string connectionName);

        [OperationContract]
        void Disonnect(string connectionName);

        [OperationContract]
        VPNConnectionState GetConnectionState(string connectionName);
    }
}
