using System;
using DorlaTor.Core.Vpn;

namespace ConnectionStates
{
    /// <summary>
    /// Carries the new state of a connection to state-change handlers.
    /// </summary>
    public class ConnectionStateEventArgs : EventArgs
    {
        private VPNConnectionState _state;

        /// <summary>
        /// Created only inside this assembly; outside code only reads State.
        /// </summary>
        internal ConnectionStateEventArgs(VPNConnectionState state)
        {
            _state = state;
        }

        #region Accessors

        public VPNConnectionState State
        {
            get
            {
                return _state;
            }
        }

        #endregion
    }
}
