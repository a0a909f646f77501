/*
 * Extends the base VPN config with IKEv2 split tunneling settings and makes equality and hashing
 * cover them in addition to the base fields.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using DorlaTor.Core.Misc;
using DorlaTor.Core.Vpn;

namespace DorlaTor.Core.WebApiInterface
{
    [Obfuscation(Exclude = true)]
    public class RasVPNConfig : VPNConfigBase
    {
        public bool Ikev2SplitTunnelingEnabled { get; set; }

        public string[] Ikev2TunnelDestinations { get; set; }


        public override bool Equals(object obj)
        {
            // The base comparison must pass first, and then obj must also be a RasVPNConfig.
            if (base.Equals(obj))
            {
                var arg = obj as RasVPNConfig;
                if (arg != null)
                {
                    return Equals(arg);
                }
            }

            return false;
        }

        public override int GetHashCode()
        {
            var hashCode = new HashCode();
            hashCode.Add(base.GetHashCode());
            hashCode.Add(Ikev2SplitTunnelingEnabled);
            // After the base hash and the flag, destinations are hashed through MultiSetComparer
            // with invariant-culture string comparison.
            hashCode.Add<IEnumerable<string>>(Ikev2TunnelDestinations, new MultiSetComparer<string>(StringComparer.InvariantCulture));

            return hashCode.ToHashCode();
        }


        private bool Equals(RasVPNConfig obj)
        {
            var result = Ikev2SplitTunnelingEnabled == obj.Ikev2SplitTunnelingEnabled;
            if (result)
            {
                if (Ikev2TunnelDestinations != null && obj.Ikev2TunnelDestinations != null)
                {
                    // Destinations compare element by element in order, e.g. ["a","b"] differs
                    // from ["b","a"], and two null arrays are equal while one null is not.
                    result = Ikev2TunnelDestinations.SequenceEqual(obj.Ikev2TunnelDestinations);
                }
                else
                {
                    result = Ikev2TunnelDestinations == null && obj.Ikev2TunnelDestinations == null;
                }
            }

            return result;
        }
    }
}
