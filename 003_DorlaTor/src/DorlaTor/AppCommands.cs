using System;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Input;
using GalaSoft.MvvmLight.Command;
using GalaSoft.MvvmLight.Threading;
using Microsoft.Expression.Interactivity.Core;
using DorlaTor.Core.WebApiInterface;
using DorlaTor.Helpers;
using DorlaTor.Messages;
using DorlaTor.Misc;
using DorlaTor.ViewModel;
using DorlaTor.Views;
using NLog;

namespace DorlaTor
{
	public static class AppCommands
	{
        private static readonly NLog.Logger Logger = LogManager.GetCurrentClassLogger();

		private static LocationWindow locationWindow;

		static AppCommands()
		{
			// Windows are hidden first because shutting down services can be slow; Quit then
			// disconnects all VPN connections and stops monitoring.
			QuitApp = new RelayCommand(
				() => DispatcherHelper.CheckBeginInvokeOnUI(() =>
				{
					// Because it takes a while to shutdown all servcie with the VPN driver installed,
					// hide all windows to give user the feedback that app is being closed.
					foreach (var wnd in Application.Current.Windows.OfType<Window>())
						wnd.Hide();

					Quit(true, true);
				}));

			NavigateTo = new RelayCommand<Type>(
				/*Action<Type>*/ pageType => { WpfApplication.Current.NavigationService.NavigateByType(pageType); },
				pageType =>
				{
					// A null type cannot be navigated to, so the command is disabled.
					if (pageType == null)
						return false;
					var navSrv = WpfApplication.Current.NavigationService;
					// Disabled when the current page URI already contains the type name, which
					// stops re-navigating to the page already shown.
					return navSrv.CurrentSource == null || !navSrv.CurrentSource.OriginalString.Contains(pageType.Name);
				});

			OpenInBrowser = new RelayCommand<string>(
				url => Misc.Browser.OpenUrl(url),
				url => !string.IsNullOrWhiteSpace(url)
				);

			ShowWindowCommand = new RelayCommand(ShowWindow);

			SignOutCommand = new ActionCommand(UserSignout);

			OpenLocationsWindowCommand = new RelayCommand<MouseButtonEventArgs>(
				/*Action<MouseButtonEventArgs>*/ args =>
				{
					// Handled, so the element underneath does not take the click as well.
					if (args != null) args.Handled = true;

					// Only one floating window: a second call shows or hides the one already open.
					if (locationWindow != null)
					{
						if (locationWindow.IsVisible) locationWindow.Hide();
						else locationWindow.Show();
						return;
					}

					locationWindow = new LocationWindow
					{
						Owner = WpfApplication.Current.MainWindow,
						DataContext = WpfApplication.Current.Context.MainPageVm
					};
					locationWindow.Closed += OnLocationsWindowClosed;
					locationWindow.Show();
				},
				args => WpfApplication.Current.Context.MainPageVm != null);
		}

		private static void OnSignedOut(object sender, System.Windows.Navigation.NavigationEventArgs e)
		{
			// Delay showing the page, in order to wait for signing out and disconnecting VPN to finish
			// and avoid the situation where user is logged in again prior VPN is disconnenced.
			var wnd = (NavigationWindow)sender;
			// Unsubscribes at once so only the first navigation after a sign-out makes the window
			// visible again.
			wnd.Navigated -= OnSignedOut;
			ThreadPool.QueueUserWorkItem((st) => {
				// The short pause lets the sign-out and VPN disconnect go ahead before the login
				// page becomes usable.
				Thread.Sleep(100);
				Application.Current.Dispatcher.BeginInvoke((Action)(() =>
				{
					wnd.Visibility = Visibility.Visible;
				}));
			});
		}

		private static void OnLocationsWindowClosed(object sender, EventArgs e)
		{
			var win = (LocationWindow)sender;
			win.Closed -= OnLocationsWindowClosed;
			// Cleared only if it still holds this window, so one opened meanwhile is kept.
			if (locationWindow == win) locationWindow = null;
		}

		public static void ShowWindow()
		{
			var mainWnd = Application.Current.MainWindow;
			if (mainWnd == null)
				return;
			mainWnd.ShowInTaskbar = true;
			mainWnd.WindowState = WindowState.Normal;
			mainWnd.Show();
			mainWnd.Activate();
			// Toggling Topmost on and off brings the window to the front without leaving it pinned
			// above other windows.
			mainWnd.Topmost = true;
			mainWnd.Topmost = false;
			mainWnd.Focus();
		}

