using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Windows;
using System.Xml;

using Microsoft.VisualBasic.ApplicationServices;
using NLog;
using NLog.Config;

using Arguments;
using Logging;
using Navigation;
using DorlaTor.SkinManagement;


namespace Startup {
/// <summary>
///   Runs the WPF application as a single instance and handles the
///   command line arguments passed to later instances.
/// </summary>
public class SingleInstanceApplication : WindowsFormsApplicationBase {
    /// <summary>
    /// The WPF application
    /// </summary>
    private readonly Application app;

    /// <summary>
    /// The application folder name
    /// </summary>
    private static string appFolderName;

    /// <summary>
    /// Reference to prevent another instance of the app from running.
    /// </summary>
    private Mutex singleInstanceMutex;

    /// <summary>
    /// The NLog logger
    /// </summary>
    private static readonly Logger Log = LogManager.GetCurrentClassLogger();

    /// <summary>
    /// The <see cref="Window" /> passed to the application when it is run.
    /// </summary>
    private Window mainWindow;

    /// <summary>
    /// The exit code of the application
    /// </summary>
    private int exitCode;

    /// <summary>
    /// Gets the folder named after the application inside the executable's base directory
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static string GetBaseFilePath() {
        // Ends with a directory separator, so callers can append a file name without Path.Combine.
        return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, Assembly.GetExecutingAssembly().GetName().Name) + Path.DirectorySeparatorChar;
    }

    /// <summary>
    /// Gets the window passed to the application when it is run
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public Window GetMainWindow() {
        return mainWindow;
    }

    /// <summary>
    /// Sets the window passed to the application when it is run
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetMainWindow(Window window) {
        mainWindow = window;
    }

