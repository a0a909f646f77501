/*
 * Event arguments carrying the VPN connection state that was entered.
 */
using System;

namespace DorlaTor.Core.Vpn
{
    public class StateChangedEventArgs : EventArgs
    {
        public VPNConnectionState NewState { get; set; }
    }
}
