using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Timers;
using DorlaTor.Core.Ipc.Service;
using Timer = System.Timers.Timer;

namespace DorlaTor.Core.IdleMonitoring;

/// <summary>
/// Client-side component that monitors user input and sends idle time updates to the service.
///
/// This component runs in the GUI client process where user input events can be detected.
/// It periodically calculates the current idle time and sends it to the service via ILoginSvc.
/// </summary>
public class ClientIdleTimeUpdater : IDisposable
{
    private static readonly NLog.Logger Logger = NLog.LogManager.GetCurrentClassLogger();

    private readonly ILoginSvc _loginSvc;
    private readonly Timer _updateTimer;
    private bool _disposed;

    [DllImport("user32.dll", EntryPoint = "GetLastInputInfo")]
    private static extern bool GetLastInputInfo(ref LASTINPUTINFO plii);

    /// <summary>
    /// Read only by Start, so a change applies at the next Start after Stop. It must be positive,
    /// because the timer rejects a zero or negative Interval.
    /// </summary>
    public int _updateIntervalMs { get; set; }

    public void UpdateIntervalMs(int val)
    {
        _updateIntervalMs = val;
    }

    private readonly object _disposeLock = new();

    /// <summary>
    /// Initializes a new ClientIdleTimeUpdater instance.
    /// </summary>
    /// <param name="loginSvc">Login service for sending idle time updates</param>
    public ClientIdleTimeUpdater(ILoginSvc loginSvc)
    {
        _loginSvc = loginSvc ?? throw new ArgumentNullException(nameof(loginSvc));
        _updateTimer = new Timer();
        _updateTimer.Elapsed += OnUpdateTimer;
        // The timer fires repeatedly. Each tick starts a new send without waiting for the previous
        // one to finish.
        _updateTimer.AutoReset = true;
    }

    /// <summary>
    /// Starts periodic monitoring and updates of user activity.
    /// </summary>
    public void Start()
    {
        lock (_disposeLock)
        {
            if (_disposed)
            {
                Logger.Warn("Cannot start ClientIdleTimeUpdater - already disposed");
                return;
            }

            // Repeated Start calls are no-ops, so the immediate first send is not repeated.
            if (_updateTimer.Enabled)
            {
                Logger.Trace("ClientIdleTimeUpdater already started");
                return;
            }

            _updateTimer.Interval = _updateIntervalMs;
            _updateTimer.Start();

            Logger.Info($"Started ClientIdleTimeUpdater with {_updateIntervalMs}ms interval");

            // Send initial update immediately
            _ = Task.Run(SendIdleTimeUpdate);
        }
    }

    /// <summary>
    /// Stops monitoring and updates of user activity.
    /// </summary>
    public void Stop()
    {
        lock (_disposeLock)
        {
            if (_disposed)
                return;

            _updateTimer?.Stop();
            Logger.Info("Stopped ClientIdleTimeUpdater");
        }
    }

    /// <summary>
    /// This is async void, so an exception here would escape to the thread pool. SendIdleTimeUpdate
    /// therefore catches everything itself.
    /// </summary>
    private async void OnUpdateTimer(object? sender, ElapsedEventArgs e)
    {
        await SendIdleTimeUpdate();
    }

    private async Task SendIdleTimeUpdate()
    {
        try
        {
            var idleTime = GetCurrentIdleTime();
            await _loginSvc.UpdateIdleTimeAsync(idleTime);
            Logger.Trace($"Sent idle time update: {idleTime.TotalSeconds:F1} seconds");
        }
        catch (Exception ex)
        {
            Logger.Warn(ex, "Failed to send idle time update to service");
            // Continue monitoring even if send fails - service might come back online
        }
    }

    /// <summary>
    /// Gets the current idle time as a TimeSpan.
    /// </summary>
    /// <returns>Time since last user input</returns>
    public async Task<TimeSpan> GetCurrentIdleTimeAsync()
    {
        return GetCurrentIdleTime();
    }

    private TimeSpan GetCurrentIdleTime()
    {
        var lastInputInfo = new LASTINPUTINFO();
        // Win32 requires cbSize to hold the struct size before the call: 8 bytes, two uints.
        lastInputInfo.cbSize = (uint)Marshal.SizeOf(lastInputInfo);

        if (GetLastInputInfo(ref lastInputInfo))
        {
            long tickCount = Environment.TickCount;
            // Both values are 32-bit millisecond tick counts that wrap about every 49.7 days.
            // Subtracting as uint stays correct across a wrap: tick 5 minus last input 4294967291
            // gives 10 ms.
            long idleMilliseconds = unchecked((uint)tickCount - lastInputInfo.dwTime);
            return TimeSpan.FromMilliseconds(Math.Max(0, idleMilliseconds));
        }

        // If the call fails, the user is reported as active, with zero idle time.
        Logger.Warn("GetLastInputInfo failed, returning zero idle time");
        return TimeSpan.Zero;
    }

    /// <summary>
    /// Disposes of the timer and stops monitoring.
    /// </summary>
    public void Dispose()
    {
        // Shares the lock with Start and Stop, so a disposed timer is never restarted. A tick
        // already running may still send once.
        lock (_disposeLock)
        {
            if (_disposed)
                return;

            _disposed = true;

            try
            {
                _updateTimer?.Stop();
                _updateTimer?.Dispose();
            }
            catch (Exception ex)
            {
                Logger.Warn(ex, "Error disposing ClientIdleTimeUpdater timer");
            }

            Logger.Info("Disposed ClientIdleTimeUpdater");
        }
    }

    /// <summary>
    /// Field order and size must match the Win32 LASTINPUTINFO layout: cbSize, then dwTime, both
    /// 32-bit.
    /// </summary>
    private struct LASTINPUTINFO
    {
        public uint cbSize;
        public uint dwTime;
    }
}