    /// <summary>
    /// Gets the exit code of the application
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public int GetExitCode() {
        return exitCode;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void SetExitCode(int code) {
        exitCode = code;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public SingleInstanceApplication(Application DorlaTorApp) {
        app = DorlaTorApp;
        // With this set, the base Run raises OnStartup only in the first process; a later launch
        // forwards its command line to OnStartupNextInstance of the running one and then exits.
        IsSingleInstance = true;
    }

    /// <summary>
    /// Checks if the arguments contain the kill command
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool IsKillRequested(IEnumerable<string> c) {
        // Matching ignores case, and the argument may appear at any position among the arguments.
        return ContainsCommand(c, Arguments.CommandLineArgs.Do2GGOtiqd);
    }

    /// <summary>
    /// Checks if the arguments contain the kill and clean command
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool IsKillAndCleanRequested(IEnumerable<string> c) {
        return ContainsCommand(c, Arguments.CommandLineArgs.i8aGbON2lv);
    }

    /// <summary>
    /// Checks if the arguments contain the command, ignoring case
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    static bool ContainsCommand(IEnumerable<string> args, string command) {
        // An empty sequence yields false. A null sequence throws, because Contains is an extension
        // on the argument.
        return args.Contains(command, StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Get the application's folder in LocalAppData
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static string GetLocalDataFolder() {
        // The name is cached after the first call, so every later path uses the same folder even
        // if the assembly name were read differently.
        if (appFolderName == null)
            appFolderName = Assembly.GetExecutingAssembly().GetName().Name;

        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), appFolderName);
    }

    /// <summary>
    /// Get the path of the specified file or folder inside the application's LocalAppData folder
    /// </summary>
    /// <param name="path">Relative path</param>
    /// <returns>The combined path</returns>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static string GetLocalDataFilePath(string path) {
        return Path.Combine(GetLocalDataFolder(), path);
    }

    /// <summary>
    /// Get the path to the Logs folder
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static string GetLogFilePath() {
        // Stored in the global diagnostics context by ConfigureLogging, so the NLog configuration
        // can refer to it as LoggingPath1.
        return GetLocalDataFilePath("Logs");
    }

    /// <summary>
    /// Kill all other instances of this application
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    void KillOtherInstances() {
        var thisProcess = Process.GetCurrentProcess();

        // Processes are matched by name and then filtered by loaded modules, so this process and
        // same-named processes from other programs are skipped.
        foreach (var p in Process.GetProcessesByName(thisProcess.ProcessName).Where(p => IsOtherInstanceOfApplication(thisProcess, p))) {
            try {
                // Each instance first gets 2000 ms to exit on its own, since a running instance
                // that received the forwarded quit command is shutting down; Kill is only the
                // fallback.
                bool exited = p.WaitForExit(2000);

                if (exited)
                    Log.Info("Exited DorlaTorWinUI: (pid:{0}). {1} closed...", p.Id, SkinManager.Default.AppNameShort);
                else {
                    Log.Warn("DorlaTorWinUI process no longer responding (pid: {0})... resorting to Kill method...", p.Id);
                    p.Kill();
                    // Kill is asynchronous, so a second 2000 ms wait is what confirms termination
                    // before the result is logged.
                    exited = p.WaitForExit(2000);

                    if (exited)
                        Log.Info("DorlaTorWinUI Killed (pid: {0}). {1} closed...", p.Id, SkinManager.Default.AppNameShort);
                    else
                        Log.Error("Unable to terminate DorlaTorWinUI (pid: {0}). {1} closed...", p.Id, SkinManager.Default.AppNameShort);
                }
            }
            catch { }
        }
    }

    /// <summary>
    /// Return true if the process is not the same as the specified process and it has the application's main module loaded.
    /// </summary>
    /// <param name="current">Current process.</param>
    /// <param name="process">Process to be compared with the specified current process.</param>
    /// <returns>
    /// If the specified process differs from the specified current process and has the application's main module return true otherwise false.
    /// </returns>
    [MethodImpl(MethodImplOptions.NoInlining)]
    static bool IsOtherInstanceOfApplication(Process current, Process process) {
        try {
            // Reading Modules can throw for processes of another bitness or with higher
            // privileges; such processes count as not being this application.
            return process.Id != current.Id && process.Modules.OfType<ProcessModule>().Any(IsMainModule);
        }
        catch { return false; }
    }

    /// <summary>
    /// Return true if the module name is the application's main module name, ignoring case.
    /// </summary>
    /// <param name="module">Process module from the process to check.</param>
    /// <returns>
    /// If is the main module return true otherwise false.
    /// </returns>
    [MethodImpl(MethodImplOptions.NoInlining)]
    static bool IsMainModule(ProcessModule module) {
        try {
            return "DorlaTorWinUIWinUINew_GUI".Equals(Path.GetFileNameWithoutExtension(module.ModuleName), StringComparison.OrdinalIgnoreCase);
        } catch { return false; }
    }

    /// <summary>
    /// Main starts wpf app on single instance
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RunApplication(string[] args) {
        try {
            ConfigureLogging();
            // For a second launch, the base Run hands the arguments to the running instance and
            // returns, or throws CantStartSingleInstanceException; either way control reaches the
            // kill handling below.
            base.Run(args);
        }
        catch (Microsoft.VisualBasic.ApplicationServices.CantStartSingleInstanceException) {
        }

        //If called with kill or kill and clean, terminate the other instances...
        if (IsKillRequested(args) || IsKillAndCleanRequested(args)) {
            if (IsKillRequested(args))
                KillOtherInstances();

            if (IsKillAndCleanRequested(args)) {
                KillOtherInstances();
                // Clearing comes after the kill so no running instance still holds files in the
                // folder.
                ClearLocalData();
            }
        }
    }

    /// <summary>
    /// Delete the application's folder in LocalAppData.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ClearLocalData() {
        try {
            string savesDirectory = GetLocalDataFolder();
            DeleteDirectory(savesDirectory);
        }
        catch (Exception e) {
            // Failure to delete, such as a file still locked, is only logged; the caller
            // continues.
            Log.TraceException("Failed to clean cache folder in %localappdata%", e);
        }
    }

    #region SingleInstance impl
    /// <summary>
    /// Called for the first instance; runs the WPF application
    /// </summary>
    /// <param name="e"></param>
    /// <returns></returns>
    [MethodImpl(MethodImplOptions.NoInlining)]
    protected override bool OnStartup(Microsoft.VisualBasic.ApplicationServices.StartupEventArgs e) {
        // This logs before the kill checks, so even kill launches that start no app write a start
        // entry.
        LogManager.GetLogger("OVERALL").Info("=== MAIN START ===");

        // kill requests don't start the application
        if (IsKillRequested(e.CommandLine))
            return false;

        if (IsKillAndCleanRequested(e.CommandLine)) {
            // Pending log writes are flushed first, since the Logs folder is inside the folder
            // about to be deleted.
            LogManager.Flush();
            ClearLocalData();
            return false;
        }

        // Created with initial ownership and kept in a field, so the mutex stays owned while
        // app.Run executes.
        singleInstanceMutex = new Mutex(true, SkinManager.Default.AppNameShort + "_Single_Instance");

        KillAllPreviousInstances();

        // app.Run blocks until the WPF application shuts down; its result becomes the exit code
        // read through GetExitCode.
        if (GetMainWindow() == null)
            SetExitCode(app.Run());
        else {
            SetExitCode(app.Run(GetMainWindow()));
            // Cleared after the app ends so a window that has closed is not reused.
            SetMainWindow(null);
        }

        return false;
    }

