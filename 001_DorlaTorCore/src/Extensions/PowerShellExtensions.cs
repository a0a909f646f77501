/*
 * Runs a Windows PowerShell cmdlet in a separate powershell.exe process and reduces the outcome to
 * a bool, logging each kind of failure. The constants are cmdlet names that callers pass to
 * RunCmdlet.
 */
using System;
using System.Collections.Generic;
using NLog;

namespace DorlaTor.Core.Extensions
{
    public static class PowerShellExtensions
    {
        public const string Cmdlet_SetDnsClientServerAddress = "Set-DnsClientServerAddress";
        public const string Cmdlet_GetDnsClientServerAddress = "Get-DnsClientServerAddress";
        public const string Cmdlet_EnableNetAdapterBinding = "Enable-NetAdapterBinding";
        public const string Cmdlet_DisableNetAdapterBinding = "Disable-NetAdapterBinding";
        public const string Cmdlet_SetVpnConnectionIPsecConfiguration = "Set-VpnConnectionIPsecConfiguration";
        public const string Cmdlet_SetNetConnectionProfile = "Set-NetConnectionProfile";
        public const string Cmdlet_NewNetFirewallRule = "New-NetFirewallRule";
        public const string Cmdlet_RemoveNetFirewallRule = "Remove-NetFirewallRule";

        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();

        public static bool RunCmdlet(string cmdlet, IEnumerable<string> cmdletParams)
        {
            // A 32-bit process on 64-bit Windows uses "sysnative" to reach the 64-bit System32;
            // without it, WOW64 redirects the path to the 32-bit copy.
            string powershellPath = $"%SystemRoot%\\{(!Environment.Is64BitProcess && Environment.Is64BitOperatingSystem ? "sysnative" : "System32")}\\WindowsPowerShell\\v1.0\\powershell.exe";

            // The cmdlet name comes first, followed by the parameters in the given order. A null
            // parameter list runs the cmdlet with no arguments.
            var args = new List<string> { cmdlet };
            if (cmdletParams != null)
            {
                args.AddRange(cmdletParams);
            }

            try
            {
                object[] executeArgs = args.ToArray();
                // A false return here means the process could not be run at all.
                if (!ProcessExtensions.TryExecute(powershellPath, executeArgs, out ProcessExecutionDetails result, null, false, true, null, true, int.MaxValue, 1, false))
                {
                    _logger.Warn($"Failed to execute powershell cmdlet {cmdlet}");
                    return false;
                }

                // The process ran but reported failure, so its exit code and error text are
                // logged.
                if (!result.Success)
                {
                    _logger.Warn($"Failed to execute powershell cmdlet {cmdlet}. Exit code: {result.ExitCode}, Error: {result.Error}");
                    return false;
                }
            }
            catch (Exception ex)
            {
                // Exceptions from execution are also turned into false, so callers get only the
                // bool.
                _logger.Error(ex, $"Failed to execute powershell cmdlet {cmdlet}");
                return false;
            }

            return true;
        }
    }
}
