/*
 * Registers a process-wide callback for system suspend and resume notifications and forwards each
 * event to the OnPowerEvent delegate. Subscribe and Unsubscribe share a lock, an enabled flag and
 * the stored registration handle, so repeated calls are harmless. Unsubscribe calls the native API
 * only when a registration exists. The native callback takes the same lock, so a notification
 * waits while the subscription state is changing.
 */
using NLog;
using System;
using System.Runtime.InteropServices;

using static DorlaTor.Core.Native.Power.NativeMethods;

namespace DorlaTor.Core.Native.Power
{
    public static class PowerNotifications
    {
        public delegate void PowerEventHandler(PowerBroadcastType type, IntPtr setting);
        public static PowerEventHandler OnPowerEvent { get; set; }

        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        private static readonly object _lock = new object();

        /// <summary>
        /// Held in a static field so the delegate stays reachable. Native code keeps only the
        /// function pointer taken from it, and a collected delegate would leave that pointer
        /// dangling.
        /// </summary>
        private static DeviceNotifyCallbackRoutine _deviceNotifyCallbackRoutine = PowerNotificationCallback;

        private static bool _enabled = false;
        private static IntPtr _powerNotifyHandle = IntPtr.Zero;

        public static bool Subscribe()
        {
            Logger.Info("Enable");
            lock (_lock)
            {
                if (_enabled)
                {
                    Logger.Info("Already enabled");
                    return true;
                }

                var deviceNotify = new DEVICE_NOTIFY_SUBSCRIBE_PARAMETERS();
                deviceNotify.Callback = Marshal.GetFunctionPointerForDelegate(_deviceNotifyCallbackRoutine);
                deviceNotify.Context = IntPtr.Zero;

                // The parameter block is copied into unmanaged memory for the call and freed
                // straight afterwards, whatever the result.
                var pDeviceNotify = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(DEVICE_NOTIFY_SUBSCRIBE_PARAMETERS)));

                try
                {
                    Marshal.StructureToPtr(deviceNotify, pDeviceNotify, false);
                    var apiResult = PowerRegisterSuspendResumeNotification(DEVICE_NOTIFY_CALLBACK, pDeviceNotify, ref _powerNotifyHandle);
                    Logger.Info($"apiResult = {apiResult}");
                    _enabled = (apiResult == 0); // success
                }
                finally
                {
                    // release the allocated resource
                    Marshal.FreeHGlobal(pDeviceNotify);
                }
                return _enabled;
            }
        }

        public static bool Unsubscribe()
        {
            lock (_lock)
            {
                if (!_enabled)
                {
                    return true;
                }
                else
                {
                    var apiResult = PowerUnregisterSuspendResumeNotification(_powerNotifyHandle);
                    if (apiResult == 0)
                    {
                        _enabled = false;
                        _powerNotifyHandle = IntPtr.Zero;
                        return true;
                    }

                    // On failure the handle and the flag stay set, so a later Unsubscribe can try
                    // again.
                    return false;
                }
            }
        }

        private static uint PowerNotificationCallback(IntPtr context, uint type, IntPtr setting)
        {
            lock (_lock)
            {
                Logger.Info($"Power event: {context.ToInt64()}, {type}, {setting.ToInt64()}");
                // The raw uint type is cast to PowerBroadcastType without checking. OnPowerEvent
                // is read once by the null-conditional call, so a handler cleared at the same
                // moment is not invoked.
                OnPowerEvent?.Invoke(type.ToPowerBroadcastType(), setting);
                return 0;
            }
        }
    }

    public static class PowerNotificationsExtensions
    {
        public static PowerBroadcastType ToPowerBroadCastType(this int value) => (PowerBroadcastType)value;
        public static PowerBroadcastType ToPowerBroadcastType(this uint value) => (PowerBroadcastType)value;
    }
}
