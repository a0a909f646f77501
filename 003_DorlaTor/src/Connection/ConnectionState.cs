/*
 * Lists five connection states; the EnumConverter attribute lets each value be converted to and
 * from its name as text.
 */
using System.ComponentModel;
using System.Management;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Shell;

namespace Connection {
    [TypeConverter(typeof(EnumConverter))]
    public enum ConnectionState {
        Disconnected,
        Connecting,
        Connected,
        Disconnecting,
        Reconnecting
    }
}
