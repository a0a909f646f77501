using System;
using System.Drawing;

namespace DorlaTor.Core.WebApiInterface
{
    /// <summary>
    /// One VPN location as the web API describes it.
    /// </summary>
    public interface IVpnConfig
    {
        string Id { get; }
        string FlagObjId { get; }
        PointF? FlagPosition { get; }
        string Name { get; }
        string Ikev2Dns { get; }
        string DnsPrefix { get; }
        string Dns { get; }
        string AlternateDns { get; }
        WebApiFile Flag { get; }
        string L2tpSharedKey { get; }
        string OpenVpnConfig { get; }
        DateTime? UpdatedAt { get; }
        bool IsJ2Servers { get; }
    }
}
