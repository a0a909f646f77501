/*
 * Holds flag state: it takes the current set of flag keys, exposes four boolean flags, and offers
 * a property-change event through INotifyPropertyChanged.
 */
using System.ComponentModel;

namespace DorlaTor.Core.FeatureFlags;

public interface IFeatureFlagService : INotifyPropertyChanged
{
    void UpdateFeatureFlags(HashSet<string> featureFlags);
    bool HideUserGuideSupport { get; set; }
    bool HideLiveChatSupport { get; set; }
    bool HidePhoneNumberSupport { get; set; }
    bool StatisticsPageEnabled { get; set; }
}
