/*
 * Holds constant string keys in one class; apart from NotifyIcon, each key comes in a Win7 and a
 * Win8 variant.
 */
namespace DorlaTor
{
    public class ResKeys
    {
        public const string NotifyIcon = "NotifyIcon";
        public const string SecuredWifiWin7 = "SecuredWifiBaloonWin7";
        public const string UnsecuredWifiWin7 = "UnsecuredWifiBaloonWin7";
        public const string SecuredWifiWin8 = "SecuredWifiBaloonWin8";
        public const string UnsecuredWifiWin8 = "UnsecuredWifiBaloonWin8";
        /// <summary>
        /// The key strings differ from the constant names, so lookups should use the constant and
        /// not its name.
        /// </summary>
        public const string ConnectionDroppedWarnWin7 = "ConnectionDroppedWarBaloonWin7";
        public const string ConnectionDroppedWarnWin8 = "ConnectionDroppedWarBaloonWin8";

    }

}
