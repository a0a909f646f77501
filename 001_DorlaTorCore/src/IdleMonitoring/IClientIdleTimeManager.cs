/*
 * An idle-time monitor that its owner starts, stops and disposes.
 */
using DorlaTor.Core.Business;
using DorlaTor.Core.Utilities;

namespace DorlaTor.Core.IdleMonitoring;

public interface IClientIdleTimeManager: IDisposable
{
    void Start();
    void Stop();

    bool IsActive { get; }
}
