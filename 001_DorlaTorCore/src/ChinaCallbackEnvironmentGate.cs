using DorlaTor.Constants;

namespace DorlaTor.Core
{
    /// <summary>
    /// Callback-driven environment-adoption policy for the China deployment.
    /// </summary>
    public static class ChinaCallbackEnvironmentGate
    {
        /// <summary>
        /// Decide whether a callback-supplied environment should replace the
        /// currently-active one.
        ///
        /// Returns <c>true</c> only when every guard passes:
        /// <list type="number">
        /// <item>The callback host is non-null / non-empty.</item>
        /// <item>The host is a recognised environment.</item>
        /// <item>The callback host differs from the current environment
        ///       (case-insensitive).</item>
        /// <item>The current environment is <b>not</b> the China environment; the
        ///       callback host is <b>not</b> the China environment.</item>
        /// </list>
        /// The last two checks are the policy boundary — they prevent any
        /// callback from moving the app <em>into</em> the China environment
        /// and, from the China environment, prevent any callback from moving
        /// it out.
        /// </summary>
        public static bool ShouldAdopt(string callbackHost, string currentEnvironment)
        {
            // Checks run in order and the first one that fails returns false. Empty or invalid
            // hosts are rejected before any comparison.
            if (string.IsNullOrEmpty(callbackHost))
            {
                return false;
            }

            if (!ConfigurationManager.IsEnvironmentValid(callbackHost))
            {
                return false;
            }

            // A host that matches the current environment, ignoring case, is no change, so there
            // is nothing to adopt.
            if (System.String.Equals(callbackHost, currentEnvironment, System.StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            // The China checks apply in both directions: a switch is refused when the current
            // environment is China and when the callback host is China.
            if (ConfigurationManager.IsChinaEnvironment(currentEnvironment))
            {
                return false;
            }

            if (ConfigurationManager.IsChinaEnvironment(callbackHost))
            {
                return false;
            }

            return true;
        }
    }
}
