/*
 * Watches the Wi-Fi connection status and, when the connected network looks insecure, launches the
 * UI as the current user with a wifiConnected start reason. A status change that differs from the
 * stored one starts a check on the thread pool if notifications are enabled; the constructor runs
 * one check at startup. Checks are serialized by locking on the wifi object. The other methods
 * read or write trusted-SSID and notification settings on ServiceSettings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using System.Threading.Tasks;
using NLog;
using Newtonsoft.Json;
using DorlaTor.Core;
using DorlaTor.Core.Extensions;
using DorlaTor.Core.InterProcCommunication;
using SimpleWifi;

namespace DorlaTor.Service.WcfServices
{
	[ServiceBehavior(InstanceContextMode = InstanceContextMode.Single)]
	public class WifiSvc : IWifiSvc
	{
		private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

		private WifiStatus currentWifiStatus;
		private readonly Wifi wifi = new Wifi();
		/// <summary>
		/// Starts from the saved setting. EnableWifiNotifications updates both this field and the
		/// saved setting.
		/// </summary>
		private bool enabled = ServiceSettings.Instance.AutoWifiSecEnabled;

		public WifiSvc()
		{
			currentWifiStatus = wifi.ConnectionStatus;
			wifi.ConnectionStatusChanged += OnWifiConnectionStatusChanged;
			// Checks once at startup when notifications are enabled.
			if (enabled)
				CheckCurrentWifiConnectionSecurityAsync();
		}

		private void OnWifiConnectionStatusChanged(object sender, WifiStatusEventArgs args)
		{
			// A repeated notification with the same status is ignored, so no extra check runs.
			if (args.NewStatus == currentWifiStatus)
			{
				return;
			}

			Logger.Trace("Current WiFi connection satus: {0}, new status: {1}", currentWifiStatus,
				args.NewStatus);

			currentWifiStatus = args.NewStatus;
			if (!enabled)
				return;

			CheckCurrentWifiConnectionSecurityAsync();
		}

		public Task CheckCurrentWifiConnectionSecurityAsync()
		{
			// Runs on the thread pool. CheckCurrentWifiConnectionSecurity catches its own
			// exceptions, so the task doesn't fault from them.
			var task = Task.Factory.StartNew(CheckCurrentWifiConnectionSecurity);
			return task;
		}

		private void CheckCurrentWifiConnectionSecurity()
		{
			try
			{
				// The status is read inside the lock, so overlapping checks run one after another,
				// each against the latest stored status.
				lock (wifi)
				{
					if (currentWifiStatus != WifiStatus.Connected)
					{
						return;
					}

					// Starts empty, so if scanning throws, the list stays empty and the catch
					// block launches the UI.
					List<AccessPoint> accessPoints = new List<AccessPoint>();
					try
                    {
						accessPoints = wifi.GetAccessPoints();
					}
					catch(Exception)
                    {
						if (accessPoints.Count == 0)
                        {
							Logger.Warn("Failed to detect access points.");
							ProcessExtensions.StartProcessAsCurrentUser(Utils.GetUiExePath(),
								"-startReason:wifiConnected", AppDomain.CurrentDomain.BaseDirectory, true);
						}
					}

					// Uses the lambda overload, so serialization happens only when trace logging
					// is enabled.
					Logger.Trace(() => "Found access points: " + JsonConvert.SerializeObject(accessPoints.Select(ap =>
						new
						{
							ap.Name,
							ap.IsConnected,
							ap.IsSecure,
							ap.HasProfile
						})));

					var connectedInsecureAccessPoint = accessPoints.FirstOrDefault(IsConnectedAndInsecure);

					// All is true on an empty list, so after a failed scan this is true whenever
					// the adapter still reports Connected.
					bool unknown = connectedInsecureAccessPoint == null && accessPoints.All(ap => !ap.IsConnected) &&
								   wifi.ConnectionStatus == WifiStatus.Connected;

					if (unknown)
					{
						Logger.Warn("Failed to detect connected access point, going to assume it is insecure.");
					}
					else if (connectedInsecureAccessPoint != null)
					{
						Logger.Info("Insecure Wifi connection detected: " + connectedInsecureAccessPoint.Name);
					}

					if (connectedInsecureAccessPoint != null || unknown)
					{
						ProcessExtensions.StartProcessAsCurrentUser(Utils.GetUiExePath(),
							"-startReason:wifiConnected", AppDomain.CurrentDomain.BaseDirectory, true);
					}
				}
			}
			catch (Exception ex)
			{
				Logger.Error(ex);
			}
		}

		/// <summary>
		/// A trusted SSID is never flagged. Otherwise a network counts as insecure if it is not
		/// secure, uses Open or SharedKey authentication, or the machine variable
		/// lorrevex_force_insecure_wifi is "true".
		/// </summary>
		private bool IsConnectedAndInsecure(AccessPoint ap)
		{
			// Trusted SSIDs match without regard to case, and only while the trusted-SSID setting
			// is enabled.
			bool trustedSsid = ServiceSettings.Instance.TrustedSsidsEnabled &&
			                   ServiceSettings.Instance.TrustedSsids.Contains(ap.Name,
				                   StringComparer.OrdinalIgnoreCase);

			return ap.IsConnected && !trustedSsid && (!ap.IsSecure || "true".Equals(Environment.GetEnvironmentVariable("lorrevex_force_insecure_wifi", EnvironmentVariableTarget.Machine), StringComparison.OrdinalIgnoreCase)
			    || (ap.Network.dot11DefaultAuthAlgorithm == SimpleWifi.Win32.Interop.Dot11AuthAlgorithm.IEEE80211_Open 
				|| ap.Network.dot11DefaultAuthAlgorithm == SimpleWifi.Win32.Interop.Dot11AuthAlgorithm.IEEE80211_SharedKey));
		}

		public bool CheckWifiNotificationsEnabled()
		{
			return enabled;
		}

		public bool CheckTrustedSsidsEnabled()
		{
			return ServiceSettings.Instance.TrustedSsidsEnabled;
		}

		/// <summary>
		/// Persists the choice, so it also becomes the starting value the next time WifiSvc is
		/// constructed.
		/// </summary>
		public void EnableWifiNotifications(bool enable)
		{
			enabled = enable;
			ServiceSettings.Instance.AutoWifiSecEnabled = enable;
		}

		public void EnableTrustedSsids(bool enable)
		{
			ServiceSettings.Instance.TrustedSsidsEnabled = enable;
		}

		public void SetTrustedSsids(string[] trustedSsids)
		{
			ServiceSettings.Instance.TrustedSsids = trustedSsids;
		}

		public void SetEnforcedTrustedSsids(string[] enforcedTrustedSsids)
		{
			ServiceSettings.Instance.EnforcedTrustedSsids = enforcedTrustedSsids;
		}

		public string[] GetTrustedSsids()
		{
			return ServiceSettings.Instance.TrustedSsids;
		}
	}
}
