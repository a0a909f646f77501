/*
 * Coalesces power notifications so that suspend and resume work each run at most once per sleep
 * cycle, and resume work never starts before suspend work finishes. OnSuspend starts the suspend
 * action on a background task only when none is pending. OnSuspendCanceled runs its action
 * synchronously and forgets the pending suspend. OnResume chains the resume action onto the
 * pending suspend task and then clears it. All three share one lock, and a resume with no pending
 * suspend does nothing.
 */
using System;
using System.Threading.Tasks;
using NLog;

namespace DorlaTor.Service
{
    public class PowerEventsHandler
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Non-null from OnSuspend until the next cancel or resume; a cancel or resume acts only
        /// while it is set.
        /// </summary>
        private Task suspendTask;
        private Task resumeTask;
        private readonly object locker = new object();

        public void OnSuspend(Action suspend)
        {
            lock (locker)
            {
                if (suspendTask == null)
                {
                    Logger.Trace("Performing Suspend task.");
                    // Clearing the old continuation lets the next OnResume schedule one for this
                    // new suspend.
                    resumeTask = null;
                    suspendTask = Task.Factory.StartNew(suspend);
                }
                else
                {
                    Logger.Trace("Skipping Suspend task, since one is already running.");
                }
            }
        }

        public void OnSuspendCanceled(Action suspendCanceled)
        {
            lock (locker)
            {
                if (suspendTask != null)
                {
                    Logger.Trace("Performing SuspendCanceled task.");
                    suspendCanceled();
                    suspendTask = null;
                }
                else
                {
                    Logger.Trace("Skipping Suspend task, since one is already running.");
                }
            }
        }

        public void OnResume(Action resume)
        {
            lock (locker)
            {
                if (resumeTask != null)
                {
                    Logger.Trace("Skipping Resume task, since one is already running.");
                }

                if (resumeTask == null && suspendTask != null)
                {
                    Logger.Trace("Scheduling Resume task.");
                    resumeTask = suspendTask.ContinueWith(t =>
                    {
                        // If the suspend action threw, Exception is set and the resume action is
                        // skipped.
                        if (t.Exception == null)
                        {
                            Logger.Trace("Performing Resume task.");
                            resume();
                        }
                    });
                    suspendTask = null;
                }
            }
        }
    }
}
