/*
 * Reads a legacy XML settings file into OldSettings with XmlSerializer, picks an application
 * profile and a login profile by name, and merges their fields into a new UserProfile. OldProfile
 * and OldSettings only describe the XML shape that the serializer maps. Load returns null when
 * either profile is missing or when anything throws. That includes a missing file, malformed XML,
 * a null Profiles list inside FirstOrDefault, and parse errors raised while building the
 * UserProfile, because CreateNewUserProfile runs inside the same try.
 */
using System;
using System.Linq;
using System.Xml.Serialization;
using DorlaTor.Core.Ipc.Model;
using NLog;

namespace DorlaTor.Core.Settings;

public static class LegacyUserProfileLoader
{
    public static readonly Logger Logger = LogManager.GetCurrentClassLogger();

    public static UserProfile Load(string xmlSettingsFilePath)
    {
        try
        {
            OldSettings settings;
            // FileMode.Open throws if the file is absent, and the catch below turns that into
            // null. FileShare.ReadWrite lets the read succeed while another handle has the file
            // open for writing.
            using (var stream = System.IO.File.Open(xmlSettingsFilePath, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.ReadWrite))
            {
                var deserializer = new XmlSerializer(typeof(OldSettings));
                settings = (OldSettings)deserializer.Deserialize(stream);
            }

            // When several profiles share a name, FirstOrDefault takes the first in document
            // order. Any later duplicates are ignored.
            var appProfile = settings?.Profiles.FirstOrDefault(x => x.ProfileName == DorlaTorProcess.ProductName);
            // The login profile is matched by the product name plus the " MainLogin" suffix, so
            // both names change together with DorlaTorProcess.ProductName.
            var loginProfile = settings?.Profiles.FirstOrDefault(x => x.ProfileName == DorlaTorProcess.ProductName + " MainLogin");

            if (appProfile == null || loginProfile == null)
            {
                // The two booleans show which profile was found. For example, "True, False" means
                // the application profile exists but the login profile is missing.
                Logger.Warn($"One of the profiles to be migrated is unexpectedly null. {appProfile != null}, {loginProfile != null}");
                return null;
            }

            return CreateNewUserProfile(appProfile, loginProfile);
        }
        catch (Exception ex)
        {
            // Callers get null for every failure, so they must treat null as "nothing to migrate"
            // rather than as an error signal.
            Logger.Error(ex, "Unexpected exception while loading the legacy profile from: " + xmlSettingsFilePath + ". ");
            return null;
        }
    }

    /// <summary>
    /// Application settings come from appProfile, while credentials and session data come from
    /// loginProfile. DeviceId is the one value that is drawn from both.
    /// </summary>
    private static UserProfile CreateNewUserProfile(OldProfile appProfile, OldProfile loginProfile)
    {
        // Version.Parse throws on a null or malformed version string, which makes the whole Load
        // return null. A null NetworkKillSwitchEnabled becomes false. The login profile's DeviceId
        // is used only when the application profile's value is null, empty or whitespace.
        // EncryptionAlgVersion is cast to the enum by its numeric value.
        return new UserProfile
        {
            LastLocations = appProfile.LastLocations,
            LatestGeoIpInfo = appProfile.LatestGeoIpInfo,
            ProtocolType = appProfile.ProtocolType,
            SignedInAtLeastOnce = appProfile.SignedInAtLeastOnce,
            AutomaticUpdates = appProfile.AutomaticUpdates,
            StartMinimized = appProfile.StartMinimized,
            AutoStart = appProfile.AutoStart,
            ConnectOnLaunch = appProfile.ConnectOnLaunch,
            PreviousLaunchVersion = Version.Parse(appProfile.PreviousLaunchVersionString),
            KillSwitch = appProfile.NetworkKillSwitchEnabled ?? false,
            AlwaysOnEnabled = appProfile.AlwaysOnEnabled,
            DnsLeakFix = appProfile.DnsLeakFixEnabled,
            LegacyDeviceId = string.IsNullOrWhiteSpace(appProfile.DeviceId) ? loginProfile.DeviceId : appProfile.DeviceId,
            NotifyVPNStateChange = appProfile.NotifyOnConAndDiscon,
            AutoWifiSecurity = appProfile.AutoWifiSecurityEnabled,
            TrustedWifi = appProfile.TrustedWifiNetworksEnabled,
            TrustedWifiNetworks = appProfile.TrustedWifiNetworks,
            UserName = loginProfile.UserName,
            TenantId = loginProfile.TenantId,
            ProtectedSdpSession = loginProfile.ProtectedSdpSession,
            ProtectedSessionSecretPassword = loginProfile.ProtectedSessionSecretPassword,
            ProtectedSessionSecretUserName = loginProfile.ProtectedSessionSecretUserName,
            SessionId = loginProfile.SessionId,
            QuickLoginEnabled = loginProfile.QuickLoginEnabled,
            IsFirstStart = appProfile.IsFirstStart,
            EncryptionAlgVersion = (UserProfile.EncryptionAlg)loginProfile.EncryptionAlgVersion,
        };
    }
}

