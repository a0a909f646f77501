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
            for (int attempt = 0; ; attempt++)
            {
                try
                {
                    action();
                    return;
                }
                catch (Exception) when (attempt < retries)
                {
                    Thread.Sleep(delay);
                }
            }
        }
    }
}
