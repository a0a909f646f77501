/*
 * Defines enums for connection states and for reasons the app started. AppStartReasons is a
 * bit-flag set whose values combine: WiFiConnected | Restart equals 9, and Unknown is 0.
 */
using System;
using System.ComponentModel;

namespace DorlaTor.Core.Ipc.Model
{
    [TypeConverter(typeof(EnumConverter))]
    public enum ConnectionStates
    {
        Disconnected = 0,
        Connecting = 1,
        Connected = 2,
        Disconnecting = 3,
        Reconnecting = 4
    }

    [Flags]
    public enum AppStartReasons
    {
        Unknown = 0,
        WiFiConnected = (1 << 0),
        AutoLaunchOnBoot = (1 << 1),
        AlwaysOn = (1 << 2),
        Restart = (1 << 3)
    }
}
