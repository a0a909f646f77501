/*
 * Lists the command-line switch strings the app recognizes and checks for the wifi start reason.
 */
using System;
using DorlaTor.Core.WebApiInterface;

namespace DorlaTor
{
	public static class CmdArgs
	{
		public static readonly string Exit = "/exit";
		public static readonly string Uninstall = "/uninstall";
		public static readonly string SignOut = "/signout";
		public static readonly string StartReasonAutoLaunchOnBoot = "-startReason:autoLaunchOnBoot";
		public static readonly string StartReasonWifiConnected = "-startReason:wifiConnected";

		public static bool StartedDueToUnsecuredWifiConnection
		{
			// Searches the whole raw command line case-insensitively, so a match can occur
			// anywhere, even inside another argument.
			get { return Environment.CommandLine.IndexOf(StartReasonWifiConnected, StringComparison.OrdinalIgnoreCase) >= 0; }
		}
	}
}
