/*
 * Defines a contract for an event reporting service: start reporting, stop with or without
 * flushing, and report single events.
 */
using System.Threading.Tasks;
using DorlaTor.Core.Snowplow;

namespace DorlaTor.Core.InterProcessCommunication
{
    public interface ISnowplowSvc
    {
        Task StartReporting();
        Task FlushAndStopReporting();
        Task StopReporting();
        Task ReportEvent(SnowplowEvent evt);
    }
}
