/*
 * Chooses the transport for an SDP connection from the URI's scheme. "wss" gives a
 * WebsocketSession and "tcp" gives a TlsSession, each built from the URI's host and port plus the
 * given certificates. Any other scheme throws ArgumentException.
 */
using System;
using Newtonsoft.Json;
using NLog;
using DorlaTor.Core;
using DorlaTor.Core.Extensions;
using DorlaTor.Core.Sdp;
using DorlaTor.Core.Sdp.Channels;
using DorlaTor.Core.Sdp.Models;
using DorlaTor.Core.Sdp.RPC;
using DorlaTor.Core.Sdp.Services;
using DorlaTor.Core.Sdp.Transport;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using static DorlaTor.Core.Sdp.Models.ChannelConnection;
using Datagram = DorlaTor.Core.Sdp.Packet.Datagram;

#nullable enable
namespace DorlaTor.Core.Sdp.Transport
{
    public class TransportSessionFactory
    {
        private static readonly NLog.Logger Logger = NLog.LogManager.GetCurrentClassLogger();

        public static TransportSession CreateSession(Uri uri, X509Certificate2Collection certificates)
        {
            // A relative URI is read as a bare host and port and given the tcp scheme, so it
            // becomes a TlsSession.
            if (!uri.IsAbsoluteUri)
            {
                uri = new Uri($"tcp://{uri}");
            }

            var scheme = uri.Scheme;
            // Scheme matching ignores case, so "WSS" or "Tcp" also work.
            if (scheme.Equals("wss", StringComparison.InvariantCultureIgnoreCase))
            {
                var websocket = new WebsocketSession(certificates, uri.Host, uri.Port);
                Logger.Trace("SdpSTEP Websocket Session Created");
                return websocket;
            }
            else if (scheme.Equals("tcp", StringComparison.InvariantCultureIgnoreCase))
            {
                var tlsSession = new TlsSession(certificates, uri.Host, uri.Port);
                Logger.Trace("SdpSTEP Tls Session Created");
                return tlsSession;
            }

            throw new ArgumentException("Unsupported uri scheme " + uri.Scheme);
        }
    }
}
