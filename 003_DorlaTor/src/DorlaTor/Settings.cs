using System;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using DorlaTor.Core;
using DorlaTor.Core.Misc;
using Microsoft.Win32;
using NLog;

namespace DorlaTor
{
	/// <summary>
	/// The user's settings file (DorlaTorSettings, written by Serializer): the app profile, named
	/// after the product, and the login profile, named after the product plus " MainLogin".
	/// </summary>
	public class Settings
	{
		private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

		public static readonly Settings current = new Settings(Path.Combine(DorlaTorApp.GetAppDataDirectory(), DorlaTorProcess.GetSettingsXmlFileName()));

		private readonly string fileName;
		private readonly DorlaTorSettings settings;
		private readonly Serializer serializer = new Serializer();

		public Settings(string fileName)
		{
			this.fileName = fileName;
			try
			{
				if (File.Exists(fileName))
					settings = serializer.DeSerializeObject(fileName);
			}
			catch (Exception e)
			{
				Logger.Error(e, "Failed to read the settings file, starting with new settings: " + fileName);
			}

			settings = settings ?? new DorlaTorSettings();
			settings.profiles = settings.profiles ?? new System.Collections.Generic.List<Profile>();
		}

		/// <summary>
		/// The profile of the app's own settings; created when the file has none.
		/// </summary>
		public Profile GetAppProfile(string profileName = null)
		{
			return GetProfile(profileName ?? DorlaTorProcess.ProductName);
		}

		/// <summary>
		/// The profile of the signed-in account (user name, session, VPN keys).
		/// </summary>
		public Profile GetLoginProfile()
		{
			return GetProfile(DorlaTorProcess.ProductName + " MainLogin");
		}

		public void Save()
		{
			lock (settings)
			{
				serializer.SerializeObject(fileName, settings);
			}
		}

		private Profile GetProfile(string profileName)
		{
			lock (settings)
			{
				var profile = settings.profiles.FirstOrDefault(p => p.ProfileName == profileName);
				if (profile == null)
				{
					profile = new Profile { ProfileName = profileName };
					settings.profiles.Add(profile);
				}

				return profile;
			}
		}
	}

	/// <summary>
	/// One profile of the settings file. Secrets are kept protected (StringProtection).
	/// </summary>
	[Serializable]
	public class Profile
	{
		[XmlElement("profileName")]
		public string ProfileName { get; set; }

		/// <summary>
		/// True until the first start after installation has been recorded.
		/// </summary>
		public bool IsFirstStart { get; set; } = true;

		public string PreviousLaunchVersionString { get; set; } = "0.0.0.0";

		[XmlIgnore]
		public Version PreviousLaunchVersion
		{
			get { return Version.TryParse(PreviousLaunchVersionString, out var v) ? v : new Version(0, 0, 0, 0); }
			set { PreviousLaunchVersionString = value?.ToString(); }
		}

		public bool StartMinimized { get; set; }

		/// <summary>
		/// Start with Windows: the app's value under the current user's Run key, not kept in the file.
		/// </summary>
		[XmlIgnore]
		public bool AutoStart
		{
			get
			{
				using (var key = Registry.CurrentUser.OpenSubKey(RunKeyName))
					return key?.GetValue(DorlaTorProcess.UiExeName) != null;
			}
			set
			{
				using (var key = Registry.CurrentUser.CreateSubKey(RunKeyName))
				{
					if (value)
						key.SetValue(DorlaTorProcess.UiExeName, $"\"{DorlaTorProcess.UiExePath}\" {CmdArgs.StartReasonAutoLaunchOnBoot}");
					else
						key.DeleteValue(DorlaTorProcess.UiExeName, false);
				}
			}
		}

		private const string RunKeyName = "Software\\Microsoft\\Windows\\CurrentVersion\\Run";

		public bool ConnectOnLaunch { get; set; }

		public ProtocolType ProtocolType { get; set; }

		public bool NotifyOnConAndDiscon { get; set; }

		public bool NotifyOnReconnect { get; set; }

		public bool SendCrashReports { get; set; }

		/// <summary>
		/// The last GeoIP answer (JSON), used when the lookup fails.
		/// </summary>
		public string LatestGeoIpInfo { get; set; }

		/// <summary>
		/// The cached VPN configs (JSON) and the server's update time they are from.
		/// </summary>
		public string VpnConfigs { get; set; }

		public DateTime VpnConfigsUpdatedAt { get; set; }

		public string WebApiInstallationId { get; set; }

		[XmlElement("UserName")]
		public string userName { get; set; }

		public bool QuickLoginEnabled { get; set; }

		public string ProtectedSessionToken { get; set; }

		public string ProtectedVpnAccessKey { get; set; }

		public string ProtectedVpnSecretKey { get; set; }

		[XmlIgnore]
		public string SessionToken => Unprotect(ProtectedSessionToken);

		[XmlIgnore]
		public string VpnAccessKey => Unprotect(ProtectedVpnAccessKey);

		[XmlIgnore]
		public string VpnSecretKey => Unprotect(ProtectedVpnSecretKey);

		private static string Unprotect(string protectedValue)
		{
			return protectedValue == null ? null : StringProtection.Unprotect(protectedValue);
		}

		/// <summary>
		/// The URL probed to tell whether a Wi-Fi network reaches the internet.
		/// </summary>
		public string WifiProbeUrl { get; set; }

		/// <summary>
		/// Forgets the session and the VPN keys.
		/// </summary>
		public void ClearAuthData()
		{
			ProtectedSessionToken = null;
			ProtectedVpnAccessKey = null;
			ProtectedVpnSecretKey = null;
		}
	}
}
