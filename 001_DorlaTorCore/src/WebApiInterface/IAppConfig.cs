using Newtonsoft.Json;
using DorlaTor.Core.Sdp;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace DorlaTor.Core.WebApiInterface
{
#nullable enable
    public interface IAppConfig
    {
        string? LatestVersion { get; }
        string? LatestVersionDownloadLink { get; }
        string? LatestVersionDownloadLinkArm64 { get; }
        string? LinkAutoUpdate { get; }
        string? LinkAutoUpdateArm64 { get; }
        DateTime? VpnConfigsUpdatedAt { get; }
        DateTime LatestVersionDateTimeUTC { get; }
        string? PrimaryNetworkIpResolver { get; }
        string? SecondaryNetworkIpResolver { get; }
        string? KnowledgeBaseUrl { get; }
        string? OpenVpnConfigTemplate { get; }
        string? LiveChatUrl { get; }
        bool HideLiveChatUrl { get; }
        List<SupportPhoneEntry>? SupportPhones { get; }
        bool HideSupportPhones { get; }
        bool HideKnowledgeBase { get; }
        int LatencyMeasurementPollingInterval { get; }
        string? TrueAlwaysOnConfirmationPresharedKey { get; }

        /// <summary>
        /// Picks the link that matches the process architecture, then turns the ".exe" name into
        /// ".msi"; every ".exe" in the link is replaced.
        /// </summary>
        public string? GetInstallerDownloadLink()
        {
            var link = RuntimeInformation.ProcessArchitecture == Architecture.Arm64 ? LatestVersionDownloadLinkArm64 : LatestVersionDownloadLink;
            return link?.Replace(".exe", ".msi");
        }

        public string? GetLinkAutoUpdate()
        {
            return RuntimeInformation.ProcessArchitecture == Architecture.Arm64 ? LinkAutoUpdateArm64 : LinkAutoUpdate;
        }
    }
}
#nullable disable
