/*
 * Runs the WPF application inside the Visual Basic single-instance application base, so a later
 * launch hands its command line to the copy already running. StartApplication calls base.Run. In
 * the first process that leads to OnStartup, which runs the WPF application itself and returns
 * false so the base class never starts its own loop. In the running copy, a later launch arrives
 * as OnStartupNextInstance. Exit and uninstall arguments are handled in both places: the running
 * copy quits, and the launching process then waits for or kills other copies and, for uninstall,
 * deletes the per-user data folder.
 */
using Microsoft.VisualBasic.ApplicationServices;
using NLog;
using DorlaTor;
using DorlaTor.SkinManagement;
using Text;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;

namespace App.Startup
{
    public class SingleInstanceApp : Microsoft.VisualBasic.ApplicationServices.WindowsFormsApplicationBase
    {
        /// <summary>
        /// Keeps the WPF application so OnStartup can run it later; IsSingleInstance makes the base
        /// class send later launches to this process instead of starting them.
        /// </summary>
        public SingleInstanceApp(System.Windows.Application app) : base()
        {
            application = app;
            IsSingleInstance = true;
        }

        #region Single instance control
        #region command line arguments processing
        /// <summary>
        /// Checks if commandLineArgs contains certain argument disabling
        /// further execution of the application.
        /// </summary>
        /// <param name="commandLineArgs"></param>
        /// <returns></returns>
        public static bool ContainsQuitApplicationCommand(IEnumerable<string> commandLineArgs)
        {
            return ContainsApplication(commandLineArgs, CmdArgs.Exit);
        }

        /// <summary>
        /// Checks if commandLineArgs contains certain argument disabling
        /// further execution of the application.
        /// </summary>
        /// <param name="commandLineArgs"></param>
        /// <returns></returns>
        public static bool ContainsResetArgument(IEnumerable<string> commandLineArgs)
        {
            return ContainsApplication(commandLineArgs, CmdArgs.Uninstall);
        }

        /// <summary>
        /// Matches a whole argument, ignoring case; an argument that only contains the value inside
        /// a longer string does not match.
        /// </summary>
        static bool ContainsApplication(IEnumerable<string> commandLineArgs, string application)
        {
            return commandLineArgs.Contains(application, StringComparer.OrdinalIgnoreCase);
        }
        #endregion

        public void StartApplication(string[] args)
        {
            try
            {
                // In the first process this blocks until the application ends; in a later process
                // it passes the arguments to the running one and returns. A
                // CantStartSingleInstanceException is swallowed so the argument handling below
                // still runs.
                base.Run(args);
            }
            catch (CantStartSingleInstanceException)
            {
                // Default single instance control failed
            }
            
            // Runs after base.Run returns, so a process that only forwarded an exit or uninstall
            // request then waits for the running copy to close; with both arguments present, both
            // blocks run.
            if (ContainsQuitApplicationCommand(args) ||
                ContainsResetArgument(args))
            {
                if (ContainsQuitApplicationCommand(args))
                {
                    // wait for other instances to exit, kill them if they don't
                    CloseOtherProcesses();
                }

                if (ContainsResetArgument(args))
                {
                    // Other copies are closed first so the data folder is deleted only after they
                    // have exited or been killed.
                    CloseOtherProcesses();

                    // remove application data
                    ClearAppData();                    
                }
            }
        }

        /// <summary>
        /// Deletes the application data folder.
        /// </summary>
        public void ClearAppData()
        {
            try
            {
                string appDataFolder = GetAppDataFolder();
                DeleteDirectory(appDataFolder);
            }
            catch (Exception ex)
            {
                // Any failure is only logged, and files deleted before it stay deleted.
                logger.TraceException("Failed to delete files", ex);
            }
        }

        /// <summary>
        /// Code that is executed when application is launched.
        /// </summary>
        /// <param name="eventArgs"></param>
        /// <returns>Boolean value to let application know to shut down or proceed</returns>
        protected override bool OnStartup(StartupEventArgs eventArgs)
        {
            NLog.LogManager.GetLogger("Core.Startup").Info("Core Application Launched");

            // Returning false here and below ends startup without running the WPF application, and
            // the base class returns from Run to StartApplication.
            if (ContainsQuitApplicationCommand(eventArgs.CommandLine))
            {
                return false;
            }
            
            if (ContainsResetArgument(eventArgs.CommandLine))
            {
                // force flush log in case there's pending buffered log messages
                LogManager.Flush();
                ClearAppData();
                return false;
            }

            // The mutex is kept in a field so it stays referenced while the application runs; its
            // name joins the display name with a value from Strings.Get.
            mutex = new Mutex(initiallyOwned: true, name: SkinManager.Default.AppDispNameShort + Strings.Get(8414));

            // Kills by the fixed process name "DorlaTor", apart from the module check that
            // CloseOtherProcesses uses.
            KillAllOtherInstances();

            // If a main window was set before startup, the application runs with it; either way
            // Run blocks until the application exits, and its return value becomes the exit code.
            if (GetMainWindow() == null)
            {
                SetExitCode(application.Run());
            }
            else
            {
                SetExitCode(application.Run(GetMainWindow()));
                SetMainWindow(null);
            }

            // Always false: the application has already run to completion above, and the base
            // class must not start a Windows Forms loop.
            return false;
        }

