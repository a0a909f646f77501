/*
 * Formats native NF_RULE structures and NfRule objects as single log lines. Unset addresses and
 * ports print as Any, and ports are swapped back from network to host order. A missing group, mask
 * or exe path prints as a placeholder.
 */
using System.Net;
using System.Net.Sockets;
using nfapinet;

namespace DorlaTor.Service.NetworkFiltering
{
  public static class NfApiExtensions
  {
    public static string Stringify(this NF_RULE rule) =>
      $"{(NF_FILTERING_FLAG) rule.filteringFlag} {(rule.protocol == 0 ? "All" : ((ProtocolType) rule.protocol).ToString())} {(AddressFamily) rule.ip_family} locIp:{(rule.localIpAddress != null ? new IPAddress(rule.localIpAddress).ToString() : "Any")}:{((rule.localPort == 0) ? "Any" : IPAddress.NetworkToHostOrder((short) rule.localPort).ToString())} remIp:{(rule.remoteIpAddress != null ? new IPAddress(rule.remoteIpAddress).ToString() : "Any")}:{((rule.remotePort == 0) ? "Any" : IPAddress.NetworkToHostOrder((short) rule.remotePort).ToString())}";

    public static string Stringify(this NfRule rule) =>
      $"({(rule.RulesGroup ?? "no group")}) {rule.Action} {((int) rule.Protocol == (int) NfProtocol.Unspecified ? "All" : rule.Protocol.ToString())} {rule.AddressFamily} locIp:{(rule.LocalIpAddress != null ? new IPAddress(rule.LocalIpAddress).ToString() : "Any")}:{((rule.LocalPort == 0) ? "Any" : IPAddress.NetworkToHostOrder((short) rule.LocalPort).ToString())} remIp:{(rule.RemoteIpAddress != null ? new IPAddress(rule.RemoteIpAddress).ToString() : "Any")}:{((rule.RemotePort == 0) ? "Any" : IPAddress.NetworkToHostOrder((short) rule.RemotePort).ToString())} remIpMask:{RemoteIpMaskToString(rule)} exe:{(rule.ExePath ?? "None")}";

    /// <summary>
    /// Pads a short mask with zero bytes to the family's address length so IPAddress accepts it;
    /// for example, IPv4 mask {255, 255} prints 255.255.0.0. Array.Resize allocates a new array, so
    /// the rule's own mask is unchanged. Without an address family the length is unknown, so the
    /// method prints ???.
    /// </summary>
    private static string RemoteIpMaskToString(NfRule rule)
    {
      if (rule.RemoteIpMask == null)
        return "None";

      if (rule.AddressFamily == NfAddressFamily.Unspecified)
        return "???";

      int size = rule.AddressFamily == NfAddressFamily.InterNetwork ? 4 : 16;
      var maskBytes = rule.RemoteIpMask;
      if (rule.RemoteIpMask.Length < size)
        System.Array.Resize(ref maskBytes, size);

      return new IPAddress(maskBytes).ToString();
    }
  }
}
