/*
 * Describes a trusted wired network by name, subnet and MAC address, serialized with
 * Newtonsoft.Json, and defines when two such settings count as the same.
 */
using System;

namespace DorlaTor.Core
{
    [Serializable]
    public class TrustedWiredNetworkSetting
    {
        [Newtonsoft.Json.JsonProperty("name")]
        public string Name { get; set; }
        [Newtonsoft.Json.JsonProperty("subnet")]
        public string Subnet { get; set; }
        [Newtonsoft.Json.JsonProperty("macAddress")]
        public string MacAddress { get; set; }
        [Newtonsoft.Json.JsonProperty("Enabled")]
        public bool Enabled { get; set; }
        [Newtonsoft.Json.JsonProperty("swgEnabled")]
        public bool SwgEnabled { get; set; }

        public override string ToString()
        {
            return $"Name: {Name}, SubNet: {Subnet}, MAC: {MacAddress}, Enabled: {Enabled}, SwgEnabled: {SwgEnabled}";
        }

        /// <summary>
        /// Equality ignores Name and Subnet: both flags must match, then MAC addresses are compared
        /// ordinal ignoring case, so "AA-BB" equals "aa-bb"; two null MACs are equal, one null MAC
        /// is not, and any other object type gives false.
        /// </summary>
        public override bool Equals(object obj)
        { 
            if (obj == null)
                return false;

            if (obj is TrustedWiredNetworkSetting other)
            {
                if (Enabled != other.Enabled || SwgEnabled != other.SwgEnabled)
                    return false;

                if (MacAddress != null && other.MacAddress != null)
                    return MacAddress.Equals(other.MacAddress, StringComparison.OrdinalIgnoreCase);
                else if (MacAddress == null && other.MacAddress == null)
                    return true;
            }
                return false;
        }
    }
}