        /// <summary>
        /// OnStartupNextInstance is called when application is already running and
        /// automatically created new instance is cancelled due to application
        /// being single instance.
        /// </summary>
        /// <param name="eventArgs"></param>
        protected override void OnStartupNextInstance(StartupNextInstanceEventArgs eventArgs)
        {
            logger.Info("New instance launched wit following arguments: " + string.Join(" ", eventArgs.CommandLine.ToArray()));

            if (ContainsQuitApplicationCommand(eventArgs.CommandLine))
            {
                // This runs in the already running process; the launching process does its own
                // waiting and cleanup in StartApplication.
                AppCommands.Quit(false);
                return;
            }

            if (ContainsResetArgument(eventArgs.CommandLine))
            {
                AppCommands.Quit(false);
                // Uninstall quits first and then deletes the data folder from this process as
                // well.
                ClearAppData();
                return;
            }

            if (ContainsApplication(eventArgs.CommandLine, CmdArgs.SignOut))
            {
                AppCommands.SignOutCommand.Execute(null);
                return;
            }

            // A launch for an unsecured Wi-Fi connection returns without the ShowWindowCommand call below.
            if (ContainsApplication(eventArgs.CommandLine, CmdArgs.StartReasonWifiConnected))
            {
                return;
            }

            // Any other launch, including one with no arguments, brings the running window
            // forward.
            AppCommands.ShowWindowCommand.Execute(null);
            base.OnStartupNextInstance(eventArgs);
        }
        #endregion
        
        #region Misc functions
        /// <summary>
        /// Waits up to 2000 ms for each other copy of the application to exit. If it doesn't, it
        /// kills the copy and waits up to 2000 ms more, so one stuck process can delay the caller
        /// about four seconds. An error for one process is ignored and the loop goes on.
        /// </summary>
        void CloseOtherProcesses()
        {
            var thisProcess = Process.GetCurrentProcess();
            foreach (var process in Process.GetProcessesByName(thisProcess.ProcessName).Where(p => IsSameApplication(thisProcess, p)))
            {
                try
                {
                    if (process.WaitForExit(2000))
                    {
                        logger.Info(Strings.Get(7502), process.Id, SkinManager.Default.AppDispNameShort);
                    }
                    else
                    {
                        logger.Warn(Strings.Get(7594), process.Id);
                        process.Kill();
                        if (process.WaitForExit(2000))
                        {
                            logger.Info(Strings.Get(7872), process.Id, SkinManager.Default.AppDispNameShort);
                        }
                        else
                        {
                            logger.Error(Strings.Get(7978), process.Id, SkinManager.Default.AppDispNameShort);
                        }
                    }
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// A process counts as this application when it is not the current one and has a module
        /// with the expected name; if its module list can't be read, it is skipped.
        /// </summary>
        static bool IsSameApplication(Process thisProcess, Process process)
        {
            try
            {
                return process.Id != thisProcess.Id && process.Modules.OfType<ProcessModule>().Any(IsApplicationModule);
            }
            catch
            {
                return false;
            }
        }

        static bool IsApplicationModule(ProcessModule module)
        {
            try
            {
                return Strings.Get(8080).Equals(module.ModuleName, StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                return false;
            }
        }
            
        /// <summary>
        /// Deletes depth first. Files get normal attributes so read-only ones can be removed,
        /// subfolders are emptied recursively, and the then empty folder is deleted without
        /// recursion. A missing folder is ignored, and any other error goes up to ClearAppData.
        /// </summary>
        static void DeleteDirectory(string targetDir)
        {
            if (!Directory.Exists(targetDir))
            {
                return;
            }

            string[] files = Directory.GetFiles(targetDir);
            string[] dirs = Directory.GetDirectories(targetDir);

            foreach (string file in files)
            {
                File.SetAttributes(file, FileAttributes.Normal);
                File.Delete(file);
            }

            foreach (string dir in dirs)
            {
                DeleteDirectory(dir);
            }

            Directory.Delete(targetDir, false);
        }
        #endregion
        #region Fields
        readonly System.Windows.Application application;
        /// <summary>
        /// Assembly name cached on first use by GetAppDataFolder.
        /// </summary>
        static string applicationDataDirectory;
        Mutex mutex;
        static readonly Logger logger = LogManager.GetCurrentClassLogger();
        System.Windows.Window mainWindow;
        int exitCode;
        #endregion

        /// <summary>
        /// Kills every other running process named DorlaTor; this process is spared.
        /// </summary>
        private static void KillAllOtherInstances()
        {
            try
            {
                var processList = Process.GetProcessesByName("DorlaTor");
                var currentProcessId = Process.GetCurrentProcess().Id;

                foreach (Process process in processList.Where(p => p.Id != currentProcessId))
                {
                    process.Kill();
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Combines the per-user local application data folder with the assembly name; for example,
        /// an assembly named Foo gives LocalApplicationData\Foo. The folder is not created here;
        /// SettingsStore.SaveSettings creates it before writing.
        /// </summary>
        public static string GetAppDataFolder()
        {
            if (applicationDataDirectory == null)
            {
                applicationDataDirectory = System.Reflection.Assembly.GetExecutingAssembly().GetName().Name;
            }

            return System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), applicationDataDirectory);
        }

        public static string GetAppDataFilePath(string fileName)
        {
            return Path.Combine(GetAppDataFolder(), fileName);
        }

        public static string GetSettingsFilePath()
        {
            // The settings file name comes from Strings.Get and sits directly in the data folder.
            return GetAppDataFilePath(Strings.Get(7492));
        }

        public int GetExitCode()
        {
            return exitCode;
        }

        private void SetExitCode(int value)
        {
            exitCode = value;
        }

        #region Properties
        public static string GetExecutablePath()
        {
            // The path is the base directory plus the assembly name and ".exe"; it is not checked
            // to exist.
            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, System.Reflection.Assembly.GetExecutingAssembly().GetName().Name) + ".exe";
        }

        public System.Windows.Window GetMainWindow()
        {
            return mainWindow;
        }

        public void SetMainWindow(System.Windows.Window window)
        {
            mainWindow = window;
        }
        #endregion
    }
}
