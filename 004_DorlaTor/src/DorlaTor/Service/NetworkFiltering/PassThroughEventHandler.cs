/*
 * Receives filtering-driver callbacks and forwards traffic unchanged unless NetfilterRules blocks
 * it. A TCP connection is checked when tcpConnected fires and is closed if a rule blocks it. Each
 * outgoing UDP datagram is checked in udpSend and is posted only when it is allowed. udpCreated
 * records each UDP socket's local endpoint by id so udpSend can match local-address rules, and
 * udpClosed removes that record. Received TCP and UDP data is posted back without any rule check.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Reflection;
using System.Runtime.InteropServices;
using NLog;
using nfapinet;

namespace DorlaTor.Service.NetworkFiltering
{
  [Obfuscation(Exclude = true)]
  public class PassThroughEventHandler : NF_EventHandler
  {
    public static readonly Logger Logger = LogManager.GetLogger("netfilter.access");
    private readonly NetfilterRules _rules;
    /// <summary>
    /// Stores the local endpoint for each UDP socket id from udpCreated until udpClosed. A datagram
    /// on an unknown id is matched with a null local endpoint.
    /// </summary>
    private readonly Dictionary<ulong, IPEndPoint> localAddrByUdpId = new Dictionary<ulong, IPEndPoint>();

    public PassThroughEventHandler(NetfilterRules rules)
    {
      _rules = rules;
    }

    public void threadStart()
    {
      Logger.Info("Network filtering thread started.");
    }

    public void threadEnd()
    {
      Logger.Info("Network filtering thread stopped.");
    }

    /// <summary>
    /// Connection requests pass through untouched, and the rules are applied later in tcpConnected.
    /// </summary>
    public void tcpConnectRequest(ulong id, ref NF_TCP_CONN_INFO connInfo)
    {
    }

    public void tcpConnected(ulong id, NF_TCP_CONN_INFO connInfo)
    {
      bool block = _rules.ShouldBlockTcp(ref connInfo, out NfRule matchedRule);
      if (!block)
      {
        // Allowed connections are logged at debug level only when an explicit Allow rule matched.
        // Traffic that matched no rule appears only at trace level.
        if (matchedRule != null && Logger.IsDebugEnabled)
          Logger.Debug($"ALLOWED {GetTcpConnectionDetails(id, connInfo)} - rule: {matchedRule?.Stringify()}");

        if (Logger.IsTraceEnabled)
          Logger.Trace(GetTcpConnectionDetails(id, connInfo));

        return;
      }

      if (Logger.IsDebugEnabled)
        Logger.Debug($"BLOCKED {GetTcpConnectionDetails(id, connInfo)} - rule: {matchedRule?.Stringify()}");

      // A blocked connection is closed through the driver after it has already been established.
      NFAPI.nf_tcpClose(id);
    }

    public void tcpClosed(ulong id, NF_TCP_CONN_INFO connInfo)
    {
      // The lambda builds the message only when trace logging is enabled.
      Logger.Trace(() =>
      {
        string direction = connInfo.direction == (int) NF_DIRECTION.NF_D_IN ? "[in]" : "[out]";

        return $"TCP id={id} {direction} closed";
      });
    }

    public void tcpReceive(ulong id, byte[] buf)
    {
      // Pins the managed buffer so its address stays fixed while the native post call uses it.
      unsafe
      {
        fixed (byte* p = buf)
          NFAPI.nf_tcpPostReceive(id, (IntPtr) p, buf.Length);
      }
    }

    public void tcpReceive(ulong id, IntPtr buf, int len)
    {
      Logger.Trace(() => "TCP id=" + id + " receive len=" + len);
      // Copies the native buffer into managed memory and then posts it unchanged through the array
      // overload.
      var buffer = new byte[len];
      Marshal.Copy(buf, buffer, 0, len);
      tcpReceive(id, buffer);
    }

    public void tcpSend(ulong id, byte[] buf)
    {
      unsafe
      {
        fixed (byte* p = buf)
          NFAPI.nf_tcpPostSend(id, (IntPtr) p, buf.Length);
      }
    }

    public void tcpSend(ulong id, IntPtr buf, int len)
    {
      Logger.Trace(() => "TCP id=" + id + " send len=" + len);
      var buffer = new byte[len];
      Marshal.Copy(buf, buffer, 0, len);
      tcpSend(id, buffer);
    }

    public void tcpCanReceive(ulong id)
    {
    }

    public void tcpCanSend(ulong id)
    {
    }

    public void udpCreated(ulong id, NF_UDP_CONN_INFO connInfo)
    {
      var locAddr = NFUtil.convertToSocketAddress(connInfo.localAddress);
      var locEndpoint = NFUtil.convertToIpEndpoint(locAddr);
      Logger.Trace(() =>
      {
        string processName = NFAPI.nf_getProcessName(connInfo.processId);

        return $"UDP id={id} socket created localAddr={locEndpoint} pid={connInfo.processId} process: {processName}";
      });

      // A reused id overwrites the earlier entry.
      localAddrByUdpId[id] = locEndpoint;
    }

    public void udpConnectRequest(ulong id, ref NF_UDP_CONN_REQUEST connReq)
    {
      uint pid = connReq.processId;
      Logger.Trace(
        () => $"UDP id={id} connect request pid={pid} process: {NFAPI.nf_getProcessName(pid)}");
    }

    public void udpClosed(ulong id, NF_UDP_CONN_INFO connInfo)
    {
      Logger.Trace("UDP id=" + id + " socket closed");
      localAddrByUdpId.Remove(id);
    }

    public void udpReceive(ulong id, IntPtr remoteAddress, IntPtr buf, int len, IntPtr options, int optionsLen)
    {
      Logger.Trace(() =>
      {
        IPEndPoint remAddr = NFUtil.convertToIpEndpoint(remoteAddress);

        return $"UDP id={id} [in] len={len} <- {remAddr}";
      });
      // Incoming datagrams are always posted without a rule check.
      NFAPI.nf_udpPostReceive(id, remoteAddress, buf, len, options);
    }

    public void udpSend(ulong id, IntPtr remoteAddress, IntPtr buf, int len, IntPtr options, int optionsLen)
    {
      string msg = $"UDP id={id} [out] len={len} ";

      try
      {
        // locEndpoint stays null when udpCreated was never seen for this id.
        localAddrByUdpId.TryGetValue(id, out IPEndPoint locEndpoint);
        msg += $"{locEndpoint} -> ";
        var remEndpoint = NFUtil.convertToIpEndpoint(remoteAddress);
        msg += remEndpoint;

        bool block = _rules.ShouldBlockUdp(locEndpoint, remEndpoint, out NfRule matchedRule);
        // A blocked datagram is dropped by not calling nf_udpPostSend. An exception thrown before
        // the post is logged below and also leaves the datagram unsent.
        if (!block)
        {
          if (matchedRule != null)
            Logger.Debug(() => $"ALLOWED {msg} - rule: {matchedRule?.Stringify()}");
          else
            Logger.Trace(msg);

          NFAPI.nf_udpPostSend(id, remoteAddress, buf, len, options);
        }
        else
          Logger.Debug(() => $"BLOCKED {msg} - rule: {matchedRule?.Stringify()}");
      }
      catch (System.Exception e)
      {
        Logger.Warn(e, "Failed to analyse outgoing UDP datagram: " + msg);
      }
    }

    public void udpCanReceive(ulong id)
    {
    }

    public void udpCanSend(ulong id)
    {
    }

    /// <summary>
    /// If the process-name lookup or the address conversion throws, the line falls back to question
    /// marks with only the id, direction and pid.
    /// </summary>
    private static string GetTcpConnectionDetails(ulong id, NF_TCP_CONN_INFO connInfo)
    {
      string direction = connInfo.direction == (int) NF_DIRECTION.NF_D_IN ? "[in]" : "[out]";

      try
      {
        string processName = NFAPI.nf_getProcessName(connInfo.processId);
        var locEndpoint = NFUtil.convertToIpEndpoint(connInfo.localAddress);
        var remEndpoint = NFUtil.convertToIpEndpoint(connInfo.remoteAddress);

        return
          $"TCP id={id} {direction} {locEndpoint} <-> {remEndpoint} pid={connInfo.processId} process: {processName}";
      }
      catch
      {
        return $"TCP id={id} {direction} ? <-> ? pid={connInfo.processId}";
      }
    }
  }
}
