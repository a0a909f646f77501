/*
 * Static WPF commands for quitting, signing out, page navigation, opening links and toggling the
 * location window. Quit and SignOut both disconnect the VPN through DisconnectVpnInProcNoCheck,
 * log the web API user out and clear the user over Wcf. Quit then shuts the application down,
 * while SignOut hides the main NavigationWindow, navigates it to LoginPage and lets Nav_Navigated
 * show it again. The locationWindow field holds the open LocationWindow;
 * OpenLocationsWindowCommand sets it and LocationWindowClosed clears it, both through
 * compare-and-exchange.
 */
using GalaSoft.MvvmLight.Command;
using NLog;
using DorlaTor;
using DorlaTor.Core;
using DorlaTor.Core.InterProcCommunication;
using DorlaTor.Core.WebApiInterface;
using DorlaTor.ViewModel;
using DorlaTor.Views;
using System;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Input;
using System.Windows.Navigation;
using System.Windows.Threading;
using NavigationWindow = DorlaTor.Views.NavigationWindow;

namespace MainShell {

    public static class AppCommands {
	    private static Logger log = LogManager.GetCurrentClassLogger();
	    private static LocationWindow locationWindow;
	    /// <summary>
	    /// Set to true by Quit just before Application.Current.Shutdown and never reset here.
	    /// </summary>
	    public static bool IsQuitting { get; private set; }

	    public static ICommand QuitApp { get; private set; } = new RelayCommand(
		    () => 
		    {
			    // Posting to the dispatcher runs the window hiding and Quit on the UI thread,
			    // whatever thread executes the command.
			    WpfApplication.GetInstance().Dispatcher.BeginInvoke((Action)(()=> 
			    {
				    //Affects only the currently opened windows.
				    foreach (Window window in Application.Current.Windows.OfType<Window>())
				    {
					    window.Hide();
				    }

				    // Passing true for disconnectAll makes Quit disconnect all VPN connections
				    // before shutting down.
				    Quit(true, true);
			    }));
		    });

	    public static RelayCommand<Type> NavigateTo { get; private set; } = new RelayCommand<Type>(
		    (pageType) => WpfApplication.GetInstance().GetNavigationService().NavigateToAndClearCache(pageType),
		    (type) =>
		    {
			    // A null page type disables the command.
			    if (type == null) return false;

			    NavigationService nav = WpfApplication.GetInstance().GetNavigationService();
			    if (nav.CurrentSource == null)
			    {
				    //NO-OP: usually happens only when app starts up, and in this scenario the MainPage is the first to open, which is not changing the CurrentSource of the nav, probably because there was no page navigation at all.
			    }
			    else
			    {
				    // This is a substring test on the current URI: with CurrentSource
				    // "Views/LoginPage.xaml" and type LoginPage, Contains finds "LoginPage" and
				    // the command is disabled.
				    if (nav.CurrentSource.OriginalString.Contains(type.Name))
				    {
					    //this early shortcircuit would help us prevent double-clicks caused by 2 connection status updates being received in quick succession.
					    return false;
				    }
			    }

			    return true;
		    });

	    public static RelayCommand<string> OpenInBrowser { get; private set; } = new RelayCommand<string>(
		    (url) => BrowserLauncher.Browse(url),
		    (url) => !string.IsNullOrWhiteSpace(url));

	    private static void Nav_Navigated(object sender, NavigationEventArgs e)
	    {
		    var wnd = (NavigationWindow)sender;
		    // The handler detaches itself, so each SignOut that attaches it gets exactly one
		    // reveal.
		    wnd.Navigated -= Nav_Navigated;

		    // A pool thread waits about 100 ms and then marshals back to the UI thread, so the
		    // window hidden by SignOut becomes visible only after navigation has finished.
		    ThreadPool.QueueUserWorkItem((st) => {
			    Thread.Sleep(100);
			    Application.Current.Dispatcher.BeginInvoke((Action) (()=> {
				    wnd.Visibility = Visibility.Visible;
			    }));
		    });

	    }

	    private static void LocationWindowClosed(object sender, EventArgs e) {
		    var win = (LocationWindow) sender;
		    win.Closed -= LocationWindowClosed;

		    // The field is cleared only if it still refers to this window, so a different window
		    // stored in the meantime is kept.
		    Interlocked.CompareExchange(ref locationWindow, null, win);
	    }

        public static ICommand ShowWindowCommand { get; private set; } = new RelayCommand(ShowMainWindow);

	    public static void ShowMainWindow()
	    {
		    var window = Application.Current.MainWindow;
		    if (window == null) return;

		    window.ShowInTaskbar = true;
		    window.WindowState = WindowState.Normal;
		    window.Show();
		    window.Activate();

		    // Turning Topmost on and then off brings the window above the others without leaving
		    // it always on top.
		    window.Topmost = true;  // important
		    window.Topmost = false; // important
		    window.Focus();         // important
	    }

