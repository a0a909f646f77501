/*
 * Event data that carries the VPN connection state reached by a change.
 */
using System;
using DorlaTor.Core.Vpn;

namespace DorlaTor.Service.Vpn
{
	public class StateChangedEventArgs : EventArgs
	{
		VPNConnectionState m_state;

		internal StateChangedEventArgs(VPNConnectionState newState)
		{
			m_state = newState;
		}

		public VPNConnectionState NewState { get { return m_state; } }
	}
}
