using System.Runtime.InteropServices;
using NLog;

namespace DorlaTor.Core
{
    /// <summary>
    /// What "ipconfig" does for the program, through the Windows API.
    /// </summary>
    public static class IPConfigUtils
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        [DllImport("dnsapi.dll", EntryPoint = "DnsFlushResolverCache")]
        private static extern bool DnsFlushResolverCache();

        /// <summary>
        /// Empties the system's DNS resolver cache ("ipconfig /flushdns"); returns false when it
        /// could not be done.
        /// </summary>
        public static bool FlushDnsCache()
        {
            try
            {
                return DnsFlushResolverCache();
            }
            catch (Exception e)
            {
                Logger.Warn(e, "Failed to flush the DNS resolver cache");
                return false;
            }
        }
    }
}
