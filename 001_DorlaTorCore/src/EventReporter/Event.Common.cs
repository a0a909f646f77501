/*
 * Declares the event-reporting sink and the traffic action kinds used when events are reported.
 */
using DorlaTor.Core;
using DorlaTor.Core.Vpn;

namespace DorlaTor.Core.EventReporter;

public interface IEventReporter
{
    void ReportEvent(ReportingEvent evt);
}

public enum SnowplowTrafficActionType
{
    None,
    Allow,
    Block,
    Warn,
    WarnProceed,
    MPPayloadBlocked,
    MPScanSkipped,
    MPUpdateSucceeded,
    MPUpdateFailed
}
