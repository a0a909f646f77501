/*
 * Holds a VPN connection state and read-only VPN state strings, settable only within this
 * assembly.
 */
using System.Collections.ObjectModel;
using DorlaTor.Core.Vpn;

namespace DorlaTor.States
{
    public class StateSnapshot
    {
        public VPNConnectionState ConnectionState { get; internal set; }
        public ReadOnlyCollection<string> VPNState { get; internal set; }
    }
}
