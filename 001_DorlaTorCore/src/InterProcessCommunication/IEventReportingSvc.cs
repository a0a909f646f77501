/*
 * An async service that takes one ReportingEvent through ReportYarkonEvent.
 */
using DorlaTor.Core.EventReporter;

namespace DorlaTor.Core.InterProcessCommunication;

public interface IEventReportingSvc
{
    Task ReportYarkonEvent(ReportingEvent evt);
}
