/*
 * Gets the current user's principal name by running whoami.exe /UPN from the Windows system32
 * folder and trimming its output. If the process cannot be run, it logs a warning and returns an
 * empty string.
 */
using Microsoft.Win32.SafeHandles;
using NLog;
using System.IO;

namespace DorlaTor.Core.Extensions
{
	public static class WhoAmI
	{
		private const string WHOAMI_EXECUTABLE = "whoami.exe";
		private const string WHOAMI_COMMAND_UPN = "/UPN";

		public static TimeSpan WHOAMI_DEFAULT_COMMAND_TIMEOUT => TimeSpan.FromSeconds(5);

		private static Logger _logger = LogManager.GetCurrentClassLogger();

		/// <summary>
		/// Returns null for null input.
		/// </summary>
		public static string CleanWhoAmIOutput(string output) => output?.Trim().TrimEnd('\r', '\n');

		public static string GetUserPrincipalNameFromOutput(TimeSpan? timeOut = default)
		{
			var whoAmIFilePath = GetWhoAmIFilePath();
			// A null timeOut passes Timeout.Infinite, not WHOAMI_DEFAULT_COMMAND_TIMEOUT; a given
			// timeout is sent in milliseconds, so 5 seconds becomes 5000.
			if (ProcessExtensions.TryExecute(
				file: whoAmIFilePath,
				arguments: [WHOAMI_COMMAND_UPN],
				details: out var processDetails,
				timeout: timeOut.HasValue ? (int)timeOut.Value.TotalMilliseconds : Timeout.Infinite))
			{
				return CleanWhoAmIOutput(processDetails.Output);
			}

			_logger.Warn("Failed to get user principal name");

			return string.Empty;
		}

		/// <summary>
		/// Returns the full file path to the whoami.exe executable.
		/// </summary>
		private static string GetWhoAmIFilePath() =>
			Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "system32", WHOAMI_EXECUTABLE);
	}
}
