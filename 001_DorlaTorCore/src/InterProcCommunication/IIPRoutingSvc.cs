/*
 * WCF service contract through which another process is asked to change or query the IP routing
 * table. Addresses and masks cross the process boundary as raw byte arrays, and every operation
 * except DeleteDefaultRoutes returns a bool to the caller.
 */
using System.ServiceModel;

namespace DorlaTor.Core.InterProcCommunication
{
    [ServiceContract]
    public interface IIpRoutingSvc
    {
        [OperationContract]
        bool DeleteDefaultRoute();

        [OperationContract]
        void DeleteDefaultRoutes(int interfacePreservingDefaultRoutes);

        [OperationContract]
        bool RestoreDefaultRoute();

        [OperationContract]
        bool IsReachable();

        [OperationContract]
        bool AddRoute(byte[] ipAddrBytes, byte[] maskBytes, byte[] gatewayBytes, int interfaceIndex);

        [OperationContract]
        bool AddRemoteRoute(byte[] ipAddressBytes);

        [OperationContract]
        bool DeleteRecentlyAddedRoutes();
    }
}
