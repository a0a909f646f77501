/*
 * Event arguments carrying the state snapshot a change produced, constructible only within this
 * assembly.
 */
using System;

namespace DorlaTor.States
{
    public class StateChangedEventArgs : EventArgs
    {
        private StateSnapshot m_state;

        internal StateChangedEventArgs(StateSnapshot newState)
        {
            m_state = newState;
        }

        public StateSnapshot NewState
        {
            get { return m_state; }
        }
    }
}
