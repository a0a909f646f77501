/*
 * Holds the power-management interop used by the Power namespace: user32 power-setting
 * registration for a window or service handle, powrprof suspend/resume callback registration, and
 * CallNtPowerInformation queries, with the structs, enums and constants they marshal.
 * PowerInformation reads SYSTEM_POWER_CAPABILITIES through CallNtPowerInformation.
 * PowerNotifications passes a DEVICE_NOTIFY_SUBSCRIBE_PARAMETERS block to
 * PowerRegisterSuspendResumeNotification. PowerSettingsNotifications wraps the user32 pair. Struct
 * layouts and enum orders must match the native definitions exactly, because the marshaller copies
 * them by position.
 */
using System;
using System.Runtime.InteropServices;

namespace DorlaTor.Core.Native.Power
{
    /// <summary>
    /// https://docs.microsoft.com/en-us/windows/win32/power/system-power-state--string-
    /// </summary>
    internal class NativeMethods
    {
        public const int POWER_DISPLAY_STATE_OFF = 0;
        public const int POWER_DISPLAY_STATE_ON = 1;
        public const int POWER_DISPLAY_STATE_DIMMED = 2;
        /// <summary>
        /// Status codes are kept as uint so they compare directly with the uint that the powrprof
        /// functions return.
        /// </summary>
        public const uint STATUS_BUFFER_TOO_SMALL = (uint)0xC0000023;
        public const uint STATUS_SUCCESS = 0;

        /// <summary>
        /// Flag for PowerRegisterSuspendResumeNotification saying that the recipient is a pointer
        /// to a DEVICE_NOTIFY_SUBSCRIBE_PARAMETERS block, not a handle. It is a property returning
        /// 2 rather than a const.
        /// </summary>
        public static UInt32 DEVICE_NOTIFY_CALLBACK => 0x00000002;

        /// <summary>
        /// Two pointer-sized fields, so 16 bytes in a 64-bit process and 8 in a 32-bit one.
        /// Callback must come from a delegate that stays reachable for as long as the registration
        /// lasts.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct DEVICE_NOTIFY_SUBSCRIBE_PARAMETERS
        {
            public IntPtr Callback;
            public IntPtr Context;
        }

        // Power device notification callback
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate UInt32 DeviceNotifyCallbackRoutine(IntPtr context, UInt32 type, IntPtr setting);

