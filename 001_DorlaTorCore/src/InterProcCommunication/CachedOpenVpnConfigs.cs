/*
 * Data sent through IServiceConfigSvc.CacheOpenVpnConfigs: one user's string-keyed OpenVPN configs
 * and their update time.
 */
using System;
using System.Collections.Generic;

namespace DorlaTor.Core.InterProcCommunication
{
    public class CachedOpenVpnConfigs
    {
        public string Username { get; set; }
        public Dictionary<string, string> Configs { get; set; }
        public DateTime UpdatedAt { get; set; }
    }
}
