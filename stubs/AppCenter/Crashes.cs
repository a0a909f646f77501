// Stand-in for Microsoft.AppCenter.Crashes (crash reporting to the AppCenter service; not served
// by any registry). Only the member the service sets: the filter that decides whether a crash
// report is sent. Nothing is ever sent from here.
using System;

namespace Microsoft.AppCenter.Crashes
{
	public class ErrorReport
	{
		public Exception Exception { get; set; }
	}

	public delegate bool ShouldProcessErrorReportCallback(ErrorReport report);

	public static class Crashes
	{
		public static ShouldProcessErrorReportCallback ShouldProcessErrorReport { get; set; }
	}
}