        /// <summary>
        /// Returns a registration handle, or IntPtr.Zero on failure with the reason in the last
        /// Win32 error. flags say whether hRecipient is a window handle or a service status handle.
        /// The GUID is passed by ref because the native parameter is a pointer.
        /// </summary>
        [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern IntPtr RegisterPowerSettingNotification(IntPtr hRecipient, ref Guid powerSettingGuid, UInt32 flags);

        [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern bool UnregisterPowerSettingNotification(IntPtr handle);

        /// <summary>
        /// Returns zero on success and writes the new registration handle into registrationHandle.
        /// That handle must later be given to PowerUnregisterSuspendResumeNotification.
        /// </summary>
        [DllImport("powrprof.dll", CallingConvention = CallingConvention.StdCall)]
        public static extern uint PowerRegisterSuspendResumeNotification(
          [In] uint flags,
          [In] IntPtr recipient,
          [In][Out] ref IntPtr registrationHandle);

        [DllImport("powrprof.dll", CallingConvention = CallingConvention.StdCall)]
        public static extern uint PowerUnregisterSuspendResumeNotification(
            [In][Out] IntPtr registrationHandle);

        /// <summary>
        /// Copies the data selected by informationLevel into outputBuffer. The caller owns both
        /// buffers and passes their byte lengths, and a zero result means success.
        /// </summary>
        [DllImport("powrprof.dll", CallingConvention = CallingConvention.StdCall)]
        public static extern uint CallNtPowerInformation(
            [In][MarshalAs(UnmanagedType.U4)] PowerInformationLevel informationLevel,
            [In] IntPtr inputBuffer,
            [In] UInt32 inputBufferLength,
            [In] IntPtr outputBuffer,
            [In] UInt32 outputBufferLength
        );

        /// <summary>
        /// Two 32-bit fields in default sequential layout, eight bytes, so each of the three copies
        /// in SYSTEM_POWER_CAPABILITIES takes eight bytes.
        /// </summary>
        public struct BATTERY_REPORTING_SCALE
        {
            UInt32 Granularity;
            UInt32 Capacity;
        }

        public enum SYSTEM_POWER_STATE : int
        {
            PowerSystemUnspecified =  0,
            PowerSystemWorking     =  1,
            PowerSystemSleeping1   =  2,
            PowerSystemSleeping2   =  3,
            PowerSystemSleeping3   =  4,
            PowerSystemHibernate   =  5,
            PowerSystemShutdown    =  6,
            PowerSystemMaximum     =  7
        }

        /// <summary>
        /// With Pack = 1 and each bool marshalled as one byte there is no padding. The layout is 24
        /// one-byte flags and counters, 6 spare bytes, 2 battery flags, three 8-byte scales and
        /// five 4-byte wake states. Marshal.SizeOf therefore gives 24 + 6 + 2 + 24 + 20 = 76 bytes,
        /// the length PowerInformation passes to CallNtPowerInformation.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct SYSTEM_POWER_CAPABILITIES
        {
            [MarshalAs(UnmanagedType.U1)] public bool PowerButtonPresent;
            [MarshalAs(UnmanagedType.U1)] public bool SleepButtonPresent;
            [MarshalAs(UnmanagedType.U1)] public bool LidPresent;
            [MarshalAs(UnmanagedType.U1)] public bool SystemS1;
            [MarshalAs(UnmanagedType.U1)] public bool SystemS2;
            [MarshalAs(UnmanagedType.U1)] public bool SystemS3;
            [MarshalAs(UnmanagedType.U1)] public bool SystemS4;
            [MarshalAs(UnmanagedType.U1)] public bool SystemS5;
            [MarshalAs(UnmanagedType.U1)] public bool HiberFilePresent;
            [MarshalAs(UnmanagedType.U1)] public bool FullWake;
            [MarshalAs(UnmanagedType.U1)] public bool VideoDimPresent;
            [MarshalAs(UnmanagedType.U1)] public bool ApmPresent;
            [MarshalAs(UnmanagedType.U1)] public bool UpsPresent;
            [MarshalAs(UnmanagedType.U1)] public bool ThermalControl;
            [MarshalAs(UnmanagedType.U1)] public bool ProcessorThrottle;

            public byte ProcessorMinThrottle;
            public byte ProcessorMaxThrottle;

            [MarshalAs(UnmanagedType.U1)] public bool FastSystemS4;
            [MarshalAs(UnmanagedType.U1)] public bool Hiberboot;
            [MarshalAs(UnmanagedType.U1)] public bool WakeAlarmPresent;
            [MarshalAs(UnmanagedType.U1)] public bool AoAc;
            [MarshalAs(UnmanagedType.U1)] public bool DiskSpinDown;

            public byte HiberFileType;

            [MarshalAs(UnmanagedType.U1)] public bool AoAcConnectivitySupported;

            /// <summary>
            /// spare3_1, spare3_2 and spare3_3 together fill six bytes. Only their total size
            /// matters, since they keep the battery fields at the right offsets.
            /// </summary>
            public uint spare3_1;
            public byte spare3_2;
            public byte spare3_3;

            [MarshalAs(UnmanagedType.U1)] public bool SystemBatteriesPresent;
            [MarshalAs(UnmanagedType.U1)] public bool BatteriesAreShortTerm;

            public BATTERY_REPORTING_SCALE BatteryScale1;

            public BATTERY_REPORTING_SCALE BatteryScale2;

            public BATTERY_REPORTING_SCALE BatteryScale3;

            public SYSTEM_POWER_STATE AcOnLineWake;
            public SYSTEM_POWER_STATE SoftLidWake;
            public SYSTEM_POWER_STATE RtcWake;
            public SYSTEM_POWER_STATE MinDeviceWakeState;
            public SYSTEM_POWER_STATE DefaultLowLatencyWake;
        };

        /// <summary>
        /// Members take implicit values counting up from 0, so their position is the value sent to
        /// CallNtPowerInformation; SystemPowerCapabilities is 4. Inserting or reordering a member
        /// shifts every later value.
        /// </summary>
        public enum PowerInformationLevel
        {
            SystemPowerPolicyAc,
            SystemPowerPolicyDc,
            VerifySystemPolicyAc,
            VerifySystemPolicyDc,
            SystemPowerCapabilities,
            SystemBatteryState,
            SystemPowerStateHandler,
            ProcessorStateHandler,
            SystemPowerPolicyCurrent,
            AdministratorPowerPolicy,
            SystemReserveHiberFile,
            ProcessorInformation,
            SystemPowerInformation,
            ProcessorStateHandler2,
            LastWakeTime,                                         // Compare with KeQueryInterruptTime()
            LastSleepTime,                                        // Compare with KeQueryInterruptTime()
            SystemExecutionState,
            SystemPowerStateNotifyHandler,
            ProcessorPowerPolicyAc,
            ProcessorPowerPolicyDc,
            VerifyProcessorPowerPolicyAc,
            VerifyProcessorPowerPolicyDc,
            ProcessorPowerPolicyCurrent,
            SystemPowerStateLogging,
            SystemPowerLoggingEntry,
            SetPowerSettingValue,
            NotifyUserPowerSetting,
            PowerInformationLevelUnused0,
            SystemMonitorHiberBootPowerOff,
            SystemVideoState,
            TraceApplicationPowerMessage,
            TraceApplicationPowerMessageEnd,
            ProcessorPerfStates,
            ProcessorIdleStates,
            ProcessorCap,
            SystemWakeSource,
            SystemHiberFileInformation,
            TraceServicePowerMessage,
            ProcessorLoad,
            PowerShutdownNotification,
            MonitorCapabilities,
            SessionPowerInit,
            SessionDisplayState,
            PowerRequestCreate,
            PowerRequestAction,
            GetPowerRequestList,
            ProcessorInformationEx,
            NotifyUserModeLegacyPowerEvent,
            GroupPark,
            ProcessorIdleDomains,
            WakeTimerList,
            SystemHiberFileSize,
            ProcessorIdleStatesHv,
            ProcessorPerfStatesHv,
            ProcessorPerfCapHv,
            ProcessorSetIdle,
            LogicalProcessorIdling,
            UserPresence,
            PowerSettingNotificationName,
            GetPowerSettingValue,
            IdleResiliency,
            SessionRITState,
            SessionConnectNotification,
            SessionPowerCleanup,
            SessionLockState,
            SystemHiberbootState,
            PlatformInformation,
            PdcInvocation,
            MonitorInvocation,
            FirmwareTableInformationRegistered,
            SetShutdownSelectedTime,
            SuspendResumeInvocation,
            PlmPowerRequestCreate,
            ScreenOff,
            CsDeviceNotification,
            PlatformRole,
            LastResumePerformance,
            DisplayBurst,
            ExitLatencySamplingPercentage,
            RegisterSpmPowerSettings,
            PlatformIdleStates,
            ProcessorIdleVeto,
            PlatformIdleVeto,
            SystemBatteryStatePrecise,
            ThermalEvent,
            PowerRequestActionInternal,
            BatteryDeviceState,
            PowerInformationInternal,
            ThermalStandby,
            SystemHiberFileType,
            PhysicalPowerButtonPress,
            QueryPotentialDripsConstraint,
            EnergyTrackerCreate,
            EnergyTrackerQuery,
            UpdateBlackBoxRecorder,
            SessionAllowExternalDmaDevices,
            SendSuspendResumeNotification,
            PowerInformationLevelMaximum
        }
    }
}
