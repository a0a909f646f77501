/*
 * Callback contract for OpenVPN connections, adding a reconnect query to the shared callbacks.
 */
using System.ServiceModel;

namespace DorlaTor.Core.InterProcCommunication
{
    public interface IOpenVpnConnectionCallback : IVpnConnectionCallback
    {
        [OperationContract]
        bool CanReconnect();
    }
}
