/*
 * Orders suspend, cancel and resume actions so that a resume runs only after the suspend it
 * follows has finished without an exception. Suspend starts its action on a task unless a suspend
 * is pending. Resume chains its action as a continuation of that task. CancelSuspend runs its
 * action and drops the pending task, so a later Resume schedules nothing. All three read and write
 * suspendTask and resumeTask under syncRoot.
 */
using NLog;
using System;
using System.Threading.Tasks;

namespace SuspendResume
{
    /// <summary>
    /// Cancellable task: https://msdn.microsoft.com/en-us/library/hh873174.aspx
    /// </summary>
    public class SuspendResumeCoordinator
    {
        private static readonly Logger Log;
        /// <summary>
        /// Non-null while a suspend has started and not yet been matched by Resume or
        /// CancelSuspend.
        /// </summary>
        private Task suspendTask = null;
        /// <summary>
        /// Stays set after scheduling until the next Suspend clears it, so a second Resume in
        /// between is skipped.
        /// </summary>
        private Task resumeTask = null;
        private object syncRoot = new object();

        public SuspendResumeCoordinator()
        {
        }

        public void Suspend(System.Action suspend)
        {
            lock (syncRoot)
            {
                if (suspendTask == null)
                {
                    Log.Trace("Performing Suspend task.");
                    resumeTask = null;
                    suspendTask = Task.Factory.StartNew(suspend);
                }
                else
                    Log.Trace("Skipping Suspend task, since one is already running.");
            }
        }

        public void CancelSuspend(System.Action cancel)
        {
            lock (syncRoot)
            {
                if (suspendTask != null)
                {
                    Log.Trace("Performing SuspendCanceled task.");
                    // Runs synchronously on the caller's thread while holding the lock; it does
                    // not stop the suspend task that was already started.
                    cancel();
                    suspendTask = null;
                }
                else
                    Log.Trace("Skipping Suspend task, since one is already running.");
            }
        }

        public void Resume(System.Action resume)
        {
            lock (syncRoot)
            {
                if (resumeTask != null)
                    Log.Trace("Skipping Resume task, since one is already running.");

                if (resumeTask == null && suspendTask != null)
                {
                    Log.Trace("Scheduling Resume task.");
                    resumeTask = suspendTask.ContinueWith(delegate (Task t) {
                        // The continuation runs whether the suspend succeeded or faulted; a
                        // faulted suspend leaves Exception set, so the resume action is skipped
                        // without logging.
                        if (t.Exception == null)
                        {
                            Log.Trace("Performing Resume task.");
                            resume();
                        }
                    });
                    // Clearing the suspend task lets the next Suspend start a new cycle.
                    suspendTask = null;
                }
            }
        }

        static SuspendResumeCoordinator()
        {
            Log = LogManager.GetCurrentClassLogger();
        }
    }
}
