/*
 * Contract to probe the service and toggle its monitoring; StartMonitoring and StopMonitoring are
 * one-way and return without waiting.
 */
using System.ServiceModel;

namespace DorlaTor.Core.InterProcCommunication
{
    [ServiceContract]
    public interface IServiceMonitorSvc
    {
        [OperationContract]
        int ReachService();

        [OperationContract(IsOneWay = true)]
        void StartMonitoring();

        [OperationContract(IsOneWay = true)]
        void StopMonitoring();
    }
}
