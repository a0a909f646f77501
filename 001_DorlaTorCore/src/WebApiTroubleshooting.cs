/*
 * Sends file metadata to the troubleshooting service by POSTing it over HTTPS to the v2 endpoint.
 * The base class's SendRequest does the request, and its result is cast to the typed reply.
 */
using DorlaTor.Core.Services;
using DorlaTor.Core.WebApiInterface;
using System;

namespace DorlaTor.Core
{
    public class WebApiTroubleshooting : WebApiClientBase
    {
        public const string TroubleshootingWebHost = "troubleshooting-api.example";

        public TroubleshootingResponse PostFileMeta(TroubleshootingFileMeta meta)
        {
            return (TroubleshootingResponse)SendRequest<TroubleshootingResponse>(
                new Uri($"https://{TroubleshootingWebHost}/v2/tickets"),
                "POST",
                meta);
        }
    }
}
