/*
 * Settings a client pushes through IServiceConfigSvc.SetRuntimeSettings: a DNS server, the default
 * kill-switch state, two OpenVPN config templates and an optional IKEv2 outage length in seconds.
 */
namespace DorlaTor.Core.InterProcCommunication
{
    public class ServiceRuntimeSettings
    {
        public string DnsServerIp { get; set; }
        public bool KillSwitchEnabledDefault { get; set; }
        public string OpenVpnConfigTemplate { get; set; }
        public string J2OpenVpnConfigTemplate { get; set; }
        public int? IKEv2NetworkOutageSeconds { get; set; }
    }
}
