using System;

namespace DorlaTor.Core.Vpn
{
    [Flags]
    public enum VPNConfigFlags
    {
        None = 0
    }

    /// <summary>
    /// What every VPN config carries: the location's name, the server to dial and the
    /// credentials. Equal configs have equal fields, so a connection can tell whether it was
    /// given a new config.
    /// </summary>
    public abstract class VPNConfigBase
    {
        /// <summary>
        /// For the data contract serializer, which takes a config over WCF only with a
        /// parameterless constructor.
        /// </summary>
        protected VPNConfigBase()
        {
        }

        protected VPNConfigBase(VPNConfigFlags flags = VPNConfigFlags.None)
        {
            Flags = flags;
        }

        public VPNConfigFlags Flags { get; set; }

        public string Name { get; set; }

        public string Address { get; set; }

        public string DomainName { get; set; }

        public string VpnUsername { get; set; }

        public string Password { get; set; }

        public string L2tpSec { get; set; }

        public bool IsJ2Servers { get; set; }

        public string NetworkId { get; set; }

        public bool SplitTunnelingEnabled { get; set; }

        public virtual string Protocol => null;

        public override bool Equals(object obj)
        {
            return obj is VPNConfigBase o && o.GetType() == GetType()
                   && Flags == o.Flags && Name == o.Name && Address == o.Address && DomainName == o.DomainName
                   && VpnUsername == o.VpnUsername && Password == o.Password && L2tpSec == o.L2tpSec
                   && IsJ2Servers == o.IsJ2Servers && NetworkId == o.NetworkId
                   && SplitTunnelingEnabled == o.SplitTunnelingEnabled;
        }

        public override int GetHashCode()
        {
            var hashCode = new HashCode();
            hashCode.Add(Flags);
            hashCode.Add(Name);
            hashCode.Add(Address);
            hashCode.Add(DomainName);
            hashCode.Add(VpnUsername);
            hashCode.Add(Password);
            hashCode.Add(L2tpSec);
            hashCode.Add(IsJ2Servers);
            hashCode.Add(NetworkId);
            hashCode.Add(SplitTunnelingEnabled);
            return hashCode.ToHashCode();
        }
    }
}
