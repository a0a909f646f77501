/*
 * Gives NfRule value equality over every property, used by Netfilter to match rules for removal.
 * Strings compare ordinally, and byte and subnet arrays compare element by element, with null
 * equal only to null. The hash mixes the same properties, so two rules that compare equal also
 * hash equal.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace DorlaTor.Service.NetworkFiltering
{
    internal sealed class NfRuleAllPropsComparer : IEqualityComparer<NfRule>
    {
        public bool Equals(NfRule x, NfRule y)
        {
            if (ReferenceEquals(x, y)) return true;
            if (ReferenceEquals(x, null)) return false;
            if (ReferenceEquals(y, null)) return false;
            // Exact runtime type must match, so a subclass instance never equals a base NfRule
            // with the same values.
            if (x.GetType() != y.GetType()) return false;

            return
                x.Action == y.Action
                && x.AddressFamily == y.AddressFamily
                && x.Protocol == y.Protocol
                && x.LocalPort == y.LocalPort
                && x.RemotePort == y.RemotePort
                && string.Equals(x.RulesGroup, y.RulesGroup)
                && string.Equals(x.ExePath, y.ExePath)
                && SequenceEqual(x.LocalIpAddress, y.LocalIpAddress)
                && SequenceEqual(x.RemoteIpAddress, y.RemoteIpAddress)
                && SequenceEqual(x.RemoteIpMask, y.RemoteIpMask)
                && SequenceEqual(x.RemoteIpSubnets, y.RemoteIpSubnets);
        }

        public int GetHashCode(NfRule obj)
        {
            unchecked
            {
                // Each step multiplies the running hash by 397 and XORs in the next property;
                // unchecked lets it wrap on overflow.
                var hashCode = (int)obj.Action * 397 ^ (int)obj.AddressFamily;
                hashCode = (hashCode * 397) ^ ArrayHashCode(obj.LocalIpAddress);
                hashCode = (hashCode * 397) ^ ArrayHashCode(obj.RemoteIpAddress);
                hashCode = (hashCode * 397) ^ ArrayHashCode(obj.RemoteIpMask);
                hashCode = ((hashCode * 397 ^ (int)obj.Protocol) * 397 ^ obj.LocalPort.GetHashCode()) * 397 ^ obj.RemotePort.GetHashCode();
                hashCode = (hashCode * 397) ^ (obj.ExePath != null ? obj.ExePath.GetHashCode() : 0);
                hashCode = (hashCode * 397) ^ (obj.RulesGroup != null ? obj.RulesGroup.GetHashCode() : 0);
                hashCode = (hashCode * 397) ^ ArrayHashCode(obj.RemoteIpSubnets);
                return hashCode;
            }
        }

        /// <summary>
        /// A null array hashes to 0 and an empty one to 17, matching SequenceEqual, which treats
        /// null and empty as different.
        /// </summary>
        private static int ArrayHashCode<T>(T[] array)
        {
            if (array == null) return 0;
            unchecked
            {
                var hash = 17;
                foreach (var item in array)
                    hash = hash * 31 + EqualityComparer<T>.Default.GetHashCode(item);
                return hash;
            }
        }

        /// <summary>
        /// Two nulls are equal; one null and one non-null, even empty, are not.
        /// </summary>
        private static bool SequenceEqual<T>(T[] x, T[] y)
        {
            if (x == null && y == null) return true;
            return x != null && y != null && x.SequenceEqual(y);
        }
    }
}
