/*
 * Deletes old or oversized log files that match a '|'-separated list of file patterns in the logs
 * directory. A one-shot timer runs CleanLogs, and each pass re-arms the timer for ten minutes
 * later. Start fires the timer immediately, and Stop disarms it.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using NLog;

namespace DorlaTor.Core;

public class LogsCleaner
{
    private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
    private readonly Timer aliveCheckTimer;
    private readonly string pattern;

    public LogsCleaner(string pattern)
    {
        // The timer is created disarmed, so nothing runs until Start.
        aliveCheckTimer = new Timer(CleanLogs, null, Timeout.Infinite, Timeout.Infinite);
        this.pattern = pattern;
    }

    private void CleanLogs(object state)
    {
        try
        {
            // The limit is 2,000,000,000 bytes. It fits in an int, while the summed sizes are
            // long.
            var maxLogSpace = 2 * 1000 * 1000 * 1000;
            var patterns = pattern.Split('|');

            foreach (var p in patterns)
            {
                // The query is lazy, so Sum and the loop each list and read the files again,
                // oldest write time first.
                var logsTimeAndSize = Directory.GetFiles(DorlaTorProcess.GetLogsDirectory(), p).Select(file =>
                {
                    var fileInfo = new FileInfo(file);
                    return (file, File.GetLastWriteTime(file), fileInfo.Length);
                }).OrderBy(file => file.Item2);

                var totalSize = logsTimeAndSize.Sum(file => file.Item3);

                // The newest file for each pattern is never deleted. The loop stops at the first
                // file that is neither older than seven days nor needed to cut the size, since
                // every later file is newer. Example: three recent 0.9 GB files total 2.7 GB, so
                // the oldest is deleted, leaving 1.8 GB, and the loop stops.
                foreach (var (file, time, size) in logsTimeAndSize.SkipLast(1))
                {
                    if (DateTime.Now - time > TimeSpan.FromDays(7))
                    {
                        Logger.Info($"Removing old log file: {file} (time {time}, size {size}). Total logs size: {totalSize}");
                    }
                    else if (totalSize > maxLogSpace)
                    {
                        Logger.Info(
                            $"Removing log file due to size limit: {file} (time {time}, size {size}). Total logs size: {totalSize}");
                    }
                    else
                    {
                        break;
                    }

                    File.Delete(file);
                    totalSize -= size;
                }
            }
        }
        catch (Exception ex)
        {
            // A failure is logged, and the timer is still re-armed below.
            Logger.Error(ex, "Failed to clean logs");
        }

        // 600,000 ms is ten minutes, and the timer fires once.
        aliveCheckTimer.Change(10 * 60 * 1000, Timeout.Infinite);
    }

    public void Start()
    {
        // Locking on the timer keeps Start and Stop from interleaving.
        lock (aliveCheckTimer)
        {
            // run immediately
            aliveCheckTimer.Change(0, Timeout.Infinite);
            Logger.Info("Logs cleaner started");
        }
    }

    public void Stop()
    {
        lock (aliveCheckTimer)
        {
            aliveCheckTimer.Change(Timeout.Infinite, Timeout.Infinite);
            Logger.Info("Logs cleaner stopped");
        }
    }
}
