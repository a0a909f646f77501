/*
 * Calls the VPN service makes back to its client during a connection: resolving a host name on the
 * client side, and reporting state changes, errors and the resolution of the server address.
 */
using System.Collections.Generic;
using System.ServiceModel;
using DorlaTor.Core.Vpn;

namespace DorlaTor.Core.InterProcCommunication
{
    public interface IVpnConnectionCallback
    {
        [OperationContract]
        bool CanResolveHostAddresses();

        /// <summary>
        /// Each address travels as a raw byte array rather than an IPAddress object.
        /// </summary>
        [OperationContract]
        List<byte[]> ResolveHostAddresses(string hostname);

        [OperationContract]
        void OnConnectionStateChanged(VPNConnectionState newState);

        [OperationContract]
        void OnVpnServerAddressResolving();

        [OperationContract]
        void OnVpnServerAddressResolved(byte[] ipAddress);

        [OperationContract]
        void OnConnectionError(ConnectionErrorType connErrorType);
    }
}
