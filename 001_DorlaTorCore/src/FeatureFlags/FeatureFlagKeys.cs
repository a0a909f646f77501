/*
 * String keys for remote feature flags, all under one common prefix. The string itself is the key,
 * so changing a value changes which flag a lookup matches while the constant name stays the same.
 */
namespace DorlaTor.Core.FeatureFlags;

public static class FeatureFlagKeys
{
    /// <summary>
    /// These three keys and EnableStatisticsPage share names with the four boolean properties of
    /// IFeatureFlagService.
    /// </summary>
    public const string HideUserGuide = "ffKey.agent.support.hide.user.guide";
    public const string HideLiveChat = "ffKey.agent.support.hide.live.chat";
    public const string HidePhoneNumbers = "ffKey.agent.support.hide.phone.numbers";
    public const string UpdatableObjectsSplitTunneling = "ffKey.agent.updatable.objects.split.tunneling";
    public const string PreLoginTunnel = "ffKey.agent.prelogin.tunnel";
    public const string BlockInvalidCertificate = "ffKey.agent.swg.block.invalid.certificate";
    public const string Http2 = "ffKey.agent.swg.h2";
    public const string AsyncDpcSkip = "ffKey.agent.asyncDPCskip";
    public const string DpcSdpV2 = "ffKey.agent.dpc.sdpv2";
    public const string DisableAntiTamperingEvents = "ffKey.agent.antitampering.events.disabled";
    public const string DisableRegistryProtection = "ffKey.agent.disable.registry.protection";
    public const string DisableFileSystemProtection = "ffKey.agent.disable.file.protection";
    public const string DisableProcessProtection = "ffKey.agent.disable.process.protection";
    public const string SkipInternalFqdnExclusions = "ffKey.agent.split.tunneling.skip.internal.exclusions";
    public const string EnableStatisticsPage = "ffKey.agent.statistics.enable";
}
