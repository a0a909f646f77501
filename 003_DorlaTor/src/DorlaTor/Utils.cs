using System;
using System.Windows;
using Microsoft.Win32;
using DorlaTor.Core;
using DorlaTor.Core.WebApiInterface;
using NLog;

namespace DorlaTor
{
	public static class Utils
	{
		private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

		/// <summary>
		/// The placeholders a link may carry: the domain reachable from the user's country and the
		/// session token, written like the "{$DNS}" of the OpenVPN template.
		/// </summary>
		private const string DomainToken = "{$DOMAIN}";
		private const string SessionToken = "{$TOKEN}";
		private const string UsernameToken = "{$USERNAME}";
		private const string PasswordToken = "{$PASSWORD}";

		/// <summary>
		/// IKEv2 is dialed through Windows' RAS, which has it from Windows 7 on.
		/// </summary>
		public static bool IKEv2Supported => WinVersions.IsWin7OrHigher();

		public static string MailtoSupport => "mailto:support@" + WpfApplication.Current.Context.AccessibleDomain;

		/// <summary>
		/// The installation id the installer stored in HKLM\SOFTWARE\{ExeName}, or null.
		/// </summary>
		public static string GetInstallationIdFromRegistry()
		{
			try
			{
				var id = Registry.GetValue("HKEY_LOCAL_MACHINE\\SOFTWARE\\" + DorlaTorApp.ExeName, "InstallationId", null) as string;
				return string.IsNullOrWhiteSpace(id) ? null : id;
			}
			catch (Exception e)
			{
				Logger.Warn(e, "Failed to read the installation id from the registry.");
				return null;
			}
		}

		/// <summary>
		/// Fills the domain and session-token placeholders of a link; null when the link needs a
		/// session token and no user is signed in.
		/// </summary>
		public static string InfalteDomainAndToken(string url)
		{
			if (url == null)
				return null;

			if (url.Contains(DomainToken))
				url = url.Replace(DomainToken, WpfApplication.Current.Context.AccessibleDomain);

			if (url.Contains(SessionToken))
			{
				var token = WebApi.CurrentUser?.SessionToken;
				if (string.IsNullOrEmpty(token))
					return null;
				url = url.Replace(SessionToken, Uri.EscapeDataString(token));
			}

			return url;
		}

		/// <summary>
		/// Fills the user name and password placeholders of a link.
		/// </summary>
		public static string InflateToken(string url, string username, string password)
		{
			return url?
				.Replace(UsernameToken, Uri.EscapeDataString(username ?? string.Empty))
				.Replace(PasswordToken, Uri.EscapeDataString(password ?? string.Empty));
		}

		/// <summary>
		/// Balloons in the Windows 7 style before Windows 8 (6.2).
		/// </summary>
		public static bool UseWin7NotificationStyle()
		{
			return Environment.OSVersion.Version < new Version(6, 2);
		}

		/// <summary>
		/// A new instance of the balloon view App.xaml holds under the key.
		/// </summary>
		public static bool TryGetBaloonView(string resourceKey, out FrameworkElement baloonView)
		{
			baloonView = Application.Current.TryFindResource(resourceKey) as FrameworkElement;
			if (baloonView == null)
				Logger.Warn("Balloon view not found: " + resourceKey);
			return baloonView != null;
		}
	}
}
