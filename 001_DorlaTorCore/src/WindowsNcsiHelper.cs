/*
 * Reads the probe host names and the expected DNS answer that Windows connectivity detection uses,
 * from the NlaSvc Internet parameters in the registry, falling back to built-in defaults.
 */
using Microsoft.Win32;
using System;

namespace DorlaTor.Core
{
    public class WindowsNcsiHelper
    {
        // Documentation in https://docs.microsoft.com/en-us/windows/win32/http/ncsi-getting-started

        const string NCSI_REGISTRY_KEY = "SYSTEM\\CurrentControlSet\\Services\\NlaSvc\\Parameters\\Internet";
        const string NCSI_WEB_PROBE_NAME = "ActiveWebProbeHost";
        const string NCSI_DNS_PROBE_NAME = "ActiveDnsProbeHost";
        const string NCSI_DNS_PROBE_CONTENT_NAME = "ActiveDnsProbeContent";

        const string DEFAULT_WEB_PROBE_VALUE = "www.msftncsi.com";
        const string DEFAULT_DNS_PROBE_VALUE = "dns.msftncsi.com";
        const string DEFAULT_DNS_PROBE_CONTENT = "131.107.255.255";

        /// <summary>
        /// Any exception from the registry read, or from ToString on its result, makes the method
        /// return the default, so callers get a fallback string rather than an exception.
        /// </summary>
        public static string GetWebProbeHost()
        {
            try
            {
                return RegistryManager.GetValue(NCSI_REGISTRY_KEY, NCSI_WEB_PROBE_NAME).ToString();
            }
            catch (Exception)
            {
                return DEFAULT_WEB_PROBE_VALUE;
            }
        }

        public static string GetDnsProbeHost()
        {
           try
            {
                return RegistryManager.GetValue(NCSI_REGISTRY_KEY, NCSI_DNS_PROBE_NAME).ToString();
            }
            catch (Exception)
            {
                return DEFAULT_DNS_PROBE_VALUE;
            }
        }

        /// <summary>
        /// Follows the same fallback rule as the two getters above; the value is the address the
        /// DNS probe host is expected to resolve to.
        /// </summary>
        public static string GetDnsProbeContent()
        {
            try
            {
                return RegistryManager.GetValue(NCSI_REGISTRY_KEY, NCSI_DNS_PROBE_CONTENT_NAME).ToString();
            }
            catch (Exception)
            {
                return DEFAULT_DNS_PROBE_CONTENT;
            }
        }
    }
}
