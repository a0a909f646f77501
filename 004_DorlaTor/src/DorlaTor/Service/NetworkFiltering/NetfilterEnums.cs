/*
 * Rule action, protocol and address family values; zero means any, and the other values are IP
 * protocol numbers and Windows address family codes.
 */
using System.Reflection;

namespace DorlaTor.Service.NetworkFiltering
{
  [Obfuscation(Exclude = true)]
  public enum NfRuleAction
  {
    Allow,
    Block
  }

  [Obfuscation(Exclude = true)]
  public enum NfProtocol
  {
    Unspecified = 0,
    Tcp = 6,
    Udp = 17
  }

  public enum NfAddressFamily
  {
    Unspecified = 0,
    InterNetwork = 2, // IPv4
    InterNetworkV6 = 23 // IPv6
  }
}
