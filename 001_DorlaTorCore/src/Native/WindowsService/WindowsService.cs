/*
 * Runs the process as a Windows service through the native service control manager. Run passes a
 * two-entry service table to StartServiceCtrlDispatcher, which calls ServiceMainCallback. That
 * method registers ServiceHandlerEx, reports start-pending, runs the starting callback, registers
 * for console display-state notifications, arms a thread-pool wait on the stop event and reports
 * running. A stop control or Stop sets the event, and ServiceStopCallback runs the stopping
 * callback, drops the notifications and reports stopped. Settings are stored under _lockObject,
 * and SetStatus copies one managed status to a native buffer on each report.
 */
using NLog;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Threading;
using static DorlaTor.Core.Native.WindowsService.NativeMethods;

using Microsoft.Win32;
using DorlaTor.Core.Native.Power;
using DorlaTor.Core.Helpers;

namespace DorlaTor.Core.Native.WindowsService
{
    public class WindowsService : Component
    {
        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();
        private string _serviceName = string.Empty;
        private nint _serviceNameNative = IntPtr.Zero;
        /// <summary>
        /// The three delegates live in fields for the object's lifetime because native code holds
        /// pointers to them. A delegate passed inline could be collected while the dispatcher still
        /// calls it.
        /// </summary>
        private ServiceControlCallbackEx _serviceHandlerExCallback;
        private ServiceMainCallback _serviceMainCallback;
        private WaitOrTimerCallback _serviceStopCallback;
        private nint _serviceHandle = IntPtr.Zero;
        /// <summary>
        /// Managed copy of the last reported status. SetStatus changes it field by field and
        /// marshals it into _serviceStatusNative, a buffer allocated once in the constructor.
        /// </summary>
        private SERVICE_STATUS _serviceStatus;
        private object _lockObject = new object();
        private nint _serviceStatusNative = IntPtr.Zero;
        /// <summary>
        /// Set by a stop control or by Stop. The thread-pool wait armed in ServiceMainCallback then
        /// runs ServiceStopCallback.
        /// </summary>
        private ManualResetEventSlim _serviceStopEvent = new ManualResetEventSlim(false);
        private PowerSettingsNotifications _powerSettingsNotifications = null;
        private Action _whenStarting = null;
        private Action _whenStarted = null;
        private Action _whenStopping = null;
        private Action _whenPause = null;
        private Action<uint, Guid, uint, nint> _whenPowerEvent = null;
        private Action _whenContinue = null;
        private Action<uint, nint> _whenSessionChange = null;
        private bool _initialized = false;
        private bool _disposed = false;
        /// <summary>
        /// Accepted-controls mask stored by EnableControls. It is reported on entering running and
        /// after a pause or continue, and stays zero until EnableControls is called.
        /// </summary>
        private int _supportedControls = 0;
        private bool _enablePowerSettingsChangeNotifications = false;

        public WindowsService(string serviceName)
        {
            if (string.IsNullOrEmpty(serviceName))
            {
                throw new ArgumentException($"Service name cannot be empty or null");
            }

            _serviceName = serviceName;
			// The name is copied to unmanaged UTF-16 memory once because the service table built
			// by Run points at it. Dispose frees it.
			_serviceNameNative = Marshal.StringToHGlobalUni(_serviceName);

            _serviceHandlerExCallback = ServiceHandlerEx;
            _serviceMainCallback = ServiceMainCallback;
            _serviceStopCallback = ServiceStopCallback;

            // Initial status with the own-process service type. Nothing is reported until a
            // service handle exists.
            _serviceStatus = new SERVICE_STATUS()
            {
                currentState = 1,
                controlsAccepted = _supportedControls,
                win32ExitCode = 0,
                serviceSpecificExitCode = 0,
                checkPoint = 0,
                waitHint = 0,
                serviceType = (int)SERVICE_TYPE.SERVICE_WIN32_OWN_PROCESS
            };

            _serviceStatusNative = Marshal.AllocHGlobal(Marshal.SizeOf(_serviceStatus));
        }

