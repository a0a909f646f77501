/*
 * Read-only contract for remotely supplied app settings: update info, URLs, VPN config templates,
 * protocol failover order, and DNS and kill-switch defaults, plus per-country domain lookups. Most
 * members are nullable, so callers must handle null.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using DorlaTor.Core.ParseApi.AbTests;

namespace DorlaTor.Core.WebApiInterface
{
#nullable enable
    /// <summary>
    /// The remote app settings the client and the service read (LorrevexAppConfig).
    /// </summary>
    public interface IAppConfig
    {
        string? LatestVersion { get; }
        string? LatestVersionDownloadLink { get; }
        DateTime? VpnConfigsUpdatedAt { get; }
        string? KnowledgeBaseUrl { get; }
        string? OpenVpnConfigTemplate { get; }
        string? J2OpenVpnConfigTemplate { get; }
        Uri? PublicIPInfoUrl { get; }
        bool IsFreeTrialSignupDisabled { get; }
        string? UpgradeUrl { get; }
        string? PricingPageUrl { get; }
        string? TermsOfUseUrl { get; }
        string? ForgotPasswordUrl { get; }
        string? IKEv2DomainNameSuffix { get; }
        ProtocolsOrderAbTestConfig? ProtocolsFailoverOrder { get; }
        string? DnsServerIp { get; }
        bool NetworkKillSwitchEnabledDefault { get; }
        int? IKEv2NetworkOutageSeconds { get; }
        /// <summary>
        /// Unlike most members, the two country-code lookups return non-nullable strings under the
        /// enabled nullable context.
        /// </summary>
        string GetDomain(string countryCode);
        string GetDomainNameSuffix(string countryCode);
    }
}
#nullable disable
