/*
 * Exposes app-wide commands as static properties that views can bind to: quitting, page
 * navigation, opening a URL in the browser, restoring the main window and signing out. The static
 * constructor wraps each Execute method in a command once, together with its Can method where one
 * exists, so each property returns the same instance for the life of the process. Quitting and
 * signing out both reach the AppViewModel returned by WpfApplication.kL66bex3MH().GNJ3jdo3Np() and
 * share DisconnectAll, so a failed disconnect does not stop them. Quit sets a static flag that
 * GetIsQuitting reports afterwards.
 */
using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Navigation;
using GalaSoft.MvvmLight.Command;
using NLog;
using DorlaTor;
using DorlaTor.Core.ParseApi;
using DorlaTor.ViewModel;
using DorlaTor.Views;

public static class AppCommands
{
	public static bool GetIsQuitting()
	{
		return isQuitting;
	}

	private static void SetIsQuitting(bool value)
	{
		isQuitting = value;
	}

	private static Logger logger;

	private static bool isQuitting;

	public static ICommand QuitApp
	{
		get
		{
			return quitApp;
		}

		private set
		{
			quitApp = value;
		}
	}

	public static RelayCommand<Type> NavigateTo
	{
		get
		{
			return navigateTo;
		}

		private set
		{
			navigateTo = value;
		}
	}

	public static RelayCommand<string> OpenInBrowser
	{
		get
		{
			return openInBrowser;
		}

		private set
		{
			openInBrowser = value;
		}
	}

	public static ICommand ShowWindowCommand
	{
		get
		{
			return showWindowCommand;
		}

		private set
		{
			showWindowCommand = value;
		}
	}

	public static ICommand SignOut
	{
		get
		{
			return signOut;
		}

		private set
		{
			signOut = value;
		}
	}

	/// <summary>
	/// Each delegate field gets its default method only while it is still null, and the command is
	/// then built from whatever the field holds. SignOut uses the Blend ActionCommand type rather
	/// than RelayCommand.
	/// </summary>
	static AppCommands()
	{
		logger = LogManager.GetCurrentClassLogger();
		if (quitAppAction == null)
		{
			quitAppAction = ExecuteQuitApp;
		}

		QuitApp = new RelayCommand(quitAppAction);
		if (navigateToAction == null)
		{
			navigateToAction = ExecuteNavigateTo;
		}

		Action<Type> navigateExecute = navigateToAction;
		if (canNavigateToFunc == null)
		{
			canNavigateToFunc = CanNavigateTo;
		}

		NavigateTo = new RelayCommand<Type>(navigateExecute, canNavigateToFunc);
		if (openInBrowserAction == null)
		{
			openInBrowserAction = ExecuteOpenInBrowser;
		}

		Action<string> openExecute = openInBrowserAction;
		if (canOpenInBrowserFunc == null)
		{
			canOpenInBrowserFunc = CanOpenInBrowser;
		}

		OpenInBrowser = new RelayCommand<string>(openExecute, canOpenInBrowserFunc);
		if (showWindowAction == null)
		{
			showWindowAction = ExecuteShowWindow;
		}

		ShowWindowCommand = new RelayCommand(showWindowAction);
		if (signOutAction == null)
		{
			signOutAction = ExecuteSignOut;
		}

		SignOut = new Microsoft.Expression.Interactivity.Core.ActionCommand(signOutAction);
	}

	/// <summary>
	/// userTriggered only changes the log text. The flag is set before Shutdown so that code
	/// checking GetIsQuitting while the application shuts down already sees true.
	/// </summary>
	public static void Quit(bool userTriggered = false)
	{
		logger.Info("Quit() called. " + (userTriggered ? "[User Triggered]" : "[Application Called]"));
		SetIsQuitting(true);
		Application.Current.Shutdown();
	}

	private static Action quitAppAction;

	private static ICommand quitApp;

	private static RelayCommand<Type> navigateTo;

	private static RelayCommand<string> openInBrowser;

	private static ICommand showWindowCommand;

	private static ICommand signOut;

