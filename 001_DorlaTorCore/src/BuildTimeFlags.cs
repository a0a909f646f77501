namespace DorlaTor.Core
{
    /// <summary>
    /// Build-time feature flags.
    /// </summary>
    public static class BuildTimeFlags
    {
        /// <summary>
        /// Fixed at false, so any check on it always sees the feature as off.
        /// </summary>
        public static bool AllowToStopService => false;
    }
}