        /// <summary>
        /// Each When method only replaces the stored callback under the lock and returns this for
        /// chaining. A null callback clears it, and the last call wins.
        /// </summary>
        public WindowsService WhenStarting(Action callback)
        {
            lock (_lockObject)
            {
                _whenStarting = callback;
            }

            return this;
        }

        public WindowsService WhenStarted(Action callback)
        {
            lock (_lockObject)
            {
                _whenStarted = callback;
            }

            return this;
        }

        public WindowsService WhenStopping(Action callback)
        {
            lock (_lockObject)
            {
                _whenStopping = callback;
            }

            return this;
        }

        public WindowsService WhenPowerEvent(Action<uint, Guid, uint, nint> callback)
        {
            lock (_lockObject)
            {
                _whenPowerEvent = callback;
            }

            return this;
        }

        public WindowsService WhenPaused(Action callback)
        {
            lock (_lockObject)
            {
                _whenPause = callback;
            }

            return this;
        }

        public WindowsService WhenSessionChanged(Action<uint, nint> callback)
        {
            lock (_lockObject)
            {
                _whenSessionChange = callback;
            }

            return this;
        }

        /// <summary>
        /// Stores the accepted-controls mask. If the service is already registered it also reports
        /// the mask at once; otherwise it is reported when the service starts running.
        /// </summary>
        public WindowsService EnableControls(int supportedControls)
        {
            lock (_lockObject)
            {
                _supportedControls = supportedControls;
                if (_serviceHandle != IntPtr.Zero)
                {
                    SetStatus(controlsAccepted: _supportedControls);
                }
            }

            return this;
        }

        /// <summary>
        /// If registration fails while the service is running, the exception is thrown before the
        /// flag is set, so the call can be repeated.
        /// </summary>
        public WindowsService EnablePowerSettingsChangeNotifications()
        {
            lock (_lockObject)
            {
                if (!_enablePowerSettingsChangeNotifications)
                {

                    // If the notificaison is requested _after_ the service is running
                    // register for the notifications. Otherwise it will be done when the service is started.
                    if (_serviceHandle != IntPtr.Zero)
                    {
                        if (!RegisterForPowerSettingNotifications())
                        {
                            throw new Exception("Failed to register for power settings change notifications");
                        }
                        _logger.Info("Registered for setting change notifications");
                    }

                    _enablePowerSettingsChangeNotifications = true;
                }
                else
                {
                    _logger.Info("Power setting change notifications already enabled");
                }
            }

            return this;
        }

        /// <summary>
        /// Unregisters whether or not the service is running. UnregsiterPowerSettingNotifications
        /// does nothing when no registration is held.
        /// </summary>
        public WindowsService DisablePowerSettingsChangeNotifications()
        {
            lock (_lockObject)
            {
                if (_enablePowerSettingsChangeNotifications)
                {
                    UnregsiterPowerSettingNotifications();
                    _enablePowerSettingsChangeNotifications = false;
                }
            }

            return this;
        }

        /// <summary>
        /// Reads the handle under the lock but reports stop-pending and sets the event outside it.
        /// Does nothing before ServiceMainCallback has registered or after Dispose has cleared the
        /// handle.
        /// </summary>
        public void Stop()
        {
            bool stop = false;
            lock(_lockObject)
            {
                stop = (_serviceHandle != IntPtr.Zero);
            }

            if(stop)
            {
                SetStatus(newState: 3/*SERVICE_STOP_PENDING*/, controlsAccepted: 0);
                _serviceStopEvent?.Set();
            }
        }

