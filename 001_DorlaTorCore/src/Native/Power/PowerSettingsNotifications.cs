/*
 * Registers one recipient handle for a batch of power-setting GUIDs and keeps the returned handles
 * so they can be unregistered together. Registration is all or nothing: handles from a partly
 * failed batch are released at once, and the instance keeps no state from it. Only one batch can
 * be held at a time, and every access to the handle list goes through one lock.
 */
using System;
using System.Collections.Generic;

using System.Runtime.InteropServices;
using NLog;
using DorlaTor.Core.Extensions;

namespace DorlaTor.Core.Native.Power
{
    public class PowerSettingsNotifications
    {
        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();

        public static Guid GUID_CONSOLE_DISPLAY_STATE = new Guid("6FE69556-704A-47A0-8F24-C28D936FDA47");

        private uint _flags = 0;
        private List<IntPtr> _registeredNotifications = new List<IntPtr>();
        private object _lock = new object();
        private IntPtr _recepientHandle = IntPtr.Zero;

        /// <summary>
        /// The handle and flags go unchanged to every RegisterPowerSettingNotification call. The
        /// flags tell Windows whether the handle is a window or a service status handle.
        /// </summary>
        public PowerSettingsNotifications(IntPtr recepientHandle, uint flags)
        {
            _flags = flags;
            _recepientHandle = recepientHandle;
        }

        /// <summary>
        /// Example with GUIDs A, B and C where B fails: A's handle is unregistered, C is never
        /// tried, the stored list stays empty and false is returned. The caller can then try again.
        /// </summary>
        public bool RegisterForNotifications(List<Guid> powerGUIDs)
        {
            if(powerGUIDs.IsNullOrEmpty())
            {
                _logger.Warn("No GUIDs specified for registration");
                return false;
            }

            lock (_lock)
            {
                if (_registeredNotifications.Count > 0)
                {
                    _logger.Warn("Notifications already registered. Cannot proceed.");
                    return false;
                }

                List<IntPtr> registeredNotifications = new List<IntPtr>();
                bool registered = true;
                foreach (var guid in powerGUIDs)
                {
                    // Copied into a local because a foreach iteration variable cannot be passed by
                    // ref.
                    var g = guid;
                    var registrationHandle = NativeMethods.RegisterPowerSettingNotification(_recepientHandle, ref g, _flags);
                    if (registrationHandle != IntPtr.Zero)
                    {
                        registeredNotifications.Add(registrationHandle);
                    }
                    else
                    {
                        registered = false;
                        break;
                    }
                }

                if (!registered)
                {
                    // don't update _registeredNotifications if at least one of the registration is failed
                    UnregisterNotifications(registeredNotifications);
                }
                else
                {
                    // all GUIDs are successfully registered
                    _registeredNotifications = registeredNotifications;
                }

                return registered;
            }
        }

        public void UnregisterNotifications()
        {
            lock (_lock)
            {
                if (_registeredNotifications.Count > 0)
                {
                    UnregisterNotifications(_registeredNotifications);
                    // Cleared after unregistering so that RegisterForNotifications accepts a new
                    // batch.
                    _registeredNotifications.Clear();
                }
                else
                {
                    _logger.Warn("No registered notifications");
                }
            }
        }

        /// <summary>
        /// Skips zero handles and ignores the native result, so every handle in the list is
        /// attempted.
        /// </summary>
        private void UnregisterNotifications(List<IntPtr> registrationHandles)
        {
            if(registrationHandles.IsNullOrEmpty())
            {
                _logger.Info("Nothing to unregister");
                return;
            }

            foreach (var notification in registrationHandles)
            {
                if (notification != IntPtr.Zero)
                {
                    NativeMethods.UnregisterPowerSettingNotification(notification);
                }
            }
        }
    }
}
