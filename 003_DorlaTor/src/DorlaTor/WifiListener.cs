/*
 * Watches Wi-Fi connection changes, decides whether the connected access point is insecure, and
 * prompts the user through taskbar balloons to turn on VPN protection. Init creates a single
 * instance around a SimpleWifi object. When the status becomes Connected, CheckCurrentConnection
 * inspects the access points and, if one looks insecure or none can be identified, starts a
 * one-shot timer whose CheckSecurity callback checks sign-in, account activity, internet access
 * and VPN state. VPN state arrives as VpnConnectionMessage through the MvvmLight messenger, and a
 * Connected state after a pending request shows a "secured" balloon. Static helpers locate and
 * query the companion Windows service.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceProcess;
using System.Windows;
using System.Windows.Controls.Primitives;
using GalaSoft.MvvmLight.Messaging;
using Hardcodet.Wpf.TaskbarNotification;
using Microsoft.Expression.Interactivity.Core;
using Newtonsoft.Json;
using DorlaTor.Core.WebApiInterface;
using DorlaTor.Helpers;
using DorlaTor.Messages;
using DorlaTor.Misc;
using DorlaTor.ViewModel;
using DorlaTor.Views;
using SimpleWifi;
using ConnectionStates = DorlaTor.Core.Ipc.Model.ConnectionStates;
using NLog;
using DorlaTor.Service;
using DorlaTor.SkinManagement;

namespace DorlaTor
{
	public class WifiListener
	{
		private static readonly Logger logger = LogManager.GetCurrentClassLogger();

		private static WifiListener self;

		private readonly TaskbarIcon taskbarIcon;

		private readonly Wifi wifi;

		/// <summary>
		/// Adding a handler that is already in the invocation list does nothing. If a protection
		/// request is already pending, the new handler is called at once, outside both locks, so a
		/// subscriber that arrives late still acts on an earlier request.
		/// </summary>
		public event Action ProtectionRequested
		{
			add
			{
				lock (protRequestedLock)
				{
					if (protectionRequested.GetInvocationList().Contains(value))
						return;

					protectionRequested += value;
				}

				bool waitingProt;
				lock (waitProtLock)
				{
					waitingProt = waitingProtection;
				}

				if (waitingProt)
				{
					value();
				}
			}

			remove
			{
				lock (protRequestedLock)
				{
					protectionRequested -= value;
				}
			}
		}

		private object waitProtLock = new object();
		private object protRequestedLock = new object();
		/// <summary>
		/// Starts as a no-op delegate, so GetInvocationList and the call in
		/// RaiseProtectionRequested never run on null, even after every added handler has been
		/// removed.
		/// </summary>
		private Action protectionRequested = () => { };

		private System.Threading.Timer timer;

		/// <summary>
		/// Written by the Wi-Fi event handler and read in the timer callback, which runs on a
		/// thread-pool thread.
		/// </summary>
		private volatile bool checkingSecurity;

		/// <summary>
		/// Holds the last status seen, so that repeated events carrying the same status are
		/// ignored.
		/// </summary>
		private WifiStatus currentWifiStatus = WifiStatus.Disconnected;

		/// <summary>
		/// Set when the user is asked to protect the connection. It is cleared when the VPN reports
		/// Connected.
		/// </summary>
		private bool waitingProtection;
		/// <summary>
		/// Stays null until the first VpnConnectionMessage arrives.
		/// </summary>
		private ConnectionStates? currentVpnConnectionState;


		private WifiListener(TaskbarIcon notifyIcon)
		{
			taskbarIcon = notifyIcon;
			// The timer is created with no due time and is disarmed again by Change(-1, -1). It
			// only fires once CheckCurrentConnection or CheckSecurity gives it a due time, and it
			// never repeats on its own.
			timer = new System.Threading.Timer(CheckSecurity);
			timer.Change(-1, -1);
			wifi = new Wifi();
		}

		public static WifiListener Instance => self;

		/// <summary>
		/// Must run before Instance is read, because Instance stays null until then.
		/// </summary>
		public static void Init(TaskbarIcon notifyIcon)
		{
			self = new WifiListener(notifyIcon);
		}

		private void OnVpnConnectionStateChanged(VpnConnectionMessage msg)
		{
			currentVpnConnectionState = msg.ConnectionState;
			if (msg.ConnectionState != ConnectionStates.Connected)
				return;

			bool waitingProt;
			// Reading and clearing the flag together means the secured balloon appears once for
			// each pending request.
			lock (waitProtLock)
			{
				waitingProt = waitingProtection;
				waitingProtection = false;
			}

			if (!waitingProt)
				return;

			Application.Current.Dispatcher.BeginInvoke(new Action(() =>
			{
				try
				{
					if (!Utils.TryGetBaloonView(Utils.UseWin7NotificationStyle()
							? "SecuredWifiBaloonWin7"
							: "SecuredWifiBaloonWin8", out var baloonView))
					{
						return;
					}

					var securedWifiMsg = new SecuredWifiMsg
					{
						Text = $"{SkinManager.Default.AppDispNameShort} is enabled and keeping you safe online.",
					};

					baloonView.DataContext = securedWifiMsg;

					baloonView.Unloaded += OnBaloonUnloaded;
					baloonView.MouseLeftButtonUp += OnBaloonMouseLeftButtonUp;

					taskbarIcon.CloseNonPriorityBaloons();
					taskbarIcon.HideBalloonTip();

					// The secured balloon stays for 10000 ms, which is 10 seconds, 20 px from the
					// top-right corner, after any earlier non-priority balloons are closed.
					taskbarIcon.ShowCustomBaloonAtTopRightCorner(baloonView, PopupAnimation.Slide, 10000, 20, 20);
				}
				catch (Exception ex)
				{
					logger.Error(ex, "Unexpected exception while trying to show Secured WiFi baloon");
				}
			}));
		}

		private void WifiOnConnectionStatusChanged(object sender, WifiStatusEventArgs args)
		{
			try
			{
				if (args.NewStatus == currentWifiStatus)
					return;
				currentWifiStatus = args.NewStatus;

				if (args.NewStatus == WifiStatus.Connected)
				{
					CheckCurrentConnection();
				}
				else
				{
					// Clearing the flag makes a CheckSecurity call that is already scheduled stop
					// retrying and skip the prompt.
					checkingSecurity = false;
				}
			}
			catch (Exception exception)
			{
				logger.Error(exception, "Unexpected exception in WifiOnConnectionStatusChanged");
			}
		}

		public void StartListeningToWifiEvents()
		{
			// Seeds the status so that a first event repeating the current state is ignored. The
			// connection that is already active is not inspected here.
			currentWifiStatus = wifi.ConnectionStatus;

			// Removing the handler before adding it keeps repeated calls from subscribing twice.
			wifi.ConnectionStatusChanged -= WifiOnConnectionStatusChanged;
			wifi.ConnectionStatusChanged += WifiOnConnectionStatusChanged;

			StartListeningVpnConnectionChangeMessages();
		}

		public void StopListeningToWifiEvents()
		{
			wifi.ConnectionStatusChanged -= WifiOnConnectionStatusChanged;
			StopListeningVpnConnectionChangeMessages();
		}

		public void CheckCurrentConnection()
		{
			IList<AccessPoint> accessPoints = new List<AccessPoint>();

			try
			{
				accessPoints = wifi.GetAccessPoints();
			}
			catch (Exception)
			{
				// If the access points cannot be listed, the connection is treated as insecure and
				// a check starts immediately.
				logger.Warn("Failed to detect connected access point, going to assume it is insecure.");
				checkingSecurity = true;
				timer.Change(0, -1);
				return;
			}

			logger.Trace(() => $"Found access points: {JsonConvert.SerializeObject(accessPoints.Select(ap => new { ap.Name, ap.IsConnected, ap.IsSecure, ap.HasProfile}))}");
			var accessPoint = accessPoints.FirstOrDefault(IsConnectedAndInsecure);

			// Covers the case where the adapter reports Connected but no listed access point is
			// marked connected, for example an empty list. That case is also treated as insecure.
			var gotNoData = accessPoint == null
				&& !accessPoints.Any(ap => ap.IsConnected)
				&& wifi.ConnectionStatus == WifiStatus.Connected;

			if (gotNoData)
				logger.Warn("Failed to detect connected access point, going to assume it is insecure.");
			else if (accessPoint != null)
				logger.Info($"Insecure Wifi connection detected: {accessPoint.Name}");

			if (accessPoint != null || gotNoData)
			{
				checkingSecurity = true;
				timer.Change(0, -1);
			}
		}

		private bool IsConnectedAndInsecure(AccessPoint ap)
		{
			// Trusted SSIDs are matched case-insensitively and only when the trusted-SSID setting
			// is on. A trusted network is never reported as insecure.
			bool trusted = ServiceSettings.Instance.TrustedSsidsEnabled && ServiceSettings.Instance.TrustedSsids.Contains(ap.Name, StringComparer.OrdinalIgnoreCase);

			// A connected access point counts as insecure when SimpleWifi marks it not secure,
			// when the machine-level environment variable is "true", or when its default
			// authentication algorithm is open or shared-key.
			return ap.IsConnected
			&& !trusted
			&& (
				ap.IsSecure == false
				|| "true".Equals(Environment.GetEnvironmentVariable("lorrevex_force_insecure_wifi", EnvironmentVariableTarget.Machine), StringComparison.OrdinalIgnoreCase)
				|| ap.Network.dot11DefaultAuthAlgorithm == SimpleWifi.Win32.Interop.Dot11AuthAlgorithm.IEEE80211_Open
				|| ap.Network.dot11DefaultAuthAlgorithm == SimpleWifi.Win32.Interop.Dot11AuthAlgorithm.IEEE80211_SharedKey
				);
		}

		private void ProtectSignedInUser()
		{
			try
			{
				// Marks protection as pending, so the next VPN Connected message shows the secured
				// balloon and late ProtectionRequested subscribers are called immediately.
				waitingProtection = true;
				RaiseProtectionRequested();
				AppCommands.ShowWindow();
				taskbarIcon.CloseNonPriorityBaloons();
			}
			catch (Exception exception)
			{
				logger.Error(exception);
			}
		}

		private void ProtectSignedOutUser()
		{
			try
			{
				(Application.Current.MainWindow as NavigationWindow).NavigationService.Navigate<LoginPage>();
				waitingProtection = true;
				AppCommands.ShowWindow();
				taskbarIcon.CloseNonPriorityBaloons();
			}
			catch (Exception exception)
			{
				logger.Error(exception);
			}
		}
		
		/// <summary>
		/// Runs on the timer thread in this order: sign-in, internet access, account activity, then
		/// VPN state. Any UI work is sent to the dispatcher.
		/// </summary>
		private void CheckSecurity(object state)
		{
			try
			{
				var user = WebApi.CurrentUser;

				if (ShowWarningIfSignedOut(user))
					return;

				// User is non-null here, because ShowWarningIfSignedOut returns true for a null
				// user.
				var connected = CheckInternetAccess(user);

				if (!connected && user != null && !user.IsAccountActive())
				{
					ShowActivateToProtectWarn();
					return;
				}

				if (checkingSecurity)
				{
					// With no internet access, or with a VPN that is still connecting or
					// reconnecting, the check runs again in 3000 ms. This repeats until the state
					// settles or a status change clears checkingSecurity.
					if (!connected
						|| HasPotentialToConnectVpn())
					{
						timer.Change(3000, -1);
						return;
					}
				}

				// Only prompts when the VPN is not already connected.
				if (checkingSecurity && !IsVpnConnected())
				{
					WpfApplication.Current.Dispatcher.BeginInvoke(new Action(ProtectSignedInUser));
				}
			}
			catch (Exception exception)
			{
				logger.Error(exception, "Unexpected exception while checking connected AP");
			}
		}

		private bool HasPotentialToConnectVpn()
		{
			if (currentVpnConnectionState == null)
				return false;

			return currentVpnConnectionState.Value == ConnectionStates.Connecting
				|| currentVpnConnectionState.Value == ConnectionStates.Reconnecting;
		}

		private bool IsVpnConnected()
		{
			// An unknown state counts as Disconnected, so a check made before any VPN message
			// prompts the user.
			var state = currentVpnConnectionState ?? ConnectionStates.Disconnected;
			return state == ConnectionStates.Connected;
		}

		private void ShowActivateToProtectWarn()
		{
			var warn = new UnsecuredWifiWarnVm
			{
				Text = $"Activate {SkinManager.Default.AppDispNameShort} to protect yourself online.",
				ButtonText = "Activate",
				ButtonCommand = new ActionCommand(() =>
				{
					Browser.OpenUrl(WebApi.AppConfig.PricingPageUrl);
					taskbarIcon.CloseNonPriorityBaloons();
				}),
			};

			ShowUnsecuredWifiWarn(warn);
		}

		/// <summary>
		/// A null user counts as signed out. A pending handler waits for
		/// the first AppContextReadyMessage after the sign-in prompt and then offers activation or
		/// protection.
		/// </summary>
		public bool ShowWarningIfSignedOut(IWebApiUser user)
		{
			if (user != null && user.IsLoggedIn())
				return false;

			var unsecuredWifiMsgViewModel = new UnsecuredWifiWarnVm
			{
				Text = $"Sign in to {SkinManager.Default.AppDispNameShort} now to protect yourself online.",
				ButtonCommand = new ActionCommand(ProtectSignedOutUser)
			};

			ShowUnsecuredWifiWarn(unsecuredWifiMsgViewModel);

			var action = new Action<AppContextReadyMessage>(msg =>
			{
				// Unregistering first makes this handler run only once, for the first
				// AppContextReadyMessage.
				GalaSoft.MvvmLight.Messaging.Messenger.Default.Unregister<AppContextReadyMessage>(this);
				taskbarIcon.ResetBalloonCloseTimer();
				var userWhenReady = WebApi.CurrentUser;
				// An inactive account gets the activation prompt. Any other user, including a null
				// one, goes on to the protection flow.
				if (userWhenReady != null && !userWhenReady.IsAccountActive())
				{
					ShowActivateToProtectWarn();
					return;
				}

				WpfApplication.Current.Dispatcher.BeginInvoke(new Action(ProtectSignedInUser));
			});
			unsecuredWifiMsgViewModel.Tag = action;

			Messenger.Default.Register(this, action);

			return true;
		}

		private static bool CheckInternetAccess(IWebApiUser user)
		{
			var profile = Settings.current.GetAppProfile();

			Uri probeUri = null;
			if (!string.IsNullOrWhiteSpace(profile.WifiProbeUrl))
			{
				// The profile's probe URL may hold tokens that are filled in from the user's
				// credentials. An invalid result counts as no internet access. An empty setting
				// passes a null probe URI to the user's check.
				var probeUrl = Utils.InflateToken(profile.WifiProbeUrl, user.Username, user.Password);

				if (!Uri.TryCreate(probeUrl, UriKind.Absolute, out probeUri))
				{
					logger.Warn("Can't probe wifi - incorrect probe url: " + profile.WifiProbeUrl);
					return false;
				}
			}

			return user.CheckInternetAccess(probeUri);
		}

		private void StartListeningVpnConnectionChangeMessages()
		{
			Messenger.Default.Unregister<VpnConnectionMessage>(this, OnVpnConnectionStateChanged);
			Messenger.Default.Register<VpnConnectionMessage>(this, OnVpnConnectionStateChanged);
		}

		private void StopListeningVpnConnectionChangeMessages()
		{
			// Removes every registration this object holds, including a pending
			// AppContextReadyMessage handler, not just the VPN one.
			Messenger.Default.Unregister(this);
		}

		/// <summary>
		/// Detaches both handlers when a balloon unloads, so the views don't keep calling back into
		/// this instance.
		/// </summary>
		private void OnBaloonUnloaded(object sender, RoutedEventArgs routedEventArgs)
		{
			if (!(sender is FrameworkElement baloonView))
				return;

			baloonView.Unloaded -= OnBaloonUnloaded;
			baloonView.MouseLeftButtonUp -= OnBaloonMouseLeftButtonUp;
		}

		private void OnBaloonMouseLeftButtonUp(object sender, System.Windows.Input.MouseButtonEventArgs mouseButtonEventArgs)
		{
			try
			{
				(sender as FrameworkElement).MouseLeftButtonUp -= OnBaloonMouseLeftButtonUp;
				taskbarIcon.CloseNonPriorityBaloons();
			}
			catch (Exception exception)
			{
				logger.Error(exception);
			}
		}

		public static bool IsWifiListenerServiceRunning(double timeoutMs = 500)
		{
			try
			{
				using (var sc = new ServiceController(GetWifiListenerServiceName()))
				{
					// WaitForStatus waits at most timeoutMs. If the service hasn't reached Running
					// by then, it throws, and the catch logs the error and returns false.
					sc.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromMilliseconds(timeoutMs));
					sc.Refresh();

					return sc.Status == ServiceControllerStatus.Running;
				}
			}
			catch (Exception ex)
			{
				var win32Ex = ex.InnerException as System.ComponentModel.Win32Exception;
				// A Win32 error with code 1060 returns false without logging. Every other failure
				// is logged and also returns false.
				if (win32Ex?.NativeErrorCode == 1060)
					return false;

				logger.Error(ex, "Failed to check service status");
				return false;
			}
		}

		private void ShowUnsecuredWifiWarn(UnsecuredWifiWarnVm warnVm)
		{
			Application.Current.Dispatcher.BeginInvoke(new Action(() =>
			{
				try
				{
					if (!Utils.TryGetBaloonView(Utils.UseWin7NotificationStyle() ? "UnsecuredWifiBaloonWin7" : "UnsecuredWifiBaloonWin8", out var baloonView)) return;

					baloonView.Unloaded += OnBaloonUnloaded;
					baloonView.MouseLeftButtonUp += OnBaloonMouseLeftButtonUp;
					baloonView.DataContext = warnVm;

					// Warning balloons stay for 30000 ms, which is 30 seconds, three times as long
					// as the secured balloon.
					taskbarIcon.ShowCustomBaloonAtTopRightCorner(baloonView, PopupAnimation.Slide, 30000, 20, 20);
				}
				catch (Exception exception)
				{
					logger.Error(exception, "Unexpected exception while trying to show Unsecured WiFi baloon");
				}
			}));
		}

		private void RaiseProtectionRequested()
		{
			Action action;
			lock (protectionRequested)
			{
				// Handlers are invoked on the copy taken under the lock. A handler that subscribes
				// or unsubscribes during the call changes the next round, not this one.
				action = protectionRequested;
			}

			action();
		}

		public static string GetWifiListenerServiceName()
		{
			// The service name is the executable's name with ".Service" appended.
			// GetWifiListenerServicePath expects that executable in the same directory.
			return $"{DorlaTorApp.ExeName}.Service";
		}

		public static string GetWifiListenerServicePath()
		{
			return System.IO.Path.Combine(DorlaTorApp.ExeDir, $"{GetWifiListenerServiceName()}.exe");
		}

		public IEnumerable<string> GetAvailableNetworks()
		{
			IEnumerable<string> accessPointNames = new List<string>();

			try
			{
				// Access points are fetched eagerly, but the name projection and the filter that
				// drops empty names run when the caller enumerates the result. If the fetch fails,
				// an empty list is returned.
				accessPointNames = wifi.GetAccessPoints().Select(ap => ap.Name).Where(name => !string.IsNullOrEmpty(name));
			}
			catch (Exception exception)
			{
				logger.Warn(exception, "Unable to get the list of WiFi access points.");
			}

			return accessPointNames;
		}
	}
}
