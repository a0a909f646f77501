/*
 * Cache of per-user VPN configs. Callers supply an enumerator so that the cache can read
 * IVpnConfig items out of any user-specific container; the cache can also report staleness and
 * refresh flag images.
 */
using System;
using System.Collections.Generic;

namespace DorlaTor.Core.WebApiInterface
{
    public interface IVpnConfigsCache
    {
        bool IsCacheStale();
        void UpdateCachedConfigs<TVpnConfigs>(TVpnConfigs configs, Func<TVpnConfigs, IEnumerable<IVpnConfig>> enumerateVpnConfigs) where TVpnConfigs : IUserSpecific;
        TVpnConfigs GetCachedConfigs<TVpnConfigs>() where TVpnConfigs : IUserSpecific;
        void UpdateCachedFlagsImages(IEnumerable<IVpnConfig> configs);
    }
}
