/*
 * Holds the arguments for starting a tunnel: a protocol, a configuration object and an optional
 * instance id. WireGuard keys, endpoint and address settings form the one concrete configuration
 * shown.
 */
namespace DorlaTor.Core.Ipc.Model
{
    public class StartTunnelArgs
    {
        public ProtocolType Protocol { get; set; }
        public VpnTunnelConfig Config { get; set; }
        /// <summary>
        /// Nullable, so a start request may leave the instance id out.
        /// </summary>
        public long? TunnelInstanceId { get; set; }
    }

    /// <summary>
    /// Abstract with a protected constructor, so Config holds either a subclass instance or null.
    /// </summary>
    public abstract class VpnTunnelConfig { protected VpnTunnelConfig() { } }

    public class WireGuardTunnelConfig : VpnTunnelConfig
    {
        public string PrivateKey { get; set; }
        public string PublicKey { get; set; }
        public string PresharedKey { get; set; }
        public string Endpoint { get; set; }
        public string AllowedIps { get; set; }
        public string Address { get; set; }
        public string Dns { get; set; }
    }
}
