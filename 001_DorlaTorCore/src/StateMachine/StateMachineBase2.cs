/*
 * Drives a trigger-based state machine whose subclasses declare states and transitions with
 * State(...).Transition(...) and react to entering a state through OnStateChanged. Each trigger,
 * whether external or returned by a finished handler, runs under one semaphore. OnTriggerFired may
 * veto it, and exactly one matching transition must exist. CurrentState then moves, the per-state
 * completion sources are updated, StateChanged fires, the previous handler is cancelled and
 * awaited, and the new state's handler starts. A trigger that handler returns is fed back only
 * while it is still the latest handler.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using NLog;

namespace DorlaTor.Core.StateMachine
{
    public abstract class StateMachineBase2<TState, TTrigger>
    {
        private NLog.Logger _logger = LogManager.GetCurrentClassLogger();
        private List<StateInformation> _states = new List<StateInformation>();
        /// <summary>
        /// A count of one serialises external triggers and handler follow-ups, and the lock is held
        /// through the whole internal run, including the wait on the previous handler.
        /// </summary>
        private SemaphoreSlim _triggerLock = new(1);

        /// <summary>
        /// This holds the newest handler task; continuations compare against it so that a
        /// superseded handler's returned trigger is dropped.
        /// </summary>
        private Task<TriggerInstance> _executingHandler = null;
        
        /// <summary>
        /// There is one source per state declared through State; only the current state's source is
        /// completed, and the others stay pending until that state is entered.
        /// </summary>
        private readonly Dictionary<TState, TaskCompletionSource<TState>> _stateCompletionSources = new();

        protected abstract bool OnTriggerFired(TriggerInstance triggerInstance);
        /// <summary>
        /// A non-null trigger in the task's result is fired as the next trigger, without cancelling
        /// anything.
        /// </summary>
        protected abstract Task<TriggerInstance> OnStateChanged(TState state);
        protected abstract Task OnStateChangeHandlerCancelled(TState state);

        public TState CurrentState { get; private set; }
        public TState InitialState { get; private set; }

        public class TriggerInstance
        {
            public TTrigger Type { get; init; }
            public object Param { get; init; }

            public override string ToString()
            {
                var ret = this.Type.ToString();
                if (this.Param != null)
                {
                    ret += " " + this.Param.ToString();
                }

                return ret;
            }
        }

        public event EventHandler<StateChangedEventArgs> StateChanged;

        public StateMachineBase2(TState initialState)
        {
            this.InitialState = this.CurrentState = initialState;
        }

        /// <summary>
        /// The returned task is already complete while the machine is in that state, and otherwise
        /// completes on the next entry. A state never passed to State throws KeyNotFoundException.
        /// </summary>
        public Task<TState> WhenInState(TState state)
        {
            lock (_stateCompletionSources)
            {
                return _stateCompletionSources[state].Task;
            }
        }

        public async Task TriggerStateChange(TTrigger trigger, object param = null)
        {
            try
            {
                await _triggerLock.WaitAsync();
                await this.TriggerStateChangeInternal(new TriggerInstance()
                {
                    Type = trigger,
                    Param = param
                }, true);
            }
            finally
            {
                _triggerLock.Release();
            }
        }

        private async Task TriggerStateChangeInternal(TriggerInstance triggerInstance, bool cancelPreviousHandler)
        {
            try
            {
                // Allow to cancel the trigger before processing it
                if (!OnTriggerFired(triggerInstance))
                {
                    return;
                }
                
                // The query is deferred, so Any, Count and First each re-run it, and a Condition
                // delegate can run up to three times per trigger.
                var transitions = this._states.Where((stateInformation) => { return stateInformation.State.Equals(this.CurrentState); })
                    .SelectMany(state => state.PossibleTransitions)
                    .Where(transition => transition.Trigger.Equals(triggerInstance.Type)
                                   && (transition.Condition == null || transition.Condition()));

                if (!transitions.Any())
                {
                    this._logger.Info($"No transitions from {this.CurrentState} by {triggerInstance.Type}");
                    return;
                }

                // When two transitions match, the trigger is ignored and the state does not
                // change.
                if (transitions.Count() > 1)
                {
                    this._logger.Warn($"Several transitions found from {this.CurrentState} by {triggerInstance.Type}");
                    return;
                }

                var transition = transitions.First();
                var prevState = this.CurrentState;
                // CurrentState changes before listeners run and before the old handler is
                // cancelled, so both of these already see the new state.
                this.CurrentState = transition.NewState;
                UpdateStateCompletionSources(prevState, this.CurrentState);

                try
                {
                    this.StateChanged?.Invoke(this, new StateChangedEventArgs
                    {
                        NewState = this.CurrentState,
                        PreviousState = prevState,
                        TriggerInstance = triggerInstance
                    });
                }
                catch (Exception e)
                {
                    this._logger.Error(e, "Error in state change event handlers");
                }

                // A follow-up trigger comes from the handler that just finished, so only external
                // triggers cancel and await the previous handler.
                if (cancelPreviousHandler)
                {
                    await OnStateChangeHandlerCancelled(prevState);
                    try
                    {
                        if (_executingHandler != null)
                        {
                            // Can lead to WaitTaskCancelled exception
                            await _executingHandler;
                        }
                    }
                    catch (OperationCanceledException e)
                    {
                    }
                    catch (Exception e)
                    {
                        this._logger.Error(e, $"Error in state handler of {prevState}");
                    }
                }

                // The new handler starts while the lock is still held, so its continuation waits
                // until this trigger has fully finished.
                var executingHandler = OnStateChanged(this.CurrentState);
                _executingHandler = executingHandler;

                _ = executingHandler.ContinueWith(async (task) => 
                        {
                            try
                            {
                                // For example, if A's handler is still running when a trigger
                                // moves the machine to B, _executingHandler becomes B's handler,
                                // and A's later result fails the check and is discarded.
                                await _triggerLock.WaitAsync();
                                // Perform state change only if (A) we are on correct handler 
                                // and (B) there was a trigger instance returned
                                if (executingHandler == _executingHandler && task.Result != null)
                                {
                                    await this.TriggerStateChangeInternal(task.Result, false);
                                }
                            }
                            finally
                            {
                                _triggerLock.Release();
                            }
                        });
            }
            catch (Exception e)
            {
                this._logger.Error(e, $"Error with {triggerInstance} handling");
            }
        }

        /// <summary>
        /// The state being left gets a fresh pending source so that new waiters wait for it to be
        /// entered again. On a self-transition the fresh source is completed at once.
        /// </summary>
        private void UpdateStateCompletionSources(TState prevState, TState newState)
        {
            lock (_stateCompletionSources)
            {
                _stateCompletionSources[prevState] = new TaskCompletionSource<TState>();
                _stateCompletionSources[newState].SetResult(newState);
            }
        }

        protected class StateInformation
        {
            public TState State { get; private set; }

            public List<StateTransition> PossibleTransitions = new List<StateTransition>();

            public StateInformation(TState state)
            {
                this.State = state;
            }

            public StateInformation Transition(TTrigger trigger, TState newState)
            {
                PossibleTransitions.Add(new StateTransition
                {
                    NewState = newState,
                    Trigger = trigger,
                    Condition = null
                });
                return this;
            }

            /// <summary>
            /// The condition is evaluated at trigger time, not when the transition is declared; a
            /// transition whose condition is false does not count as a match.
            /// </summary>
            public StateInformation Transition(TTrigger trigger, Func<bool> condition, TState newState)
            {
                PossibleTransitions.Add(new StateTransition
                {
                    NewState = newState,
                    Trigger = trigger,
                    Condition = condition
                });
                return this;
            }
        }

        protected class StateTransition
        {
            public TState NewState;
            public TTrigger Trigger;
            public Func<bool> Condition;
        }

        /// <summary>
        /// Each state must be declared here before WhenInState is called for it or a transition
        /// enters it. Declaring a state twice resets its source, and the transitions of both
        /// entries are merged by SelectMany.
        /// </summary>
        protected StateInformation State(TState state)
        {
            _stateCompletionSources[state] = new TaskCompletionSource<TState>();
            if (state.Equals(this.InitialState))
            {
                _stateCompletionSources[state].SetResult(state);
            }

            var ret = new StateInformation(state);
            this._states.Add(ret);
            return ret;
        }

        public class StateChangedEventArgs
        {
            public TState NewState { get; init; }
            public TState PreviousState { get; init; }
            public TriggerInstance TriggerInstance { get; init; }

        }
    }

}