/// <summary>
/// Deserialized from each "Profile" element. Fields such as LastUsedLocation, the trusted wired
/// network settings and LastLoginTime are read but not copied into UserProfile.
/// </summary>
[XmlType("Profile")]
[Serializable]
[System.Reflection.Obfuscation(Exclude = true)]
public class OldProfile
{
    /// <summary>
    /// Collects elements that match no property, so files that still contain removed fields
    /// deserialize without error.
    /// </summary>
    [XmlAnyElement] public System.Xml.XmlElement[] ObsoleteFields { get; set; }

    [XmlElement("profileName")] public string ProfileName { get; set; }

    public System.Collections.Generic.List<string> LastLocations { get; set; }

    public string LastUsedLocation { get; set; }

    public ProtocolType ProtocolType { get; set; }

    public bool SignedInAtLeastOnce { get; set; }

    [XmlElement("storeCredentials")] public bool StoreCredentials { get; set; }

    /// <summary>
    /// Still mapped so old files load, but the migration never reads it.
    /// </summary>
    [Obsolete("Obsolete for ages in EVBEZO")]
    [XmlElement("password")]
    public string Password { get; set; }

    public bool IsPasswordEncryptedAtRest { get; set; }

    public bool StartMinimized { get; set; }

    [Obsolete("Obsolete since 5.0 release")]
    public bool AutoStart { get; set; }

    /// <summary>
    /// Is app being started for the first time after install?
    /// </summary>
    public bool IsFirstStart { get; set; }

    /// <summary>
    /// The getter wraps VpnConfigs in a CDATA section created from a throwaway XmlDocument, so the
    /// config text is written unescaped. The setter keeps only the section's text. Both accessors
    /// lock on the instance.
    /// </summary>
    [XmlElement("VpnConfigs")]
    public System.Xml.XmlCDataSection VpnConfigsCData
    {
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
        get
        {
            var cdataContainer = new System.Xml.XmlDocument();
            return cdataContainer.CreateCDataSection(VpnConfigs);
        }
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
        set => VpnConfigs = value.Value;
    }

    /// <summary>
    /// Excluded from serialization so the text is written only through the CDATA property above.
    /// </summary>
    [XmlIgnore]
    public string VpnConfigs { get; set; }

    public DateTime VpnConfigsUpdatedAt { get; set; }
    public bool WarnAboutLocalProxies { get; set; }
    public string LatestGeoIpInfo { get; set; }
    public string PreviousLaunchVersionString { get; set; }
    public string DownloadedUpdateVersionString { get; set; }
    public bool AlwaysOnEnabled { get; set; }
    public bool AutoWifiSecurityEnabled { get; set; }
    public bool DnsLeakFixEnabled { get; set; }
    public bool TrustedWifiNetworksEnabled { get; set; }
    public System.Collections.Generic.List<string> TrustedWifiNetworks { get; set; }
    public bool TrustedWiredNetworksEnabled { get; set; }
    public System.Collections.Generic.List<TrustedWiredNetworkSetting> TrustedWiredNetworks { get; set; }
    /// <summary>
    /// Nullable so a file without this element can be told apart from an explicit false.
    /// </summary>
    public bool? NetworkKillSwitchEnabled { get; set; }
    public bool NotifyOnConAndDiscon { get; set; }

    public bool UpdatedDefaultUiSettings { get; set; }

    /// <summary>
    /// Indicates whether the user's service related settings have been updated
    /// to the new default values (starting with 5.3.16.2)
    /// </summary>
    public bool UpdatedDefaultServiceSettings { get; set; }

    public bool ConnectOnLaunch { get; set; }
    public bool AutomaticUpdates { get; set; }

    public string TenantId { get; set; }
    public string UserName { get; set; }

    public string ProtectedSdpSession { get; set; } //Base64
    public string ProtectedSessionSecretUserName { get; set; }
    public string ProtectedSessionSecretPassword { get; set; }

    public bool QuickLoginEnabled { get; set; }
    public string DeviceId { get; set; }
    public string SessionId { get; set; }
    public DateTime LastLoginTime { get; set; }

    /// <summary>
    /// Stored as a plain int in XML and converted to UserProfile.EncryptionAlg during migration.
    /// </summary>
    public int EncryptionAlgVersion { get; set; }
}

/// <summary>
/// Defines the features of our Settings class.
/// </summary>
[XmlType("DorlaTorSettings")]
[Serializable]
[System.Reflection.Obfuscation(Exclude = true)]
public class OldSettings
{
    /// <summary>
    /// Each list item is written as a "Profile" element, the XmlType name of OldProfile, inside the
    /// "profiles" wrapper.
    /// </summary>
    [XmlArray("profiles")]
    public System.Collections.Generic.List<OldProfile> Profiles;
}
