/*
 * Version comparison helpers for update, downgrade and rollout decisions, plus a registry-based
 * check for updating on boot. NeedRolloutTo combines an upgrade test with a downgrade test that
 * truncates the current version to the target's precision and requires a minimum target.
 * ShouldAgentUpdateOnBoot reads the downloaded update version and the automatic-updates flag from
 * the product's registry key and answers true only when both parse, the downloaded version is
 * newer and the flag is true.
 */
using System;
using System.Linq;
using NLog;
using DorlaTor.Core;

namespace DorlaTor.Core.Misc
{
    public static class VersionHelper
    {
        static Logger Logger = LogManager.GetCurrentClassLogger();

        public static bool NeedUpdateTo(this Version currentVersion, Version newVersion)
        {
            Logger.Trace($"In NeedUpdateTo, start checking version numbers, current:{currentVersion}, new:{newVersion}");

            // A null current version needs an update to any non-null target; with both set,
            // Version ordering decides, and a null new version against a set current one gives
            // false.
            var isNeedUpdate = ((currentVersion == null) && (newVersion != null)) || (currentVersion < newVersion);

            Logger.Trace($"NeedUpdateTo return {isNeedUpdate}");

            return isNeedUpdate;
        }

        public static bool NeedDowngradeTo(this Version currentVersion, Version targetVersion)
        {
            if (currentVersion == null || targetVersion == null)
            {
                return false;
            }
            return currentVersion.AtPrecisionOf(targetVersion) > targetVersion;
        }
        
        public static bool CanDowngradeTo(this Version currentVersion, Version targetVersion)
        {
            // A downgrade is allowed only to targets at or above the configured minimum.
            return NeedDowngradeTo(currentVersion, targetVersion) &&
                targetVersion >= DowngradeConstants.MIN_DOWNGRADE_TARGET_VERSION;
        }

        public static bool NeedRolloutTo(this Version currentVersion, Version rolloutVersion)
        {
            return NeedUpdateTo(currentVersion, rolloutVersion) || CanDowngradeTo(currentVersion, rolloutVersion);
        }

        /// <summary>
        /// Truncates <paramref name="version"/> to the precision encoded in <paramref name="precision"/>:
        /// a precision whose <see cref="Version.Build"/> is -1 (e.g. 1.0) drops build and revision;
        /// one whose <see cref="Version.Revision"/> is -1 (e.g. 1.0.0) drops revision, so its build
        /// becomes at least 0 (a version without a build would otherwise make the constructor throw).
        /// </summary>
        public static Version AtPrecisionOf(this Version version, Version precision)
        {
            if (precision.Build < 0)
            {
                return new Version(version.Major, version.Minor);
            }
            else if (precision.Revision < 0)
            {
                return new Version(version.Major, version.Minor, Math.Max(version.Build, 0));
            }
            else
            {
                return version;
            }
        }

        public static bool ShouldAgentUpdateOnBoot(Version currentVersion)
        {
            try
            {
                var downloadedVersionStr = RegistryManager.GetValue(
                    "SOFTWARE\\" + DorlaTorProcess.ProductName,
                    Constants.DownloadedUpdateVersionRegVal);

                // A missing value, an unparsable version or one that is not newer than the current
                // version all mean no update on boot.
                if (downloadedVersionStr == null)
                {
                    return false;
                }

                if (!Version.TryParse(downloadedVersionStr.ToString(), out var downloadedVersion))
                {
                    return false;
                }

                if (!currentVersion.NeedUpdateTo(downloadedVersion))
                {
                    return false;
                }

                var isAutomaticUpdatesEnabledStr = RegistryManager.GetValue(
                    "SOFTWARE\\" + DorlaTorProcess.ProductName,
                    Constants.AutomaticUpdatesRegVal);

                if (isAutomaticUpdatesEnabledStr == null)
                {
                    return false;
                }

                // bool.TryParse accepts True or False in any letter case; any other text counts as
                // not enabled.
                if (!bool.TryParse(isAutomaticUpdatesEnabledStr.ToString(), out var automaticUpdatesEnabled))
                {
                    return false;
                }

                return automaticUpdatesEnabled;
            }
            catch (ArgumentException ex)
            {
                // Only ArgumentException is caught here; any other exception from the registry
                // reads reaches the caller.
                Logger.Warn("Update: could not check if we need to update on boot", ex);
                return false;
            }
        }
    }
}
