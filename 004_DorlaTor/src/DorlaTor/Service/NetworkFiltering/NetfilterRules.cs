/*
 * Keeps an ordered list of filtering rules and decides whether a TCP connection or an outgoing UDP
 * datagram is blocked. ShouldBlockTcp and ShouldBlockUdp walk the list from the front, and the
 * first rule whose set criteria all hold decides: Block returns true and Allow returns false. When
 * no rule matches, the traffic is allowed. Add can put a rule at the head so it takes precedence.
 * Executable paths are looked up per process id and cached until the process exits, when the
 * Exited handler removes the entry under the same lock.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using NLog;
using nfapinet;

namespace DorlaTor.Service.NetworkFiltering
{
  public class NetfilterRules
  {
    /// <summary>
    /// Maps a process id to its executable path. It is filled on the first exe-path check for a PID
    /// and emptied by OnProcessUsedInNetworkFilteringExited, and every access locks this
    /// dictionary.
    /// </summary>
    private Dictionary<uint,string> exePathByPid = new Dictionary<uint, string>();
    public static readonly Logger Logger = LogManager.GetCurrentClassLogger();
    /// <summary>
    /// Order matters: matching stops at the first rule whose criteria all hold, so earlier rules
    /// override later ones.
    /// </summary>
    private readonly List<NfRule> rules = new List<NfRule>();

    /// <summary>
    /// ToArray returns a new array, so callers can change that array without affecting the rule
    /// list.
    /// </summary>
    public NfRule[] AllRules => rules.ToArray();
    public int Count => rules.Count;

    /// <summary>
    ///   Should block traffic according to the current traffic policy.
    /// </summary>
    /// <param name="connInfo">TCP connection info.</param>
    /// <param name="matchedRule">Output: matched rule, applies to both allow and block.</param>
    /// <returns>True if the operation should be blocked.</returns>
    public bool ShouldBlockTcp(ref NF_TCP_CONN_INFO connInfo, out NfRule matchedRule)
    {
      // Stays null when no rule matches, and the method then returns false.
      matchedRule = null;

      for (int i = 0; i < rules.Count; i++)
      {
        NfRule rule = rules[i];
        //
        // Check protocol (Any, TCP)
        //
        if (rule.Protocol != 0 && rule.Protocol != NfProtocol.Tcp)
          continue;

        //
        // Check address family
        //
        if (rule.AddressFamily != 0 && connInfo.ip_family != (short) rule.AddressFamily)
          continue;

        // Set only when the rule restricts the local address. The local-port check below also
        // needs it, so a TCP rule with a local port matches only if it also sets a local address.
        IPEndPoint localEndpoint = null;

        //
        // Check local address
        //
        if (rule.LocalIpAddress != null)
        {
          if (connInfo.localAddress == null)
            continue;

          localEndpoint = NFUtil.convertToIpEndpoint(connInfo.localAddress);
          // IPAddress.Equals also compares the address family, so a 4-byte rule address never
          // equals an IPv6 endpoint.
          if (!new IPAddress(rule.LocalIpAddress).Equals(localEndpoint.Address))
            continue;
        }

        //
        // Check remote address
        //
        IPEndPoint remoteEndpoint = NFUtil.convertToIpEndpoint(connInfo.remoteAddress);
        if (rule.RemoteIpAddress != null &&
            (connInfo.remoteAddress == null || !new IPAddress(rule.RemoteIpAddress).Equals(remoteEndpoint.Address)))
          continue;

        //
        // Check remote port
        //
        if (rule.RemotePort != 0 && (connInfo.remoteAddress == null || remoteEndpoint == null ||
                                     rule.RemotePort != HostToNetworkOrder(remoteEndpoint.Port)))
          continue;

        //
        // Check local port
        //
        if (rule.LocalPort != 0 && (connInfo.localAddress == null || localEndpoint == null ||
                                    rule.LocalPort != HostToNetworkOrder(localEndpoint.Port)))
          continue;

        //
        // Check exe path (rarely used)
        //
        if (rule.ExePath != null)
        {
          // Any failure here is logged and treated as this rule not matching, so evaluation moves
          // on to the next rule. One example is GetProcessById throwing because the process is
          // gone.
          try
          {
            // This local shadows the cache field, which is reached through this.
            string exePathByPid = null;
            // The cache is shared with the process-exit handler, which runs on another thread.
            lock (this.exePathByPid)
            if (!this.exePathByPid.TryGetValue(connInfo.processId, out exePathByPid))
            {
              // On a cache miss the path is resolved once and stored. The code then subscribes to
              // the process's exit so the entry is dropped when that process ends.
              exePathByPid = NFAPI.nf_getProcessName(connInfo.processId);
              this.exePathByPid[connInfo.processId] = exePathByPid;
              Process process = Process.GetProcessById((int) connInfo.processId);
              // Process.Exited is raised only when EnableRaisingEvents is true.
              process.EnableRaisingEvents = true;
              process.Exited += OnProcessUsedInNetworkFilteringExited;
            }

            // The comparison ignores case using current-culture rules, so paths that differ only
            // in letter case match.
            if (!rule.ExePath.Equals(exePathByPid, StringComparison.CurrentCultureIgnoreCase))
              continue;
          }
          catch (Exception ex)
          {
            Logger.Warn(ex, "Failed to check process by exe path - proceeding as if the rule did not match.");
            continue;
          }
        }


        //
        // Check remote address against subnet mask (full subnets only)
        //
        if (rule.RemoteIpMask != null &&
            (connInfo.remoteAddress == null || remoteEndpoint == null ||
             !MatchIpByMask(remoteEndpoint.Address.GetAddressBytes(), rule.RemoteIpMask)))
          continue;

        //
        // Check remote address against subnet network
        //
        if (rule.RemoteIpSubnets != null && (connInfo.remoteAddress == null || remoteEndpoint == null ||
                                             !BelongsToAnySubnet(remoteEndpoint.Address, rule.RemoteIpSubnets)))
          continue;

        // The first full match wins. An Allow rule returns false here, and later Block rules are
        // never consulted.
        matchedRule = rule;
        return rule.Action == NfRuleAction.Block;
      }

      //
      // No rule matches. Allow traffic.
      //
      return false;
    }

    /// <summary>
    /// True when any subnet contains the address, so a rule with an empty RemoteIpSubnets array
    /// never matches.
    /// </summary>
    private bool BelongsToAnySubnet(IPAddress address, IpNetwork[] subnets) =>
      subnets.Any(subnet => BelongsToSubnet(address, subnet));

    /// <summary>
    /// Tests whether the first Cidr bits of the address equal those of the subnet. Addresses of
    /// different families never match, and families other than IPv4 and IPv6 return false.
    /// </summary>
    protected virtual bool BelongsToSubnet(IPAddress address, IpNetwork subnet)
    {
      if (address.AddressFamily != subnet.IP.AddressFamily)
        return false;

      if (address.AddressFamily == AddressFamily.InterNetwork)
      {
        var subnetAddr = BitConverter.ToUInt32(subnet.IP.GetAddressBytes().Reverse().ToArray(), 0);
        var address1 = BitConverter.ToUInt32(address.GetAddressBytes().Reverse().ToArray(), 0);
        var mask = subnet.Cidr == 0 ? 0u : uint.MaxValue << (32 - subnet.Cidr);
        return (subnetAddr & mask) == (address1 & mask);
      }

      if (address.AddressFamily == AddressFamily.InterNetworkV6)
      {
        var addressBits = new System.Collections.BitArray(subnet.IP.GetAddressBytes());
        var maskBits = new System.Collections.BitArray(address.GetAddressBytes());

        if (addressBits.Length != maskBits.Length)
        {
          throw new ArgumentException("Length of IP Address and Subnet Mask do not match.");
        }

        // Compares the prefix one bit at a time. For example, prefix bit 9 maps to BitArray index
        // 8 + 7 - 1 = 14, the second-highest bit of byte 1.
        for (var i = 0; i < subnet.Cidr; i++)
        {
          // BitArray holds each byte's lowest bit first; the prefix runs from the highest.
          var bit = i / 8 * 8 + 7 - i % 8;
          if (maskBits[bit] != addressBits[bit])
          {
            return false;
          }
        }

        return true;
      }

      return false;
    }

    /// <summary>
    /// Matches when the address has every bit that is set in the mask, compared byte by byte. Mask
    /// byte 10 (1010b) accepts 11 (1011b) because 11 &amp; 10 = 10, but rejects 9 (1001b) because 9
    /// &amp; 10 = 8. Only the first mask.Length bytes are compared.
    /// </summary>
    private bool MatchIpByMask(byte[] ipAddress, byte[] mask)
    {
      for (int i = 0; i < mask.Length; i++)
      {
        if ((mask[i] & ipAddress[i]) != mask[i])
          return false;
      }

      return true;
    }

    /// <summary>
    /// Unsubscribes, logs the cached path if there is one, and removes the entry so a later process
    /// with the same PID gets a fresh lookup.
    /// </summary>
    private void OnProcessUsedInNetworkFilteringExited(object sender, EventArgs e)
    {
      var process = (Process) sender;
      process.Exited -= OnProcessUsedInNetworkFilteringExited;
      lock (exePathByPid)
      {
        if (!exePathByPid.TryGetValue((uint) process.Id, out string exePath))
        {
          exePath = "<unknown name>";
        }
        Logger.Info($"Process referenced in one of the netwrok filtering rules has exited: {process.Id} {exePath}");
        exePathByPid.Remove((uint) process.Id);
      }
    }

    /// <summary>
    ///   Should block traffic according to the current traffic policy.
    /// </summary>
    /// <param name="localAddress">Local address.</param>
    /// <param name="remoteAddress">Remote address.</param>
    /// <param name="matchedRule">Output: matched rule, applies to both allow and block.</param>
    /// <returns>True if the operation should be blocked.</returns>
    public bool ShouldBlockUdp(IPEndPoint localAddress, IPEndPoint remoteAddress, out NfRule matchedRule)
    {
      matchedRule = null;

      // Uses the same first-match walk as ShouldBlockTcp, but without the address-family, exe-path
      // or subnet checks, and it compares addresses as raw bytes.
      for (int i = 0; i < rules.Count; i++)
      {
        NfRule rule = rules[i];

        //
        // Check protocol (Any, UDP)
        //
        if (rule.Protocol != 0 && rule.Protocol != NfProtocol.Udp)
          continue;

        //
        // Check local address
        //
        if (rule.LocalIpAddress != null)
        {
          if (localAddress?.Address == null || !localAddress.Address.GetAddressBytes().SequenceEqual(rule.LocalIpAddress))
            continue;
        }

        //
        // Check local port
        //
        if (rule.LocalPort != 0 && localAddress != null && rule.LocalPort != HostToNetworkOrder(localAddress.Port))
          continue;

        //
        // Check remote address
        //
        if (rule.RemoteIpAddress != null)
        {
          // The address checks fail when the endpoint is missing, but the port checks are skipped
          // for a null endpoint. So a rule with only ports still matches when the local endpoint
          // is unknown.
          if (remoteAddress?.Address == null ||
              !remoteAddress.Address.GetAddressBytes().SequenceEqual(rule.RemoteIpAddress))
            continue;
        }

        //
        // Check remote port
        //
        if (rule.RemotePort != 0 && remoteAddress != null && rule.RemotePort != HostToNetworkOrder(remoteAddress.Port))
          continue;

        matchedRule = rule;
        return rule.Action == NfRuleAction.Block;
      }

      //
      // No rule matches. Allow traffic.
      //
      return false;
    }

    /// <summary>
    /// Always reports success. With addToHead the rule goes to index 0 and is evaluated before all
    /// existing rules.
    /// </summary>
    internal NF_STATUS Add(NfRule rule, bool addToHead)
    {
      if (addToHead)
        rules.Insert(0, rule);
      else
        rules.Add(rule);
      return NF_STATUS.NF_STATUS_SUCCESS;
    }

    /// <summary>
    /// Returns the number of rules removed.
    /// </summary>
    public int RemoveAll(Predicate<NfRule> match)
    {
      return rules.RemoveAll(match);
    }

    public void Clear()
    {
      rules.Clear();
    }

    /// <summary>
    /// Rule ports are kept in network byte order, so endpoint ports are swapped before the
    /// comparison. On a little-endian host, port 443 (0x01BB) becomes 0xBB01, which is 47873. The
    /// casts keep only the low 16 bits.
    /// </summary>
    private ushort HostToNetworkOrder(int port)
    {
      return (ushort) IPAddress.HostToNetworkOrder((short) port);
    }
  }
}
