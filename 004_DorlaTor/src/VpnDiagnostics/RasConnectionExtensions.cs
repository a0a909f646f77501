using System;
using NLog;

namespace VpnDiagnostics
{
    /// <summary>
    /// Provides RAS interface utility functions.
    /// </summary>
    public static class RasConnectionExtensions
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Gets the duration of the connection.
        /// </summary>
        /// <param name="handle">The connection handle.</param>
        /// <returns>Connection duration.</returns>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static TimeSpan GetConnectionDuration(this RasConnection handle)
        {
            try
            {
                // Any error while reading the details gives a zero duration, so callers cannot
                // tell a failure from a connection that has just started.
                return handle.GetDetails().ConnectDuration;
            }
            catch (Exception e)
            {
                Logger.WarnException("Error while obtaining RAS connection duration.", e);
                return TimeSpan.Zero;
            }
        }
    }
}
