/*
 * Base for classes that wrap a Stateless state machine and expose its current state and a polling
 * wait. The constructor calls the virtual InitStateMachine, so an override runs before the derived
 * constructor body and can rely only on InitialState.
 */
using NLog;
using System.Threading;

namespace DorlaTor.Core.StateMachine
{
    public abstract class StateMachineBase<StateEnum, Trigger>
    {
        protected Stateless.StateMachine<StateEnum, Trigger> _stateMachine = null;
        public StateEnum State => _stateMachine.State;
        protected StateEnum InitialState { get; set; }

        protected StateMachineBase(StateEnum initialState)
        {
            InitialState = initialState;
            InitStateMachine();
        }

        /// <summary>
        /// Polls every 100 ms: a timeout of 2000 allows up to 20 sleeps, and 0 means one check with
        /// no sleep.
        /// </summary>
        protected bool WaitForState(StateEnum state, int timeout = 0, CancellationToken token = default(CancellationToken))
        {
            for (int i = 0; !_stateMachine.IsInState(state) && timeout > (i * 100); i++)
            {
                token.ThrowIfCancellationRequested();
                Thread.Sleep(100);
            }

            return _stateMachine.IsInState(state);
        }

        protected virtual void InitStateMachine()
        {
            _stateMachine = new Stateless.StateMachine<StateEnum, Trigger>(InitialState);
        }
    }
}
