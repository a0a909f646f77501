/*
 * Lazily yields all public configs followed by all private ones; neither collection is touched
 * until enumeration reaches it.
 */
using System.Collections.Generic;

namespace DorlaTor.Core.WebApiInterface
{
    public static class VpnConfigsExtension
    {
        public static IEnumerable<IVpnConfig> AllConfigs(this IVpnConfigs configs)
        {
            foreach (var config in configs.Public)
            {
                yield return config;
            }
            foreach (var config in configs.Private)
            {
                yield return config;
            }
        }
    }
}
