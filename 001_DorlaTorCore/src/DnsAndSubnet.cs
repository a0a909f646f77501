using System.Net;
using DorlaTor.Core;

namespace DorlaTor.Core;

/// <summary>
/// A class for check DNS is available. 
/// </summary>
[System.Reflection.Obfuscation(Exclude = true)]
public class DnsAndSubnet
{
    public IPAddress DnsIp;
    public bool IsDnsAndUserInSameSubnet;

    public DnsAndSubnet(IPAddress dnsIp, bool isDnsAndUserInSameSubnet)
    {
        DnsIp = dnsIp;
        IsDnsAndUserInSameSubnet = isDnsAndUserInSameSubnet;
    }
}