		public static void Quit(bool userTriggered = false, bool disconnectAll = false)
		{
            Logger.Info("Quitting app" + (userTriggered ? " due to user action." : "."));
			if (disconnectAll) {
				var wndCtx = WpfApplication.Current.Context;
				if (wndCtx != null)	{
                    DisconnectAllActiveConnections(wndCtx.MainPageVm, "Unexpected exception while disconnecting VPN triggered by app quit.");
				}
			}

			// Services may be null early in startup, so monitoring is stopped only if they exist.
			WpfApplication.Current.Services?.ServiceMonitor.StopMonitoring();
			// Set before Shutdown so handlers that run during shutdown can see the app is closing.
			IsAppClosing = true;
			Application.Current.Shutdown();
		}

		public static bool IsAppClosing { get; private set; }

		public static ICommand QuitApp { get; private set; }

		public static RelayCommand<Type> NavigateTo { get; private set; }

		public static RelayCommand<string> OpenInBrowser { get; private set; }

		public static ICommand ShowWindowCommand { get; private set; }

		public static ICommand SignOutCommand { get; private set; }

		public static ICommand OpenLocationsWindowCommand { get; private set; }

		private static void UserSignout()
		{
			SignOut(true);
		}

		public static void SignOut(bool triggeredByUser = false)
		{
			Logger.Info($"{(triggeredByUser ? "User" : "App")} triggered Signout");
			// Assumes the main window is a NavigationWindow; the cast throws otherwise.
			var appWnd = (NavigationWindow)Application.Current.MainWindow;
			var mainViewModel = WpfApplication.Current.Context.MainPageVm;
			DispatcherHelper.CheckBeginInvokeOnUI(() =>
			{
				appWnd.Visibility = Visibility.Hidden;
				WpfApplication.Current.Context.CancelAutoSignIn = true;
				WindowIcon.SetDefaultIcon();
				mainViewModel?.OnSignOut();
				(WpfApplication.Current.Windows.OfType<SettingsWindow>()).FirstOrDefault()?.Close();
				locationWindow?.Close();
				// Blocks new logins until the server logout below finishes; the finally block
				// always reopens them, even if Logout throws.
				WpfApplication.Current.Context.LoginAllowedEvent.Reset();
				// User and profile are captured before CurrentUser is replaced below, so the
				// background logout still has the old credentials.
				var user = WebApi.CurrentUser.AuthDetails;
				var profile = Settings.current.GetLoginProfile();
				System.Threading.Tasks.Task.Run(() =>
				{
					try
					{
                        if (user != null)
                        {
                            var apiClient = WebApi.NewApiClient();
                            if (apiClient.Logout(user, Settings.current.GetLoginProfile().WebApiInstallationId))
                            {
                                // Saved auth data is cleared only when the server confirms the
                                // logout; a failed logout keeps quick login.
                                profile.QuickLoginEnabled = false;
                                profile.ClearAuthData();
                                Settings.current.Save();
                            }
                        }
					} finally {
						WpfApplication.Current.Context.LoginAllowedEvent.Set();
					}
				});

				WebApi.CurrentUser = new UnauthenticatedUser();

				// To avoid having multiple windows briefly showing, listen to the Naviagte event in order to show
				// the window only after the login page has been loaded
				appWnd.Navigated += OnSignedOut;
				appWnd.NavigationService.Navigate<LoginPage>();
				// Uses the view model captured before MainPageVm is set to null on the next line, on
				// a background task so a slow disconnect does not block the UI.
				System.Threading.Tasks.Task.Run(() => DisconnectAllActiveConnections(mainViewModel, "Unexpected exception while disconnecting VPN triggered by sign out."));
				WpfApplication.Current.Context.MainPageVm = null;
			});
		}

        private static void DisconnectAllActiveConnections(MainPageVm mainVm, string errMsg)
        {
            if (mainVm != null)
            {
                // Errors are only logged.
                try
                {
                    mainVm.DisconnectAllActiveConnections();
                }
                catch (Exception e)
                {
                    Logger.Error(e, errMsg);
                }
            }
        }

	}
}
