/*
 * Shared string constants: a workspace name and two value names for update state.
 */
namespace DorlaTor.Core.Misc
{
    public static class Constants
    {
        public static readonly string StaticWorkspace = "workspace";
        public static readonly string DownloadedUpdateVersionRegVal = "DownloadedUpdateVersion";
        public static readonly string AutomaticUpdatesRegVal = "AutomaticUpdates";
    }
}
