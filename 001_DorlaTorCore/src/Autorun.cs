/*
 * Reads and edits this program's autorun value under the Run key, which stores a set of
 * start-reason flags as command-line arguments after the quoted executable path. Queries parse the
 * stored value into AppStartReasons. Enable adds or removes one reason, then writes or deletes the
 * value. When the key can't be written locally, the change is passed to the service-config client
 * instead. InitSingleton must run before Instance is read. The registry accessors are virtual so
 * subclasses can replace them.
 */
using System;
using System.IO;
using static DorlaTor.Core.Ipc.Service.IServiceConfigSvc;
using DorlaTor.Core.Ipc.Model;
using NLog;
using DorlaTor.Core.InterProcCommunication;
using DorlaTor.Core.Ipc.Service;

namespace DorlaTor.Core
{
    public class Autorun
    {
        /// <summary>
        /// The registry value name is the executable's file name without extension, so a path
        /// ending in Tool.exe gives "Tool".
        /// </summary>
        private readonly string AutorunValueName;
        private readonly string ExePath;
        private readonly IServiceConfigSvc _serviceConfigSvc;

        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
        private static readonly string AutorunKeyName = "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Run";

        public static void InitSingleton(string exePath, IServiceConfigSvc serviceConfigSvc)
        {
            Instance = new Autorun(exePath, serviceConfigSvc);
        }

        public static Autorun Instance { get; protected set; }

        protected Autorun(string exePath, IServiceConfigSvc serviceConfigSvc)
        {
            ExePath = exePath;
            AutorunValueName = Path.GetFileNameWithoutExtension(exePath);
            _serviceConfigSvc = serviceConfigSvc;
        }

        public bool IsEnabled()
        {
            var reason = ParseReasonsFromRegistry();
            // Returns true when Main or Tray is set; other flags on their own don't count.
            return reason.HasFlag(AppStartReasons.Main) || reason.HasFlag(AppStartReasons.Tray);
        }

        public bool IsEnabled(AppStartReasons reason)
        {
            var startReasons = ParseReasonsFromRegistry();
            return startReasons.HasFlag(reason);
        }

        /// <summary>
        /// Unlike IsEnabled, this tells "unknown" apart from "disabled". A missing value, a value
        /// that parses to None, or a read or parse error all give null.
        /// </summary>
        public bool? IsEnabledOrUnknown(AppStartReasons reason)
        {
            try
            {
                var rawValue = GetRegistryValue();

                if (rawValue == null)
                {
                    return null;
                }

                var reasons = AppStartReasonCmdArg.Parse(rawValue.ToString());

                if (reasons == AppStartReasons.None)
                {
                    return null;
                }

                return reasons.HasFlag(reason);
            }

            catch (Exception ex)
            {
                Logger.Error(ex, "Failed to read Autorun value from the registry");
                return null;
            }
        }

        public AppStartReasons GetStartReasons()
        {
            return ParseReasonsFromRegistry();
        }

        public void Enable(bool value, AutorunReason reason)
        {
            if (!CanWriteKeyToLocalMachine())
            {
                // Without write access the change is handed to the service. If no service client
                // was given, the call does nothing and reports no error.
                _serviceConfigSvc?.EnableAutorun(new EnableAutorunArgs(value, reason));

                return;
            }

            try
            {
                var appStartReasons = AppStartReasons.None;
                var rawValue = GetRegistryValue();

                if (rawValue != null)
                {
                    appStartReasons = AppStartReasonCmdArg.Parse(rawValue.ToString());
                }

                if (value)
                {
                    // The cast keeps the numeric value, so AutorunReason and AppStartReasons must
                    // share bit values for this merge to set the intended flag.
                    appStartReasons = appStartReasons | (AppStartReasons)reason;
                }
                else
                {
                    appStartReasons = appStartReasons & ~(AppStartReasons)reason;
                }

                // Removing the last reason deletes the value instead of writing an entry with only
                // the path.
                if (appStartReasons == AppStartReasons.None)
                {
                    DeleteRegistryValue();
                }
                else
                {
                    var valueToWrite = ComposeValue(appStartReasons);
                    SetRegistryValue(valueToWrite);
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex, $"Can not set Autorun state");
            }
        }

        protected virtual bool CanWriteKeyToLocalMachine()
        {
            return RegistryManager.CanWriteKeyAndValue(AutorunKeyName);
        }

        protected virtual object GetRegistryValue()
        {
            return RegistryManager.GetValue(AutorunKeyName, AutorunValueName);
        }

        protected virtual void SetRegistryValue(string value)
        {
            RegistryManager.SetValue(AutorunKeyName, AutorunValueName, value);
        }

        protected virtual void DeleteRegistryValue()
        {
            RegistryManager.DeleteValue(AutorunKeyName, AutorunValueName);
        }

        /// <summary>
        /// A missing value or any read or parse failure becomes None, so callers see "not enabled"
        /// instead of an exception.
        /// </summary>
        private AppStartReasons ParseReasonsFromRegistry()
        {
            try
            {
                var rawValue = GetRegistryValue();

                if (rawValue == null)
                {
                    return AppStartReasons.None;
                }

                return AppStartReasonCmdArg.Parse(rawValue.ToString());
            }

            catch (Exception ex)
            {
                Logger.Error(ex, "Failed to parse Autorun value from the registry");
                return AppStartReasons.None;
            }
        }

        private string ComposeValue(AppStartReasons appStartReason)
        {
            // For ExePath C:\x\app.exe this gives the quoted path, a space, then the composed
            // reason arguments. The quotes keep paths with spaces together as one argument.
            return $"\"{ExePath}\" {AppStartReasonCmdArg.Compose(appStartReason)}";
        }
    }
}
