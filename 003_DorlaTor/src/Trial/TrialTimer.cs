/*
 * Watches a trial deadline and raises the expired handlers once it passes, unless the web API user
 * can be upgraded. Start checks at once and then every checkIntervalMinutes, and the first check
 * after expiry stops the timer.
 */
using System;
using System.Threading;
using NLog;
using DorlaTor.Core.WebApiForParse;
namespace Trial
{
    public class TrialTimer
    {
        static readonly Logger logger = LogManager.GetCurrentClassLogger();
        readonly Timer  timer;
        readonly DateTime trialExpiration;
        readonly int checkIntervalMinutes;
        readonly PersonalWebApiUser webApiUser;

        Action<TrialTimer> TrialFinished;

        public void AddExpired(Action<TrialTimer> handler)
        {
            Action<TrialTimer> current = TrialFinished;
            Action<TrialTimer> original;
            do
            {
                original = current;
                Action<TrialTimer> updated = original + handler;
                current = Interlocked.CompareExchange(ref TrialFinished, updated, original);
            } while (current != original);
        }

        public void RemoveExpired(Action<TrialTimer> handler)
        {
            Action<TrialTimer> current = TrialFinished;
            Action<TrialTimer> original;
            do
            {
                original = current;
                Action<TrialTimer> updated = original - handler;
                current = Interlocked.CompareExchange(ref TrialFinished, updated, original);
            } while (current != original);
        }

        public bool IsExpired()
        {
            return GetRemaining() <= TimeSpan.Zero;
        }

        public TimeSpan GetRemaining()
        {
            // The deadline is compared with UtcNow, so trialExpiration must be in UTC. IsExpired
            // also treats exactly zero as expired.
            return trialExpiration - DateTime.UtcNow;
        }

        public TrialTimer(PersonalWebApiUser user, DateTime trialExpiration, int checkIntervalMinutes)
        {
            this.webApiUser = user;
            this.trialExpiration = trialExpiration;
            this.checkIntervalMinutes = checkIntervalMinutes;
            timer = new Timer(CheckIfTrialExpired, null, -1, -1);
        }

        public void Start()
        {
            // If the trial has already expired, the handlers run on the caller's thread and the
            // timer is never armed.
            if (IsExpired())
            {
                GoToPaymentPageOrExit();
                return;
            }
            // The period is in milliseconds, so 5 minutes gives 300000.
            timer.Change(0, checkIntervalMinutes * 60 * 1000);
        }

        public void Stop()
        {
            timer.Change(-1, -1);
        }

        void CheckIfTrialExpired(object dummy)
        {
            var trialTimeLeft = GetRemaining();
            if (trialTimeLeft > TimeSpan.Zero)
            {
                logger.Trace("Trial time left: " + trialTimeLeft);
                return;
            }
            // The handlers are raised only if the upgrade fails. Stop runs in both cases, so
            // expiry is handled once.
            if (!webApiUser.UpgradeIfPossible())
            {
                logger.Info("Trial expired at: {0} UTC", trialExpiration);
                GoToPaymentPageOrExit();
            }
            Stop();
        }

        void GoToPaymentPageOrExit()
        {
            // The local copy keeps a concurrent RemoveExpired from leaving null between the check
            // and the call.
            var handler = TrialFinished;
            if (handler != null)
                handler(this);
        }
    }
}
