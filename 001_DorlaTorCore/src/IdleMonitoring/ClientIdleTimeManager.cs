using System;
using DorlaTor.Core.Ipc.Service;

namespace DorlaTor.Core.IdleMonitoring;

/// <summary>
/// Client-side manager for idle time monitoring functionality.
///
/// This class wraps the ClientIdleTimeUpdater and provides a clean interface
/// for GUI applications to activate/deactivate idle time reporting to the service.
/// </summary>
public class ClientIdleTimeManager : IClientIdleTimeManager, IDisposable
{
    private ClientIdleTimeUpdater _updater;
    private readonly DorlaTor.Core.Ipc.Service.ILoginSvc _loginSvc;
    private bool _disposed;

    /// <summary>
    /// Gets a value indicating whether idle time monitoring is currently active.
    /// </summary>
    public bool IsActive => _updater != null && !_disposed;

    /// <summary>
    /// Once started, idle time is reported every 5000 ms (5 s).
    /// </summary>
    private readonly int _updateIntervalMs = 5000;

    public ClientIdleTimeManager(ILoginSvc loginSvc)
    {
        _loginSvc = loginSvc ?? throw new ArgumentNullException(nameof(loginSvc));
    }

    /// <summary>
    /// Starts idle time monitoring and reporting.
    /// </summary>
    public void Start()
    {
        // Start after Dispose throws, while Stop and Dispose after Dispose return silently.
        if (_disposed)
            throw new ObjectDisposedException(nameof(ClientIdleTimeManager));

        // A second Start does nothing while an updater exists. Stop disposes it, so the next Start
        // builds a fresh one.
        if (_updater != null)
            return;

        _updater = new ClientIdleTimeUpdater(_loginSvc);
        _updater.UpdateIntervalMs(_updateIntervalMs);
        _updater.Start();
    }

    /// <summary>
    /// Stops idle time monitoring and reporting.
    /// </summary>
    public void Stop()
    {
        if (_disposed)
        {
            return;
        }

        _updater?.Stop();
        _updater?.Dispose();
        _updater = null;
    }

    /// <summary>
    /// Disposes of the manager and stops all idle time monitoring.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        // Stop must run before the flag is set, because Stop returns early once disposed.
        Stop();
        _disposed = true;
    }
}
