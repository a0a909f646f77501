/*
 * Holds the criteria and action of one filtering rule. Null addresses, masks, subnets or exe path,
 * and zero ports, protocol or family, mean any value; ports are in network byte order.
 */
namespace DorlaTor.Service.NetworkFiltering
{
  public class NfRule
  {
    public NfRuleAction Action { get; set; }

    public NfAddressFamily AddressFamily { get; set; }

    public byte[] LocalIpAddress { get; set; }

    public byte[] RemoteIpAddress { get; set; }

    public byte[] RemoteIpMask { get; set; }

    public IpNetwork[] RemoteIpSubnets { get; set; }

    public NfProtocol Protocol { get; set; }

    public ushort LocalPort { get; set; }

    public ushort RemotePort { get; set; }

    public string ExePath { get; set; }

    public string RulesGroup { get; set; }
  }
}
