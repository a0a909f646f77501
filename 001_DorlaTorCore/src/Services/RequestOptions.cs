using System;

namespace DorlaTor.Core.Services
{
    /// <summary>
    /// How one web API request is sent: whether errors throw, which failures are retried and how
    /// often, and which strings are masked in the log.
    /// </summary>
    public class RequestOptions
    {
        /// <summary>
        /// When false, an error answer comes back as a response with its status and no Content,
        /// and a request that got no answer comes back as null.
        /// </summary>
        public bool ThrowExceptions { get; set; } = true;

        /// <summary>
        /// Decides from the failure (as ReadException gives it) whether to send again; null means never.
        /// </summary>
        public Func<Exception, bool> CanRetry { get; set; }

        /// <summary>
        /// Repeats after the first attempt.
        /// </summary>
        public int NumRetries { get; set; } = 3;

        public string[] StringsToSanitizeInLogs { get; set; }
    }
}
