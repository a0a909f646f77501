/*
 * Copies the DNS server address, the kill-switch default, both OpenVPN config templates and the
 * IKEv2 outage seconds from the app config into a ServiceRuntimeSettings and passes it to the
 * service, then returns Task.CompletedTask whatever the service call does.
 */
using DorlaTor.Core.InterProcCommunication;
using DorlaTor.Core.WebApiInterface;

namespace DorlaTor.Core.Extensions
{
	public static class IServiceConfigSvcExtensions
	{
		public static Task SetRuntimeSettings(this IServiceConfigSvc svc, IAppConfig cfg)
		{
			// A null cfg throws NullReferenceException here, before the service is called.
			var runtimeSettings = new ServiceRuntimeSettings
			{
				DnsServerIp = cfg.DnsServerIp,
				KillSwitchEnabledDefault = cfg.NetworkKillSwitchEnabledDefault,
				OpenVpnConfigTemplate = cfg.OpenVpnConfigTemplate,
				J2OpenVpnConfigTemplate = cfg.J2OpenVpnConfigTemplate,
				IKEv2NetworkOutageSeconds = cfg.IKEv2NetworkOutageSeconds
			};
			svc.SetRuntimeSettings(runtimeSettings);

			return Task.CompletedTask;
		}
	}
}
