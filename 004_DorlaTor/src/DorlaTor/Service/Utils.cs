/*
 * Derives paths and names from the running service executable: the UI executable beside it, the
 * default service name, a machine-wide named stop event, and the working directory for shell
 * commands. CreateStopEventWaitHandle and OpenExistingStopEventWaitHandle build the same Global\
 * event name from GetDefaultServiceName, which comes from the executing assembly's name.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;
using NLog;

namespace DorlaTor.Service
{
    public static class Utils
    {
        public static string GetServiceExePath()
        {
            // Combines the application base directory with the executing assembly's name plus
            // .exe; for example, base C:\App\ and assembly DorlaTor.Service give
            // C:\App\DorlaTor.Service.exe.
            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory,
                Assembly.GetExecutingAssembly().GetName().Name + ".exe");
        }

        /// <summary>
        /// Removes every occurrence of .Service from the full service path, so
        /// C:\App\DorlaTor.Service.exe maps to C:\App\DorlaTor.exe in the same folder.
        /// </summary>
        public static string GetUiExePath()
        {
            // replace '.Service'
            return GetServiceExePath().Replace(".Service", "");
        }

        public static string GetUiExeName() => Path.GetFileNameWithoutExtension(GetUiExePath());

        public static string GetDefaultServiceName()
        {
            return Path.GetFileNameWithoutExtension(GetServiceExePath());
        }

        public static EventWaitHandle CreateStopEventWaitHandle()
        {
            // Users and LocalSystem both get Modify, needed to Set the event, and Synchronize,
            // needed to wait on it, so a non-elevated process can open and signal it.
            var usersRule = new EventWaitHandleAccessRule(
                new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null),
                EventWaitHandleRights.Modify | EventWaitHandleRights.Synchronize, AccessControlType.Allow);
            var systemRule = new EventWaitHandleAccessRule(
                new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null),
                EventWaitHandleRights.Modify | EventWaitHandleRights.Synchronize, AccessControlType.Allow);

            var security = new EventWaitHandleSecurity();
            security.AddAccessRule(usersRule);
            security.AddAccessRule(systemRule);

            EventWaitHandle ewh;
            bool outVal;
            // The Global\ prefix puts the event in the machine-wide namespace, so processes in
            // other sessions can open it. AutoReset starts unsignaled and releases one waiter per
            // Set. If an event with this name already exists, the constructor opens it instead of
            // creating a new one.
            return ewh = new EventWaitHandle(false, EventResetMode.AutoReset, $@"Global\{GetDefaultServiceName()}",
                out outVal, security);
        }

        public static EventWaitHandle OpenExistingStopEventWaitHandle()
        {
            // Throws WaitHandleCannotBeOpenedException when no event of this name exists yet, so
            // the creator must have run first.
            return EventWaitHandle.OpenExisting($@"Global\{GetDefaultServiceName()}");
        }

        /// <summary>
        /// Runs the text through cmd.exe /C in the service directory without a window. It logs
        /// stderr as an error and stdout as info, then returns stdout, which is an empty string
        /// when the command prints nothing. Any exception, such as cmd.exe failing to start, is
        /// logged and gives null.
        /// </summary>
        public static string RunCmd(string batchCommand)
        {
            var logger = LogManager.GetCurrentClassLogger();
            var startInfo = new ProcessStartInfo
            {
                CreateNoWindow = true,
                UseShellExecute = false,
                RedirectStandardError = true,
                RedirectStandardOutput = true,
                FileName = "cmd.exe",
                WorkingDirectory = Path.GetDirectoryName(GetServiceExePath()),
                Arguments = $"/C {batchCommand}"
            };

            try
            {
                string cmdOut;
                using (var process = Process.Start(startInfo))
                {
                    // Stdout is drained asynchronously while stderr is read to its end on this
                    // thread; reading both synchronously one after the other could block once the
                    // child fills the other pipe's buffer.
                    var outTask = process.StandardOutput.ReadToEndAsync();
                    cmdOut = process.StandardError.ReadToEnd();
                    if (!string.IsNullOrWhiteSpace(cmdOut))
                        logger.Error("RunCmd error output: " + cmdOut);

                    cmdOut = outTask.Result;
                    if (!string.IsNullOrWhiteSpace(cmdOut))
                        logger.Info("RunCmd output: " + cmdOut);

                    process.WaitForExit();
                }

                return cmdOut;
            }
            catch (Exception e)
            {
                logger.Error("batch: {0}, exception: {1}", batchCommand, e);
            }

            return null;
        }
    }
}