        /// <summary>
        /// Blocks the calling thread inside StartServiceCtrlDispatcher until the service stops.
        /// Returns false at once on platforms other than Win32NT; otherwise it returns the
        /// dispatcher's result, which is false when the process was not started by the service
        /// control manager.
        /// </summary>
        public bool Run()
        {
            if (string.IsNullOrEmpty(_serviceName))
            {
                throw new ArgumentException($"Service name cannot be empty or null");
            }

            if (Environment.OSVersion.Platform != PlatformID.Win32NT)
            {
                _logger.Info($"Unsupported platform: {Environment.OSVersion.Platform}");
                return false;
            }

            // The table is two consecutive native entries. The second, with a zero name and a null
            // callback, marks the end of the table as the dispatcher requires.
            var size = Marshal.SizeOf(typeof(SERVICE_TABLE_ENTRY));
            var serviceEntries = Marshal.AllocHGlobal(2 * size);
            SERVICE_TABLE_ENTRY[] entries = new SERVICE_TABLE_ENTRY[2] { new SERVICE_TABLE_ENTRY(), new SERVICE_TABLE_ENTRY() };

            entries[0].name = _serviceNameNative;
            entries[0].callback = _serviceMainCallback;

            entries[1].name = IntPtr.Zero;
            entries[1].callback = null;

            for (int i = 0; i < entries.Length; ++i)
            {
                var pStr = serviceEntries + (Marshal.SizeOf<SERVICE_TABLE_ENTRY>() * i);
                Marshal.StructureToPtr(entries[i], pStr, false);
            }

            // The dispatcher calls ServiceMainCallback on its own thread through the delegate
            // stored in entries[0].
            return StartServiceCtrlDispatcher(serviceEntries);
        }

        /// <summary>
        /// Clears the service handle so that Stop and EnableControls treat the service as not
        /// running, and frees the native name. Repeat calls return at once.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            lock(_lockObject)
            {
                if (_disposed)
                {
                    return;
                }

                _serviceHandle = IntPtr.Zero;

                if(_serviceNameNative != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(_serviceNameNative);
                    _serviceNameNative = IntPtr.Zero;
                }

                _disposed = true;
            }

            base.Dispose(disposing);
        }

        /// <summary>
        /// Holds _lockObject for the whole start sequence, so the When setters, EnableControls and
        /// the notification switches block until startup finishes. The control handler is
        /// registered first because every SetStatus call needs _serviceHandle.
        /// </summary>
        private void ServiceMainCallback(int argCount, IntPtr argPointer)
        {
            const int ERROR_EXCEPTION_IN_SERVICE = 1064;

            lock (_lockObject)
            {
                try
                {
                    var status = RegisterServiceCtrlHandlerEx(_serviceName, _serviceHandlerExCallback, IntPtr.Zero);
                    if (status == IntPtr.Zero)
                    {
                        var errCode = Marshal.GetLastWin32Error();
                        _logger.Error($"RegisterServiceCtrlHandlerEx failed with code {errCode}");
                        throw new Win32Exception(errCode);
                    }

                    _serviceHandle = status;

                    // Only shutdown is accepted while the start is pending. The stored mask
                    // replaces it once running is reported.
                    SetStatus(
                        newState: (int)SERVICE_STATE.SERVICE_START_PENDING,
                        controlsAccepted: (int)ControlAccepted.SERVICE_ACCEPT_SHUTDOWN);

                    if(_whenStarting != null)
                    {
                        _whenStarting();
                    }

                    // This registration runs on every start and does not consult
                    // _enablePowerSettingsChangeNotifications. A failure throws into the catch
                    // below, which reports stopped.
                    if (!RegisterForPowerSettingNotifications())
                    {
                        throw new Exception("Failed to register for power notifications");
                    }

                    // Timeout -1 waits forever, and executeOnlyOnce true makes ServiceStopCallback
                    // run a single time. this is passed as state but the callback does not read
                    // it.
                    ThreadPool.RegisterWaitForSingleObject(_serviceStopEvent.WaitHandle, _serviceStopCallback, this, -1, true);
                    // Reports RUNNING with the controls that EnableControls stored.
                    SetStatus((int)SERVICE_STATE.SERVICE_RUNNING, _supportedControls);

                    if(_whenStarted != null)
                    {
                        _whenStarted();
                    }
                }
                catch(Exception ex)
                {
                    _logger.Error(ex, "Sercice startup failed");
                    // If RegisterServiceCtrlHandlerEx itself failed there is no handle to report
                    // with, so no stopped state is sent from here. Otherwise stopped is reported
                    // with ERROR_EXCEPTION_IN_SERVICE and the method returns.
                    if (_serviceHandle != IntPtr.Zero)
                    {
                        SetStatus((int)SERVICE_STATE.SERVICE_STOPPED, exitCode: ERROR_EXCEPTION_IN_SERVICE);
                    }
                }
            }
        }

