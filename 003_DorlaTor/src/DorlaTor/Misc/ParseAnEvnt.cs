/*
 * Holds two read-only string keys, each with a "win." prefix.
 */
namespace DorlaTor.Misc
{
    public static class ParseAnEvnt
    {
        public static readonly string ProxiesDetected = "win.ProxiesDetected";
        public static readonly string DotNetVersions = "win.DotNetVersions";
    }
}
