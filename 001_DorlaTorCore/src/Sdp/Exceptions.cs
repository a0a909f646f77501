/*
 * Exception types and a failure record for the SDP channel; the event-based exceptions carry the
 * SDP Message that caused them, so callers can inspect its code and content.
 */
using DorlaTor.Core.EventReporters;
using DorlaTor.Core.Sdp.Models;
using DorlaTor.Core.Utils;
using System;
using System.Net;

namespace DorlaTor.Core.Sdp
{
    public class SdpChannelCertRegException : System.Exception
    {
        public System.Net.HttpStatusCode? HttpStatus { get; }

        /// <summary>
        /// HttpStatus is set only when the inner exception is an HttpClientException; for any other
        /// cause it stays null.
        /// </summary>
        public SdpChannelCertRegException(System.Exception inner) : base("Failed to register device certificate.", inner)
        {
            if (inner is WebApiInterface.HttpClientException httpEx)
                HttpStatus = httpEx.HttpStatus;
        }
    }

    public class SdpChannelDiedException : System.Exception
    {
        public SdpChannelDiedException(string message, System.Exception inner) : base(message, inner)
        {
        }
    }

    /// <summary>
    /// Derives from SdpChannelEventException, so a catch on that base also catches channel errors
    /// and session timeouts.
    /// </summary>
    public class SdpChannelErrorException : SdpChannelEventException
    {
        public SdpChannelErrorException(Message eventMessage) : base(eventMessage)
        {
        }
    }
    public class SdpChannelEventException : System.Exception
    {
        public Message EventMessage { get; }

        /// <summary>
        /// The text is the event code and its ContentString joined by one space.
        /// </summary>
        public SdpChannelEventException(Message eventMessage) : base($"{eventMessage.Code} {eventMessage.ContentString}")
        {
            EventMessage = eventMessage;
        }
    }

    public class SdpChannelServerCertificateException : System.Exception
    {
        public SdpChannelServerCertificateException(string message, System.Exception e) : base(message, e)
        {
        }
    }

    /// <summary>
    /// A record, so two failures with equal Error and HostAddress compare equal.
    /// </summary>
    public sealed record SdpConnectFailure(SdpError Error, string HostAddress);

    public class SdpServiceNotFoundException : System.Exception
    {
        public SdpServiceNotFoundException(string msg) : base(msg)
        {
        }
    }

    public class SdpSessionTimeoutException : SdpChannelEventException
    {
        public SdpSessionTimeoutException(Message eventMessage) : base(eventMessage)
        {
        }
    }
}
