using System;

namespace DorlaTor.Core.Misc
{
    /// <summary>
    /// The lowest version a downgrade may go to. The tree sets no minimum, so every target
    /// counts.
    /// </summary>
    public static class DowngradeConstants
    {
        public static readonly Version MIN_DOWNGRADE_TARGET_VERSION = new Version(0, 0);
    }
}
