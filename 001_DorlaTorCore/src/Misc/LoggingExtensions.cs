/*
 * Registers an NLog "asynctaskid" layout renderer that shows the current task id, or a
 * thread-based fallback, and tags log entries with a bracketed task name.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using NLog;
using NLog.Config;

namespace DorlaTor.Core.Misc
{
    public static class LoggingExtensions
    {
        /// <summary>
        /// Replaced on each AddTaskId call.
        /// </summary>
        private static AsyncLocal<string> _currentTaskId;
        public static ISetupBuilder AddTaskId(this ISetupBuilder builder)
        {
            _currentTaskId = new AsyncLocal<string>();
            return builder.SetupExtensions(ext => ext.RegisterLayoutRenderer("asynctaskid", evt =>
            {
                if (Task.CurrentId.HasValue)
                {
                    _currentTaskId.Value = Task.CurrentId.ToString();
                }
                else if (_currentTaskId.Value == null)
                {
                    // Outside a task, the first value seen in this async flow sticks, e.g. "tr7".
                    _currentTaskId.Value = "tr" + Thread.CurrentThread.ManagedThreadId;
                }

                return _currentTaskId.Value;
            }));
        }

        /// <summary>
        /// Disposing the result ends the "MainScope" value.
        /// </summary>
        public static IDisposable SetTaskName(string taskName) =>
            MappedDiagnosticsLogicalContext.SetScoped("MainScope", $"[{taskName}]");
    }
}