        /// <summary>
        /// Runs on the dispatcher thread without taking _lockObject and always returns NO_ERROR.
        /// Exceptions from callbacks are logged and swallowed.
        /// </summary>
        private int ServiceHandlerEx(int command, int eventType, IntPtr eventData, IntPtr eventContext)
        {
            const int NO_ERROR = 0;
            int ret = NO_ERROR;

            try
            {
                switch ((ServicecControlCommands)command)
                {
                    case ServicecControlCommands.SERVICE_CONTROL_INTERROGATE:
                        _logger.Info($"Interrogate control received");
                        // Resends the current state and accepted controls unchanged.
                        SetStatus();
                        break;
                    case ServicecControlCommands.SERVICE_CONTROL_PAUSE:
                        _logger.Info($"Pause control received");
                        // Reports pause-pending with no accepted controls while the callback runs,
                        // then paused with the stored mask.
                        SetStatus((int) SERVICE_STATE.SERVICE_PAUSE_PENDING, 0);
                        if (_whenPause != null)
                        {
                            _whenPause();
                        }

                        SetStatus((int)SERVICE_STATE.SERVICE_PAUSED, _supportedControls);
                        break;
                    case ServicecControlCommands.SERVICE_CONTROL_CONTINUE:
                        _logger.Info($"Continue control received");
                        // Same pending-then-final pattern as pause, ending in running with the
                        // stored mask.
                        SetStatus((int)SERVICE_STATE.SERVICE_CONTINUE_PENDING, 0);

                        if (_whenContinue != null)
                        {
                            _whenContinue();
                        }

                        SetStatus((int)SERVICE_STATE.SERVICE_RUNNING, _supportedControls);
                        break;
                    case ServicecControlCommands.SERVICE_CONTROL_POWER_EVENT:
                        _logger.Info($"Power event received");
                        // eventData is read as a power broadcast setting header. The pointer
                        // passed on to the callback skips that header and points at the setting's
                        // data bytes. Events without data (suspend, resume) pass an empty setting
                        // and a null pointer.
                        var eventSetting = eventData == IntPtr.Zero ? default : Marshal.PtrToStructure<Native.Power.POWERBROADCAST_SETTING>(eventData);
                        _whenPowerEvent?.Invoke((uint)eventType,
                            eventSetting.PowerSetting,
                            eventSetting.DataLength,
                            eventData == IntPtr.Zero ? IntPtr.Zero : eventData + Marshal.SizeOf<POWERBROADCAST_SETTING>());

                        SetStatus();
                        break;
                    case ServicecControlCommands.SERVICE_CONTROL_SESSIONCHANGE:
                        _logger.Info($"Session change");

                        _whenSessionChange?.Invoke((uint)eventType, eventData);
                        SetStatus();
                        break;
                    case ServicecControlCommands.SERVICE_CONTROL_STOP:
                        _logger.Info($"Stop control received");
                        // Only reports stop-pending and sets the event, so the handler returns at
                        // once. The stopping work runs on a thread-pool thread in
                        // ServiceStopCallback.
                        SetStatus((int)SERVICE_STATE.SERVICE_STOP_PENDING, 0);
                        _serviceStopEvent.Set();
                        break;
                    // Any other control, including the shutdown accepted during start, only
                    // re-reports the current status.
                    default:
                        SetStatus();
                        break;
                }
            }
            catch(Exception ex)
            {
                _logger.Error(ex, $"Exception in HandlerEx. command={command}, eventType={eventType}, eventData={eventData}, eventContext={eventContext}");
            }

            return ret;
        }

