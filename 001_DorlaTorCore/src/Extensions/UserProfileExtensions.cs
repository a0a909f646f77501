/*
 * A forced upgrade is required only when the profile's ForcedUpdate flag is true, and then either
 * when troubleshooting simulates a new version or when VersionHelper says the current version
 * needs rolling out to the configured latest version.
 */
using DorlaTor.Core.Ipc.Model;
using DorlaTor.Core.Misc;
using DorlaTor.Core.WebApiInterface;

namespace DorlaTor.Core.Extensions
{
	public static class UserProfileExtensions
	{
		private static readonly Logger _logger = LogManager.GetCurrentClassLogger();

		public static bool ForcedUpgrageRequired(this UserProfile profile, IAppConfig appConfig, Version currentAppVersion)
		{
			if (profile?.ForcedUpdate?.Value != true)
			{
				return false;
			}

			if (Troubleshooting.SimulateNewVersionAvailable())
			{
				return true;
			}

			var latestVersionStr = appConfig?.LatestVersion;

			// A null or empty latest version returns false silently; an unparseable non-empty one
			// also logs a warning.
			if (!(Version.TryParse(latestVersionStr, out Version latestVersion)))
			{
				if (!string.IsNullOrEmpty(latestVersionStr))
				{
					_logger.Warn($"ForcedUpdate: cannot parse latest version '{latestVersionStr}'");
				}
				return false;
			}
			return VersionHelper.NeedRolloutTo(currentAppVersion, latestVersion);
		}
	}
}
