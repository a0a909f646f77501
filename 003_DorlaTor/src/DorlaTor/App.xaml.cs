using System;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;
using GalaSoft.MvvmLight.Threading;
using Hardcodet.Wpf.TaskbarNotification;
using DorlaTor.Core.InterProcCommunication;
using DorlaTor.Misc;
using DorlaTor.SkinManagement;
using DorlaTor.ViewModel;
using NLog;

namespace DorlaTor
{
	/// <summary>
	/// The client's WPF application: a tray icon and the main navigation window, with the app's
	/// context and services. Main runs it inside the single-instance application.
	/// </summary>
	public partial class WpfApplication : Application
	{
		private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

		public WpfApplication()
		{
			InitializeComponent();
		}

		public static new WpfApplication Current => (WpfApplication)Application.Current;

		public AppContext Context { get; private set; }

		internal AppServices Services { get; private set; }

		public TaskbarIcon Icon { get; private set; }

		public NavigationService NavigationService => ((Views.NavigationWindow)MainWindow).NavigationService;

		public AppContext MainVm() => Context;

		[STAThread]
		public static int Main(string[] args)
		{
			var singleInstanceApp = new App.Startup.SingleInstanceApp(new WpfApplication());
			singleInstanceApp.StartApplication(args);
			return singleInstanceApp.GetExitCode();
		}

		protected override void OnStartup(StartupEventArgs e)
		{
			base.OnStartup(e);
			Logger.Info("Starting {0} {1}", SkinManager.Default.AppNameLong, Core.Utils.GetCurrentAppVersion);

			DispatcherHelper.Initialize();
			BackgroundStaThread.Init();
			SkinManager.Init();

			Context = new AppContext { CommandLineLogin = CommandLineLogin.CreateFromCmdArgs(e.Args) };
			Context.FetchRemoteSettingsAsync();

			Services = new AppServices();
			Services.ServiceMonitor.StartMonitoring();

			Icon = (TaskbarIcon)FindResource(ResKeys.NotifyIcon);
			var iconVm = new TaskbarIconVm();
			iconVm.Init(Icon);
			Icon.DataContext = iconVm;
			Icon.ForceCreate();

			WifiListener.Init(Icon);
			// Protect, on the unsecured Wi-Fi warning, connects as the tray's connect item does.
			WifiListener.Instance.ProtectionRequested += () => iconVm.ConnectOrUpgradeCommand.Execute(null);
			// With the service's Wi-Fi notifications on, the listener starts as it does when the
			// setting is turned on (ServiceSettingsWriter.SetAutoWifiSecurity).
			ThreadPool.QueueUserWorkItem(st =>
			{
				try
				{
					if (!Wcf.InvokeWcfThenClose<IWifiSvc, bool>(svc => svc.CheckWifiNotificationsEnabled()))
						return;
					WifiListener.Instance.StartListeningToWifiEvents();
					WifiListener.Instance.CheckCurrentConnection();
				}
				catch (Exception ex)
				{
					Logger.Error(ex, "Failed to start listening to Wi-Fi events.");
				}
			});
			JumplistTasks.Init(SkinManager.Default.AppDispNameShort);

			var window = new Views.NavigationWindow();
			window.Navigated += (sender, args) => JumplistTasks.RecreateJumpList(args.Content as Page);
			MainWindow = window;
			// A new window is Collapsed until shown; its constructor sets Hidden to stay in the tray.
			if (window.Visibility != Visibility.Hidden)
			{
				window.Show();
			}
		}
	}
}
