/*
 * Two lock wrappers that log their callers: one built on Monitor and one on a SemaphoreSlim with
 * synchronous and async waits. Each first tries to acquire the lock silently within a time limit,
 * then logs the caller and blocks with no limit. Entry and release are traced unless
 * LogOnlyContention is set, and every Wait must be paired with a Release.
 */
using System;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using NLog;

namespace DorlaTor.Core;

[Obfuscation(Exclude = true)]
public class LoggingMonitorLock
{
    private static Logger Logger = LogManager.GetLogger("locks");
    private readonly object lockObj = new();
    private readonly int _unloggedWaitLimitMs = 1000;

    public LoggingMonitorLock()
    {
    }

    public LoggingMonitorLock(int unloggedWaitLimitMs)
    {
        _unloggedWaitLimitMs = unloggedWaitLimitMs;
    }

    public bool LogOnlyContention { get; set; }

    /// <summary>
    /// With the default 1000 ms limit, a caller blocked for more than a second logs a warning and
    /// then waits indefinitely.
    /// </summary>
    public void Wait([CallerMemberName] string caller = "unknown")
    {
        if (!Monitor.TryEnter(lockObj, _unloggedWaitLimitMs))
        {
            Logger.Warn("Waiting to enter lock: " + caller);
            Monitor.Enter(lockObj);
        }

        if (!LogOnlyContention)
        {
            Logger.Trace("Entered lock: " + caller);
        }
    }

    /// <summary>
    /// Monitor.Exit throws if the current thread does not hold the lock, so this must run on the
    /// thread that called Wait.
    /// </summary>
    public void Release([CallerMemberName] string caller = "unknown")
    {
        Monitor.Exit(lockObj);

        if (!LogOnlyContention)
        {
            Logger.Trace("Released lock: " + caller);
        }
    }
}

public class LoggingSemaphoreLock
{
    /// <summary>
    /// An initial count of 1 lets only one holder in at a time.
    /// </summary>
    private readonly SemaphoreSlim semaphore = new SemaphoreSlim(1);
    private const int UNLOGGED_WAIT_LIMIT_MS = 250;
    private static Logger Logger = LogManager.GetCurrentClassLogger();

    public bool LogOnlyContention { get; set; }

    /// <summary>
    /// SemaphoreSlim has no thread affinity, so this lock can be held across await points, unlike
    /// the Monitor variant.
    /// </summary>
    public async Task WaitAsync([CallerMemberName] string caller = "unknown")
    {
        if (!await semaphore.WaitAsync(UNLOGGED_WAIT_LIMIT_MS))
        {
            // Contention here is logged at Trace level after 250 ms, not at Warn as in the Monitor
            // variant.
            Logger.Trace("Waiting to enter lock: " + caller);
            await semaphore.WaitAsync();
        }

        if (!LogOnlyContention)
        {
            Logger.Trace("Entered lock: " + caller);
        }
    }

    public void Wait([CallerMemberName] string caller = "unknown")
    {
        if (!semaphore.Wait(UNLOGGED_WAIT_LIMIT_MS))
        {
            Logger.Trace("Waiting to enter lock: " + caller);
            semaphore.Wait();
        }

        if (!LogOnlyContention)
        {
            Logger.Trace("Entered lock: " + caller);
        }
    }

    public void Release([CallerMemberName] string caller = "unknown")
    {
        semaphore.Release();

        if (!LogOnlyContention)
        {
            Logger.Trace("Released lock: " + caller);
        }
    }
}
