/*
 * WCF contract a client uses to configure the service: a reachability probe, runtime settings,
 * kill-switch and DNS-leak options, crash reporting and caching of OpenVPN configs.
 * SetRuntimeSettings and CacheOpenVpnConfigs are one-way; the other calls wait for a reply.
 */
using System.ServiceModel;

namespace DorlaTor.Core.InterProcCommunication
{
    [ServiceContract]
    public interface IServiceConfigSvc
    {
        [OperationContract]
        bool IsReachable();

        [OperationContract(IsOneWay = true)]
        void SetRuntimeSettings(ServiceRuntimeSettings runtimeSettings);

        [OperationContract]
        KillSwitchSettings GetKillSwitchSettings();

        [OperationContract]
        void SetKillSwitchSettings(KillSwitchSettings settings);

        [OperationContract]
        bool IsDnsLeakFixEnabled();

        [OperationContract]
        void EnableDnsLeakFix(bool enabled);

        [OperationContract]
        void EnableCrashReports(bool enabled);

        [OperationContract(IsOneWay = true)]
        void CacheOpenVpnConfigs(CachedOpenVpnConfigs configs);
    }
}
