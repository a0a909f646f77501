/*
 * Runs external commands and starts or stops processes. TryExecute turns an argument array into
 * two command lines: the real one is used to launch and a masked one is used in logs. Execute then
 * builds a hidden start info and pipes input and output unless elevation is requested, and the
 * results come back in ProcessExecutionDetails. StartProcessAsCurrentUser runs a program in the
 * console user's session on Windows through the native calls declared below, and KillProcess ends
 * processes by name.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security;
using System.Text;
using NLog;
using DorlaTor.Core.Extensions;

namespace DorlaTor.Core.Extensions
{
    #region type: ProcessExecutionDetails
    /// <summary>
    /// Result of one TryExecute call. ExecutedCommand holds the masked command line, and ProcessId
    /// is set only for runs that were not waited on.
    /// </summary>
    public struct ProcessExecutionDetails
    {
        public string Output;
        public int ExitCode;
        public string Error;
        public string ExecutedCommand;
        public int ProcessId;

        public bool Success => ExitCode == 0;
        
        public override string ToString()
        {
            var successStr = Success ? "successfully" : "with error";

            return $"Command '{ExecutedCommand}' has been executed {successStr}.\n" +
                $"Output:\n{Output}\n" +
                $"Exit Code: {ExitCode}\n" +
                $"Error:\n{Error}";
        }
    }
    #endregion

    #region type: ProcessExtensions
    public static class ProcessExtensions
    {
        #region method: TryExecute
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Returns true when the process ran without an exception, even if it exited with a nonzero
        /// code, so callers check details.Success for the outcome. On an exception, details is
        /// default and the result is false.
        /// </summary>
        public static bool TryExecute(
            string fileName,
            object[] argumentsObjects,
            out ProcessExecutionDetails details,
            string standardInput = null,
            bool requireAdministrator = false,
            bool waitForExit = true,
            string workingDirectory = null,
            bool logDetails = true
        )
        {
            var argsStr = GetArgumentsString(argumentsObjects);
            var argsStrObfuscated = argsStr;

            // Example: {"-p", new SecureString("abcdefgh", Last4Chars)} launches with -p
            // "abcdefgh" but logs and stores -p "****efgh".
            if (argumentsObjects.Any(x => x is SecureString s && s.Mode != SecureString.ObfuscationMode.None))
                argsStrObfuscated = GetArgumentsString(argumentsObjects, true);
            
            // fileName may be null; the trim removes the space left over when the argument string
            // is empty.
            var commandStr = ((fileName ?? string.Empty) + " " + argsStrObfuscated).Trim();

            try
            {
                if (logDetails)
                    Logger.Info($"Attempt to execute command: '{commandStr}'" + (requireAdministrator ? " (as administrator)" : ""));

                var (output, exitCode, error,processId) = Execute(fileName, argsStr, standardInput, requireAdministrator, waitForExit, workingDirectory);

                details = new ProcessExecutionDetails
                {
                    ExecutedCommand = commandStr,
                    Output = output,
                    ExitCode = exitCode,
                    Error = error,
                    ProcessId = processId
                };

                if (!logDetails)
                    return true;
                
                // Passing the method group lets NLog format the long report only if that level is
                // enabled. Nonzero exit codes are logged as warnings.
                Logger.Log(
                    exitCode == 0 ? LogLevel.Info : LogLevel.Warn,
                    details.ToString
                );

                return true;
            }
            catch (Exception ex)
            {
                details = default;
                Logger.Error(ex, $"Can not execute command '{commandStr}'");
                return false;
            }
        }
        #endregion

        #region method: GetArgumentsString
        private static string GetArgumentsString(object[] arguments, bool obfuscated = false)
        {
            var newArguments = obfuscated ? arguments : (object[]) arguments.Clone();
            for (var i = 0; i < newArguments.Length; i++)
            {
                if (!(newArguments[i] is SecureString))
                    continue;

                if (obfuscated)
                    newArguments[i] = ((SecureString)newArguments[i]).ObfuscatedString;
                else
                    newArguments[i] = ((SecureString)newArguments[i]).OriginalStringWithQuotes;
            }
            return string.Join(" ", newArguments);
        }
        #endregion

        #region method: CreateSilentStartInfo
        /// <summary>
        /// With requireAdministrator, the shell and the runas verb request elevation, so
        /// redirection is turned off, because .NET redirects streams only when UseShellExecute is
        /// false. Environment variables in the file name and working directory are expanded first.
        /// </summary>
        private static ProcessStartInfo CreateSilentStartInfo(string fileName, string arguments, bool requireAdministrator = false, string workingDirectory = null)
        {
            fileName = Environment.ExpandEnvironmentVariables(fileName);
            if (workingDirectory != null)
                workingDirectory = Environment.ExpandEnvironmentVariables(workingDirectory);

            return new ProcessStartInfo
            {
                FileName = fileName,
                Arguments = arguments,
                CreateNoWindow = true,
                UseShellExecute = requireAdministrator,
                RedirectStandardError = !requireAdministrator,
                RedirectStandardOutput = !requireAdministrator,
                WindowStyle = ProcessWindowStyle.Hidden,
                WorkingDirectory = workingDirectory,
                Verb = requireAdministrator ? "runas" : null
            };
        }
        #endregion

        #region method: Execute
        /// <summary>
        /// In administrator mode, output and error stay null. Without waiting, it returns right
        /// after starting, with exit code 0 and the real process id; disposing the Process then
        /// releases only the handle, not the child.
        /// </summary>
        private static (string output, int exitCode, string error, int processId) Execute(
            string fileName,
            string arguments,
            string standardInput,
            bool requireAdministrator = false,
            bool waitForExit = true,
            string workingDirectory = null
            )
        {
            using var p = new Process
            {
                StartInfo = CreateSilentStartInfo(fileName, arguments, requireAdministrator, workingDirectory)
            };
            p.StartInfo.UseShellExecute = requireAdministrator;
            p.StartInfo.RedirectStandardInput = !requireAdministrator;
            // Output is decoded with the console code page from GetEncoding, because console
            // programs write in that page rather than in UTF-8.
            if (p.StartInfo.RedirectStandardOutput)
                p.StartInfo.StandardOutputEncoding = GetEncoding();

            // https://stackoverflow.com/questions/27880677/process-output-redirection-hangs-on-exit

            string eOut = null;
            // Error lines are concatenated without separators, and the final null Data at the end
            // of the stream adds nothing.
            p.ErrorDataReceived += (sender, e) => eOut += e.Data;
            p.Start();
            if (standardInput != null)
                p.StandardInput.WriteLine(standardInput);

            string output = null;
            if (waitForExit)
            {
                if (!requireAdministrator)
                {
                    // Error reading starts asynchronously before standard output is read to its
                    // end, so a full error pipe can't block the child. Closing standard input
                    // gives the child end of file, so it stops waiting for input.
                    p.BeginErrorReadLine(); 
                    p.StandardInput.Close();
                    output = p.StandardOutput.ReadToEnd();
                }

                // In administrator mode nothing is read; this only waits so that the exit code is
                // available.
                p.WaitForExit();
            }

            return (output, waitForExit ? p.ExitCode : 0, eOut, waitForExit ? 0 : p.Id);
        }
        #endregion

        #region method: GetEncoding
        /// <summary>
        /// Uses the current culture's OEM code page, or 437 when that page is 0 or 1. If the
        /// runtime can't supply the page, a warning is logged and UTF-8 is used.
        /// </summary>
        private static Encoding GetEncoding()
        {
            try
            {
                var codePage = CultureInfo.CurrentCulture.TextInfo.OEMCodePage;
                if (codePage <= 1)
                    codePage = 437;
                return Encoding.GetEncoding(codePage);
            }
            catch (Exception)
            {
                Logger.Warn($"Unsupported encoding {CultureInfo.CurrentCulture.TextInfo.OEMCodePage}");
                return Encoding.UTF8;
            }
        }
        #endregion

        #region method: StartProcessAsCurrentUser
        /// <summary>
        /// Starts a program for the user, e.g. the client from the service; returns false when it
        /// could not be started. On Windows the service runs as LocalSystem in session 0, so the
        /// program gets the token, environment and desktop of the user logged on at the console;
        /// elsewhere it runs as this process's user.
        /// </summary>
        public static bool StartProcessAsCurrentUser(string appPath, string cmdLine, string workDir, bool visible)
        {
            try
            {
                if (Environment.OSVersion.Platform == PlatformID.Win32NT)
                {
                    StartProcessInConsoleSession(appPath, cmdLine, workDir, visible);
                    return true;
                }

                // Disposing releases only the handle; the started program keeps running.
                using (Process.Start(new ProcessStartInfo(appPath, cmdLine)
                {
                    WorkingDirectory = workDir,
                    UseShellExecute = false,
                    CreateNoWindow = !visible
                }))
                {
                }
                return true;
            }
            catch (Exception ex)
            {
                Logger.Warn(ex, $"Failed to start {appPath}");
                return false;
            }
        }

        /// <summary>
        /// Gets the console session's user token, builds that user's environment block from it,
        /// then creates the process with both on the interactive desktop. WTSQueryUserToken works
        /// only for a LocalSystem caller while a user is logged on at the console. Each failure
        /// becomes a Win32Exception built from the last error, and the finally block releases the
        /// environment block and the token.
        /// </summary>
        private static void StartProcessInConsoleSession(string appPath, string cmdLine, string workDir, bool visible)
        {
            if (!WTSQueryUserToken(WTSGetActiveConsoleSessionId(), out var userToken))
                throw new Win32Exception();

            var environment = IntPtr.Zero;
            try
            {
                // inherit is false, so the block holds only the user's own variables and none from
                // this process.
                if (!CreateEnvironmentBlock(out environment, userToken, false))
                    throw new Win32Exception();

                var startupInfo = new STARTUPINFO
                {
                    cb = Marshal.SizeOf(typeof(STARTUPINFO)),
                    lpDesktop = @"winsta0\default",
                    dwFlags = STARTF_USESHOWWINDOW,
                    wShowWindow = (short)(visible ? SW_SHOW : SW_HIDE)
                };
                // The quoted application path leads the command line because the child receives
                // this string unchanged as its own. CREATE_UNICODE_ENVIRONMENT matches the Unicode
                // block made by CreateEnvironmentBlock. The returned handles are closed next
                // without waiting on the child.
                if (!CreateProcessAsUser(userToken, appPath, $"\"{appPath}\" {cmdLine}", IntPtr.Zero, IntPtr.Zero, false,
                        CREATE_UNICODE_ENVIRONMENT | (visible ? 0 : CREATE_NO_WINDOW), environment, workDir,
                        ref startupInfo, out var processInfo))
                    throw new Win32Exception();

                CloseHandle(processInfo.hThread);
                CloseHandle(processInfo.hProcess);
            }
            finally
            {
                if (environment != IntPtr.Zero)
                    DestroyEnvironmentBlock(environment);
                CloseHandle(userToken);
            }
        }

        private const int STARTF_USESHOWWINDOW = 0x1, SW_HIDE = 0, SW_SHOW = 5;
        private const int CREATE_UNICODE_ENVIRONMENT = 0x400, CREATE_NO_WINDOW = 0x8000000;

        /// <summary>
        /// Field order follows the native STARTUPINFOW layout, which is passed by reference, and cb
        /// must hold its size.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct STARTUPINFO
        {
            public int cb;
            public string lpReserved, lpDesktop, lpTitle;
            public int dwX, dwY, dwXSize, dwYSize, dwXCountChars, dwYCountChars, dwFillAttribute, dwFlags;
            public short wShowWindow, cbReserved2;
            public IntPtr lpReserved2, hStdInput, hStdOutput, hStdError;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct PROCESS_INFORMATION
        {
            public IntPtr hProcess, hThread;
            public int dwProcessId, dwThreadId;
        }

        [DllImport("kernel32")]
        private static extern uint WTSGetActiveConsoleSessionId();

        [DllImport("wtsapi32", SetLastError = true)]
        private static extern bool WTSQueryUserToken(uint sessionId, out IntPtr token);

        [DllImport("userenv", SetLastError = true)]
        private static extern bool CreateEnvironmentBlock(out IntPtr environment, IntPtr token, bool inherit);

        [DllImport("userenv")]
        private static extern bool DestroyEnvironmentBlock(IntPtr environment);

        [DllImport("advapi32", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool CreateProcessAsUser(IntPtr token, string applicationName, string commandLine,
            IntPtr processAttributes, IntPtr threadAttributes, bool inheritHandles, int creationFlags,
            IntPtr environment, string currentDirectory, ref STARTUPINFO startupInfo,
            out PROCESS_INFORMATION processInformation);

        [DllImport("kernel32")]
        private static extern bool CloseHandle(IntPtr handle);
        #endregion

        #region method: KillProcess
        /// <summary>
        /// Returns true also when no process has that name, which is given without the .exe
        /// extension. The first Kill that throws stops the loop and yields false.
        /// </summary>
        public static bool KillProcess(string processName)
        {
            try
            {
                var proc = Process.GetProcessesByName(processName);

                if (proc.Length != 0)
                {
                    foreach (var process in proc)
                        process.Kill();
                }

                return true;
            }
            catch (Exception ex)
            {
                Logger.Info(ex, $"Failed to kill {processName}");
                return false;
            }
        }
        #endregion
    }
    #endregion
}