    /// <summary>
    /// Called when a new instance is executed while this one runs
    /// </summary>
    /// <param name="e"></param>
    [MethodImpl(MethodImplOptions.NoInlining)]
    protected override void OnStartupNextInstance(StartupNextInstanceEventArgs e) {
        Log.Info("Commandline args to be processed: " + string.Join(" ", e.CommandLine.ToArray()));

        if (IsKillRequested(e.CommandLine)) {
            // The instance receiving this must quit on its own; the launching process waits up to
            // 2000 ms per instance in KillOtherInstances before killing it.
            AppShell.Quit(false);
            return;
        }

        if (IsKillAndCleanRequested(e.CommandLine)) {
            AppShell.Quit(false);
            // The launching process also calls ClearLocalData after its own kill step, so deletion
            // may run from both processes.
            ClearLocalData();
            return;
        }

        // Checks go in this order: quit, quit-and-clean, sign-out, then the no-show argument. Only
        // the first match is acted on.
        if (ContainsCommand(e.CommandLine, Arguments.CommandLineArgs.CDvGdSTZKf)) {
            AppShell.SignOut.Execute(null);
            return;
        }

        if (ContainsCommand(e.CommandLine, Arguments.CommandLineArgs.rLFGwWXhXQ))
            return;

        // A relaunch with no recognised command brings the running window forward.
        AppShell.ShowWindowCommand.Execute(null);

        base.OnStartupNextInstance(e);
    }
    #endregion //SingleInstance impl    


    #region Mutex - prevent multiple instances instance
    /// <summary>
    /// Kills all running processes with the application's process name
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    static void KillAllPreviousInstances() {
        try {
            // Every process with this name is targeted, except the current process.
            int currentId = Process.GetCurrentProcess().Id;
            foreach (Process process in Process.GetProcessesByName("DorlaTorWinUIWinUINew_GUI").Where(p => p.Id != currentId))
                process.Kill();
        }
        catch (Exception) {
        }
    }
    #endregion  //Mutex - prevent multiple instances instance

    /// <summary>
    /// Deletes the directory with all its files and subdirectories.
    /// </summary>
    /// <param name="path">path to clean</param>
    [MethodImpl(MethodImplOptions.NoInlining)]
    static void DeleteDirectory(string path) {
        //Make sure the directory exists
        if (!Directory.Exists(path))
            return;

        var directories = Directory.GetDirectories(path);
        // Both lists are taken before any deletion, so the enumeration is not affected by changes
        // made during it.
        var files = Directory.GetFiles(path);

        //Get all files in the directory and remove them
        foreach (var file in files) {
            // Clearing read-only and other attributes first, because File.Delete throws on
            // read-only files.
            File.SetAttributes(file, FileAttributes.Normal);
            File.Delete(file);
        }

        //Go inside child directory to delete the file inside
        foreach (var directory in directories)
            DeleteDirectory(directory);

        //Delete the current Parent Directory
        Directory.Delete(path, false);
    }

    /// <summary>
    /// Registers the custom log target and loads the NLog configuration
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    static void ConfigureLogging() {

        // Register the custom target used in the NLog configuration
        ConfigurationItemFactory.Default.Targets.RegisterDefinition("RollingFileTarget", typeof(LogTarget));
        // Must be set before the configuration is loaded below, so layouts that use it resolve to
        // the Logs folder.
        GlobalDiagnosticsContext.Set("LoggingPath1", GetLogFilePath());

        // trying external nlog config file first
        string configPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "NLog.config");
        // A NLog.config next to the executable takes precedence over the embedded resource. If
        // neither is found, the stream is null and XmlReader.Create throws.
        using (System.IO.Stream config = File.Exists(configPath) ? File.OpenRead(configPath) : Assembly.GetExecutingAssembly().GetManifestResourceStream("rAmXWeG3Dyqe5eEYXnm.NLog.config"))
        using (XmlReader reader = XmlReader.Create(config))
            LogManager.Configuration = new XmlLoggingConfiguration(reader, null);
    }
}
}
