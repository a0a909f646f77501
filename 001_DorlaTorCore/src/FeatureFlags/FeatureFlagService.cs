/*
 * Holds four boolean feature flags derived from a set of flag keys, and raises PropertyChanged for
 * each flag whose value actually changes. UpdateFeatureFlags recomputes every flag from key
 * membership, so a key missing from the set turns its flag off, while a null set leaves all flags
 * as they were. A shared Default instance is provided. Only StatisticsPageEnabled does its
 * compare-and-set under a lock; the other setters write their fields without one.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

using NLog;

namespace DorlaTor.Core.FeatureFlags
{
	public class FeatureFlagService : IFeatureFlagService, INotifyPropertyChanged
	{
		private static readonly Logger _logger = LogManager.GetCurrentClassLogger();
		private readonly object _statisticsPageEnabledLock = new();
		private bool _hideUserGuideSupport;
		private bool _hideLiveChatSupport;
		private bool _hidePhoneNumberSupport;
		private bool _statisticsPageEnabled;
		public static FeatureFlagService Default { get; } = new FeatureFlagService();

		public void UpdateFeatureFlags(HashSet<string> featureFlags)
		{
			if (featureFlags == null)
			{
				_logger.Warn("Feature flags update called with null set");
				return;
			}

			// Keys match exactly and case-sensitively unless the caller's HashSet was built with a
			// different comparer.
			HideUserGuideSupport = featureFlags.Contains("ffKey.agent.support.hide.user.guide");
			HideLiveChatSupport = featureFlags.Contains("ffKey.agent.support.hide.live.chat");
			HidePhoneNumberSupport = featureFlags.Contains("ffKey.agent.support.hide.phone.numbers");
			StatisticsPageEnabled = featureFlags.Contains("ffKey.agent.statistics.enable");

			_logger.Info("Feature flags updated successfully");
		}

		public bool HideUserGuideSupport
		{
			get => _hideUserGuideSupport;
			set
			{
				if (_hideUserGuideSupport != value)
				{
					_hideUserGuideSupport = value;
					_logger.Info($"Feature flag 'HideUserGuideSupport' changed to: {value}");
					PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(HideUserGuideSupport)));
				}
			}
		}

		public bool HideLiveChatSupport
		{
			get => _hideLiveChatSupport;
			set
			{
				if (_hideLiveChatSupport != value)
				{
					_hideLiveChatSupport = value;
					_logger.Info($"Feature flag 'HideLiveChatSupport' changed to: {value}");
					PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(HideLiveChatSupport)));
				}
			}
		}

		public bool HidePhoneNumberSupport
		{
			get => _hidePhoneNumberSupport;
			set
			{
				if (_hidePhoneNumberSupport != value)
				{
					_hidePhoneNumberSupport = value;
					_logger.Info($"Feature flag 'HidePhoneNumberSupport' changed to: {value}");
					PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(HidePhoneNumberSupport)));
				}
			}
		}

		public bool StatisticsPageEnabled
		{
			get { return _statisticsPageEnabled; }
			set
			{
				// The lock covers only the compare and the write, and logging and the event run
				// outside it, so with concurrent setters only the one that changed the value logs
				// and raises the event.
				lock(_statisticsPageEnabledLock)
				{
					if (_statisticsPageEnabled == value)
					{
						return;
					}
					_statisticsPageEnabled = value;
				}

				_logger.Info($"Feature flag 'StatisticsPageEnabled' changed to: {value}");
				PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(StatisticsPageEnabled)));
			}
		}

		public event PropertyChangedEventHandler PropertyChanged;
	}
}