	    public static void Quit(bool userTriggered = false, bool disconnectAll = false)
	    {
            log.Info("Quitting app" + (userTriggered ? " due to user action." : "."));

		    if (disconnectAll)
		    {
			    var appState = WpfApplication.GetInstance().GetAppState();
			    // With no app state, the disconnect step is skipped.
			    if (appState != null) DisconnectVpnInProcNoCheck(appState.MainPageVm, "Unexpected exception while disconnecting VPN triggered by app quit.");
		    }

		    var user = WebApi.CurrentUser;
		    // Unlike in SignOut, the logout here runs synchronously on the calling thread before
		    // shutdown.
		    if (user != null) WebApi.NewApiClient().Logout(user.SessionToken, Settings.GetInstance().GetValues().WebApiInstallationId);
		    Wcf.InvokeWcfThenClose<IParseApiSvc>(svc => svc.SetUser(null));
		    
		    var connectionManager = WpfApplication.GetInstance().GetConnectionManager();
		    // Only connectionManager is null-checked; the object returned by GetAutofixProcManager
		    // is used directly.
		    connectionManager?.GetAutofixProcManager().Stop();

		    IsQuitting = true;
		    Application.Current.Shutdown();
	    }

	    public static ICommand SignOutCommand { get; private set; } = new Microsoft.Expression.Interactivity.Core.ActionCommand(SignOut);

	    public static void SignOut()
	    {
		    var window = WpfApplication.GetInstance();
		    var dispatcher = WpfApplication.GetInstance().Dispatcher;
		    // A call from another thread posts SignOut back to the dispatcher and returns, so the
		    // rest always runs on the UI thread.
		    if (!dispatcher.CheckAccess())
		    {
			    dispatcher.BeginInvoke((Action)SignOut);
			    return;
		    }

		    log.Info("Sign Out clicked");

		    WpfApplication.GetInstance().GetAppState().SetSignedOut(true);
		    SessionCleaner.ResetVpnPropertiesToDefault();
		    // The cast throws if MainWindow is not a NavigationWindow.
		    var navWindow = ((NavigationWindow) Application.Current.MainWindow);
		    navWindow.Visibility = Visibility.Hidden;

		    MainPageVm mainPageVm = WpfApplication.GetInstance().GetAppState().MainPageVm;
            mainPageVm?.OnSignOut();

		    var locWindow = locationWindow;
		    locWindow?.Close();
		    window.Windows.OfType<SettingsWindow>().FirstOrDefault()?.Close();

		    // The token is captured before CurrentUser is replaced below, so the background logout
		    // uses the old session.
		    var sessionToken = WebApi.CurrentUser?.SessionToken;
		    ThreadPool.QueueUserWorkItem(st =>
		    {
			    if (sessionToken != null) WebApi.NewApiClient().Logout(sessionToken, Settings.GetInstance().GetValues().WebApiInstallationId);
			    Wcf.InvokeWcfThenClose<IParseApiSvc>(svc => svc.SetUser(null));
		    });

		    WebApi.CurrentUser = new UnauthenticatedUser();
		    navWindow.Navigated += Nav_Navigated;
		    navWindow.NavigationService.NavigateToAndClearCache<LoginPage>();

		    // The view model captured earlier is passed in because AppState.MainPageVm is set to
		    // null right after this call is queued.
		    ThreadPool.QueueUserWorkItem(state => DisconnectVpnInProcNoCheck(mainPageVm, "Unexpected exception while disconnecting VPN triggered by sign out."));

		    WpfApplication.GetInstance().GetAppState().MainPageVm = null;

	    }

	    public static ICommand OpenLocationsWindowCommand { get; private set; } = new RelayCommand<MouseButtonEventArgs>(
		    (args) =>
		    {
			    if (args != null) args.Handled = true;

			    var window = WpfApplication.GetInstance().MainWindow;

			    var newWin = new LocationWindow()
			    {
				    Owner = window,
				    DataContext = WpfApplication.GetInstance().GetAppState().MainPageVm,
			    };

			    // A new window is built on every call but is stored only when the field is empty.
			    // If a window already exists, that window is toggled and the new one is never
			    // shown.
			    LocationWindow existingWin = Interlocked.CompareExchange(ref locationWindow, newWin, null);

			    if (existingWin != null) {
				    if (existingWin.IsVisible) existingWin.Hide();
				    else existingWin.Show();
			    }
			    else {
				    newWin.Closed += LocationWindowClosed;
				    newWin.Show();
			    }

		    }, args => WpfApplication.GetInstance().GetAppState().MainPageVm != null);

	    public static void CloseLocationWindow()
	    {
		    var win = locationWindow; //thread-safe
		    win?.Close();
	    }

	    private static void DisconnectVpnInProcNoCheck(MainPageVm vm, string errMsg) {
		    // A null view model means no connections to disconnect.
		    if (vm == null) return;

		    // Failures are only logged, so quit and sign-out never fail on the disconnect.
		    try {
			    vm.DisconnectAllActiveConnections();
		    }
		    catch (Exception e) {
			    log.Error(e, errMsg);
		    }
	    }

    }
}