        /// <summary>
        /// Runs once on a thread-pool thread after the stop event is set. The finally block drops
        /// the power-setting notifications and reports stopped even when the stopping callback
        /// throws. waitOrTimeout is not read.
        /// </summary>
        private void ServiceStopCallback(object parameter, bool waitOrTimeout)
        {
            //https://social.msdn.microsoft.com/Forums/vstudio/en-US/64b1f027-f8e1-4d9c-84ab-b55d3597d5e1/how-to-get-servicename-from-heventsource-using-iregisterwaitforsingleobject?forum=Clr
            try
            {
                _logger.Info($"Stopping service: {_serviceName}");
                _whenStopping?.Invoke();
            }
            catch(Exception ex)
            {
                _logger.Error(ex, $"Exception during stopping service {_serviceName}");
            }
            finally
            {
                UnregsiterPowerSettingNotifications();
                SetStatus((int)SERVICE_STATE.SERVICE_STOPPED, 0);
            }
        }

        /// <summary>
        /// Each parameter left at its default keeps the stored field. For example,
        /// SetStatus(SERVICE_STOPPED, exitCode: 1064) changes the state and exit code but keeps the
        /// accepted controls. A zero exitCode never clears an earlier one.
        /// </summary>
        private void SetStatus(int newState = (int)SERVICE_STATE.SERVICE_NO_CHANGE, 
            int controlsAccepted = (int)ControlAccepted.SERVICE_NO_CHANGE, 
            int exitCode = 0)
        {
            _logger.Info($"SetStatus: newState={newState}, currentState={_serviceStatus.currentState}, " +
                $"controlsAccepted={controlsAccepted}, currentControlsAccepted={_serviceStatus.controlsAccepted}, " +
                $"exitCode={exitCode}");

            if(newState != (int)SERVICE_STATE.SERVICE_NO_CHANGE)
            {
                _serviceStatus.currentState = newState;
            }

            if(controlsAccepted != (int)ControlAccepted.SERVICE_NO_CHANGE)
            {
                _serviceStatus.controlsAccepted = controlsAccepted;
            }

            if(exitCode != 0)
            {
                _serviceStatus.win32ExitCode = exitCode;
            }
        
            // The managed status is copied into the native buffer allocated in the constructor,
            // which is what SetServiceStatus reads.
            Marshal.StructureToPtr(_serviceStatus, _serviceStatusNative, false);

            // A failure is only logged; callers carry on as if the report succeeded.
            if (!SetServiceStatus(_serviceHandle, _serviceStatusNative))
			{
                _logger.Error($"SetServiceStatus failed. LastError: {Marshal.GetLastWin32Error()}");
            }
        }

        /// <summary>
        /// Needs the handle from RegisterServiceCtrlHandlerEx because DEVICE_NOTIFY_SERVICE_HANDLE
        /// makes Windows deliver display-state changes to ServiceHandlerEx as power events. Each
        /// call creates a new PowerSettingsNotifications and replaces the field.
        /// </summary>
        private bool RegisterForPowerSettingNotifications()
        {
            if (_serviceHandle == IntPtr.Zero)
            {
                _logger.Error($"Failed to register power settings notifications because the service handle is invalid");
                return false;
            }
            _powerSettingsNotifications = new PowerSettingsNotifications(_serviceHandle, (uint)DEVICE_NOTIFY.DEVICE_NOTIFY_SERVICE_HANDLE);

            return _powerSettingsNotifications.RegisterForNotifications(new List<Guid>
            {
                PowerSettingsNotifications.GUID_CONSOLE_DISPLAY_STATE
            });
        }

        /// <summary>
        /// Setting the field to null makes later calls do nothing.
        /// </summary>
        private void UnregsiterPowerSettingNotifications()
        {
            if(_powerSettingsNotifications == null)
            {
                return;
            }

            _powerSettingsNotifications.UnregisterNotifications();
            _powerSettingsNotifications = null;
        }
    }
}
