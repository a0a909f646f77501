/*
 * Forwards analytics reporting commands to the service over gRPC. The start and stop calls block
 * and swallow failures through GrpcClient.Invoke, while ReportEvent does not wait.
 */
using System;
using NLog;
using DorlaTor.Core.InterProcessCommunication;
using DorlaTor.Core.Ipc.Client;
using DorlaTor.Core.Ipc.Service;

namespace DorlaTor.Core.Snowplow
{
    public static class SnowplowReporter
    {
        public static void StartReporting()
        {
            GrpcClient.Invoke<ISnowplowSvc, Nil>(svc => svc.StartReporting());
        }

        public static void FlushAndStopReporting()
        {
            GrpcClient.Invoke<ISnowplowSvc, Nil>(svc => svc.FlushAndStopReporting());
        }

        public static void StopReporting()
        {
            GrpcClient.Invoke<ISnowplowSvc, Nil>(svc => svc.StopReporting());
        }

        public static void ReportEvent(SnowplowEvent evt)
        {
            // Fire-and-forget: the continuation logs at Info on every completion, passing the
            // exception, or null on success.
            GrpcClient.InvokeAsync<ISnowplowSvc, Nil>(svc => svc.ReportEvent(evt))
                .ResponseAsync.ContinueWith(t => LogManager.GetCurrentClassLogger().Info<AggregateException>(
                    "ReportEvent finished", t.Exception));
        }
    }
}