	/// <summary>
	/// A null view model is skipped. Any exception from disconnecting is logged with the given
	/// message and not rethrown, so the caller's remaining steps still run.
	/// </summary>
	private static void DisconnectAll(MainPageVm mainPageVm, string errorMessage)
	{
		if (mainPageVm != null)
		{
			try
			{
				mainPageVm.DisconnectAllActiveConnections();
			}
			catch (Exception e)
			{
				logger.Error(e, errorMessage);
			}
		}
	}

	/// <summary>
	/// The window is hidden first, so it disappears at once while connections are torn down;
	/// Quit(true) then ends the application.
	/// </summary>
	private static void ExecuteQuitApp()
	{
		if (Application.Current.MainWindow != null)
		{
			Application.Current.MainWindow.Hide();
		}

		AppViewModel viewModel = WpfApplication.kL66bex3MH().GNJ3jdo3Np();
		if (viewModel != null)
		{
			DisconnectAll(viewModel.MainPageVm, "Failed to disconnect when quitting.");
		}

		Quit(true);
	}

	private static Action<Type> navigateToAction;

	private static void ExecuteNavigateTo(Type pageType)
	{
		NavigationService navigationService = WpfApplication.kL66bex3MH().Qc06P8cyUH();
		NavigationHelper.mq6Hj6CDLJ(navigationService, pageType);
	}

	private static Func<Type, bool> canNavigateToFunc;

	/// <summary>
	/// Navigation is refused for a null type and for the page already shown, judged by whether the
	/// current source URI contains the type name. For example, a LoginPage type with source
	/// "LoginPage.xaml" gives false. When there is no current source, any non-null type is allowed.
	/// </summary>
	private static bool CanNavigateTo(Type pageType)
	{
		if (pageType == (Type)null)
		{
			return false;
		}

		NavigationService navigationService = WpfApplication.kL66bex3MH().Qc06P8cyUH();
		return navigationService.CurrentSource == (Uri)null || !navigationService.CurrentSource.OriginalString.Contains(pageType.Name);
	}

	private static Action<string> openInBrowserAction;

	private static void ExecuteOpenInBrowser(string url)
	{
		BrowserLauncher.ePFagdJLG3(url);
	}

	private static Func<string, bool> canOpenInBrowserFunc;

	/// <summary>
	/// Null, empty or whitespace-only strings disable the command, so ExecuteOpenInBrowser only
	/// receives text with at least one non-space character.
	/// </summary>
	private static bool CanOpenInBrowser(string url)
	{
		return !string.IsNullOrWhiteSpace(url);
	}

	private static Action showWindowAction;

	private static void ExecuteShowWindow()
	{
		if (Application.Current.MainWindow == null)
		{
			return;
		}

		// Topmost is set and then cleared to bring the window above other windows without leaving
		// it pinned on top.
		Application.Current.MainWindow.ShowInTaskbar = true;
		Application.Current.MainWindow.WindowState = WindowState.Normal;
		Application.Current.MainWindow.Show();
		Application.Current.MainWindow.Activate();
		Application.Current.MainWindow.Topmost = true;
		Application.Current.MainWindow.Topmost = false;
		Application.Current.MainWindow.Focus();
	}

	private static Action signOutAction;

	private static void ExecuteSignOut()
	{
		logger.Info("SignOut called.");
		// MainPageVm is read into p before the property is cleared at the end, so OnSignOut and
		// DisconnectAll can still reach it after the user is cleared and the login page is shown.
		// The main-window cast throws if the window is not a DorlaTor.Views.NavigationWindow.
		WpfApplication.kL66bex3MH().GNJ3jdo3Np().xQ9PW6Po12(true);
		MainPageVm p = WpfApplication.kL66bex3MH().GNJ3jdo3Np().MainPageVm;
		if (p != null)
		{
			p.OnSignOut();
		}

		DorlaTorUser.CurrentUser = null;
		DorlaTor.Views.NavigationWindow f = (DorlaTor.Views.NavigationWindow)Application.Current.MainWindow;
		NavigationHelper.QlKHDAy8Yq<LoginPage>(f.NavigationService);
		DisconnectAll(p, "Failed to disconnect when signout.");
		WpfApplication.kL66bex3MH().GNJ3jdo3Np().MainPageVm = null;
	}
}
