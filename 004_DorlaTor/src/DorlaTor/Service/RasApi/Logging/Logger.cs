/*
 * Holds one process-wide IRasApiLogger that starts as a no-op and is replaced by Init.
 */
using System.Collections.Generic;

namespace DorlaTor.Service.RasApi.Logging
{
    internal class Logger
    {
        public static IRasApiLogger Instance { get; private set; } = new DummyLogger();
        
        private Logger()
        {
        }

        public static void Init(IRasApiLogger logger)
        {
            if (logger == null)
            {
                Guard.ThrowArgumentNullException(nameof(logger));
            }

            // A later Init overwrites the earlier logger; until the first call, all traces are
            // discarded.
            Instance = logger;
        }

        #region Nested type: DummyLogger
        private class DummyLogger : IRasApiLogger
        {
            public void Trace(object data)
            {
            }

            public void Trace(IDictionary<string, object> data)
            {
            }
        }
        #endregion
    }
}
