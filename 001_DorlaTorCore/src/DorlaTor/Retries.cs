using System;
using System.Threading;

namespace DorlaTor
{
    public static class Retries
    {
        /// <summary>
        /// Runs the action; when it throws, waits the delay and runs it again, at most retries
        /// more times. The last attempt's exception reaches the caller.
        /// </summary>
        public static void InvokeWithRetries(Action action, int retries, TimeSpan delay)
        {
            WithRetries(attempt =>
            {
                if (attempt > 0)
                {
                    Thread.Sleep(delay);
                }
                action();
            }, retries)();
        }

        /// <summary>
        /// An action that runs the given one with the attempt's index (0 first); when it throws, it
        /// runs again, at most retries more times. The last attempt's exception goes on.
        /// </summary>
        public static Action WithRetries(Action<int> action, int retries)
        {
            return () =>
            {
                for (int attempt = 0; ; attempt++)
                {
                    try
                    {
                        action(attempt);
                        return;
                    }
                    catch (Exception) when (attempt < retries)
                    {
                    }
                }
            };
        }

        /// <summary>
        /// Runs the action; an exception of the type is handed to the handler, and goes on unless
        /// the handler returns true.
        /// </summary>
        public static void InvokeWithTryCatch<TException>(Action action, Func<TException, bool> handler) where TException : Exception
        {
            try
            {
                action();
            }
            catch (TException ex) when (handler(ex))
            {
            }
        }
    }
}
