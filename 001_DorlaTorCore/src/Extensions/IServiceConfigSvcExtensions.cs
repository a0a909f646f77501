using DorlaTor.Core.Ipc.Service;
using DorlaTor.Core.WebApiInterface;

namespace DorlaTor.Core.Extensions
{
	public static class IServiceConfigSvcExtensions
	{
		public static Task SetRuntimeSettings(this IServiceConfigSvc svc, IAppConfig cfg)
		{
			// Blank resolvers are dropped and the primary stays first, so the array can be empty.
			var runtimeSettings = new ServiceRuntimeSettings
			{
				NetworkDomainNameResolvers = new[] { cfg.PrimaryNetworkIpResolver, cfg.SecondaryNetworkIpResolver }
					.Where(str => !string.IsNullOrWhiteSpace(str)).ToArray(),
				OpenVpnConfigTemplate = cfg.OpenVpnConfigTemplate
			};
			svc.SetRuntimeSettings(runtimeSettings);

			// The returned task is already complete; nothing is awaited here.
			return Task.CompletedTask;
		}
	}
}
