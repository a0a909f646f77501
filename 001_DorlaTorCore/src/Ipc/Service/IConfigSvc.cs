using OutlookUtils.Extensions;
using OutlookUtils.Wmi;
using System.Net.NetworkInformation;
using System.Security.Principal;
using DorlaTor.Core.Configuration;
using DorlaTor.Core.EventReporters;
using DorlaTor.Core.FeatureFlags;
using DorlaTor.Core.Ipc.Service;
using DorlaTor.Core.IPC;
using DorlaTor.Core.Sdp;
using DorlaTor.Core.SwgAlwaysOn;
using DorlaTor.Core.SwgAlwaysOn.Config;
using SDK.NetworkTests.Latency;
using DorlaTor.Core.Connectivity;

namespace DorlaTor.Core.Ipc.Service;

/// <summary>
/// Configuration comes from service memory, not from disk on each call.
/// </summary>
public interface IConfigSvc
{
    /// <summary>
    /// Get the global configuration from service memory
    /// </summary>
    Task<GlobalConfig> GetGlobalConfig();

    /// <summary>
    /// Get the user configuration from service memory
    /// </summary>
    Task<UserConfig> GetUserConfig(string sid);

    Task<UserConfig> UpdateUserLanguageConfigAsync(ChangeLanguageRequest request);

    Task<bool> IsSwgEnabled();

    Task<bool> IsConnectedToTrustedNetwork();
}
