/*
 * NLog target that forwards qualifying log events to the web API as error reports. After any batch
 * that posted a fresh event, it zips all log files under the log directory and uploads the
 * archive. Init must run, and CanSend must be true, before anything is sent; until then, events
 * are only completed. Static fields hold the client, user, directory and upload timer, so these
 * are shared by every instance of the target.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using Ionic.Zip;
using Ionic.Zlib;
using NLog;
using NLog.Common;
using NLog.Targets;
using DorlaTor.Core.WebApiInterface;

namespace DorlaTor.Core.WebApiForParse
{
    [Target("ParseExceptionsLog")]
    public class ParseExceptionsLogTarget: Target
    {
        /// <summary>
        /// Property key that tags events this target must not post again.
        /// </summary>
        private const string LOG_PROP_MARK = "parse-logging-target";

        public static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// One-shot timer, created disabled, that debounces the archive upload.
        /// </summary>
        private static readonly Timer logArchiveSenderThrottle = new Timer(ZipAndSendLogFiles, null,
                                                                           Timeout.Infinite, Timeout.Infinite);

        private static PersonalWebApiClient apiClient;
        private static ParseUser usr;
        private static string logsDir;

        public static bool CanSend { get; set; }

        /// <summary>
        /// Sets the shared state that Write and ZipAndSendLogFiles both read. Events logged by the
        /// new client carry the mark property.
        /// </summary>
        public static void Init(ParseUser user, string logsDirectory)
        {
            logsDir = logsDirectory;
            usr = user;
            apiClient = WebApi.NewPersonalApiClient();
            apiClient.LogEventProperties = new Dictionary<string, object> { { LOG_PROP_MARK, "true" } };
        }

        protected override void Write(LogEventInfo logEvent)
        {
            // Only the batch overload below is handled; a single-event call throws.
            throw new NotSupportedException("This target must not be invoked in a synchronous way.");
        }

        protected override void Write(AsyncLogEventInfo[] logEvents)
        {
            // Every event's continuation is still called with null, so the caller sees each event
            // as completed without error.
            if (apiClient == null || usr == null || !CanSend) {
                foreach (var skipped in logEvents) {
                    skipped.Continuation(null);
                }
                return;
            }

            var notAnywhereSeenEvent = false;
            foreach (var al in logEvents.Where(ShouldLogToParse)) {
                // Marked events come from this target's own client or its failure path; posting
                // them again could loop.
                if (!al.LogEvent.Properties.ContainsKey(LOG_PROP_MARK)) {
                    // fresh log event
                    if (al.LogEvent.Exception != null) {
                        WebApi.PostError(apiClient, usr, al.LogEvent.FormattedMessage, al.LogEvent.Exception,
                                         al.LogEvent.Level + "");
                    } else {
                        apiClient.PostError(usr, "lg:" + al.LogEvent.LoggerName,
                                            al.LogEvent.FormattedMessage, al.LogEvent.Level + "");
                    }
                    notAnywhereSeenEvent = true;
                }
            }

            if (notAnywhereSeenEvent) {
                // Each call pushes the single run back to 3 seconds from now, so a burst of
                // batches 1 second apart gives one upload, 3 seconds after the last batch.
                logArchiveSenderThrottle.Change(3000, Timeout.Infinite);
            }

            foreach (var done in logEvents) {
                done.Continuation(null);
            }
        }

        private static bool ShouldLogToParse(AsyncLogEventInfo al)
        {
            if (al.LogEvent == null || al.LogEvent.Level == LogLevel.Off) {
                return false;
            }

            // A Warn with an exception passes, as does an Error without one. A Trace with an
            // exception fails, and so does an Info without one.
            return (al.LogEvent.Exception != null && al.LogEvent.Level > LogLevel.Trace)
                   || al.LogEvent.Level >= LogLevel.Error;
        }

        private static void ZipAndSendLogFiles(object state)
        {
            try {
                var zippedFile = Path.Combine(logsDir, "logs.zip");
                // Clears an archive left from an earlier run, including one kept when an upload
                // threw before the delete below.
                File.Delete(zippedFile);
                using (var zip = new ZipFile(zippedFile) { CompressionLevel = CompressionLevel.BestCompression }) {
                    var logFiles = Directory.GetFiles(logsDir, "*.log", SearchOption.AllDirectories);
                    // All files go into one folder, named after the archive.
                    zip.AddFiles(logFiles, false, Path.GetFileNameWithoutExtension(zippedFile));
                    zip.Save();
                }

                // Asks the client to report failures instead of throwing them.
                var opts = new RequestOptions { ThrowExceptions = false };
                apiClient.PostZippedErrorLogs(zippedFile, usr.SessionToken, opts);
                File.Delete(zippedFile);
            } catch (Exception ex) {
                // oh no, we can't log to Parse now!
                var ev = new LogEventInfo(LogLevel.Error, Logger.Name, CultureInfo.InvariantCulture,
                    "Failed to send archived log files to Parse", null, ex);
                // The mark makes Write skip this event, so a failed upload does not schedule
                // another.
                ev.Properties[LOG_PROP_MARK] = "true";
                Logger.Log(ev);
            }
        }
    }
}
