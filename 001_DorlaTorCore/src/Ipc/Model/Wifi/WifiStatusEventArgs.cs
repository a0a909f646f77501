namespace DorlaTor.Core.Ipc.Model.Wifi;

/// <summary>
/// Event arguments contain Wifi status information
/// </summary>
public class WifiStatusEventArgs : EventArgs
{
    /// <summary>
    /// New Wifi connection status.
    /// </summary>
    public WifiStatus NewStatus { get; private set; }

    /// <summary>
    /// The status is fixed here, because NewStatus has only a private setter.
    /// </summary>
    public WifiStatusEventArgs(WifiStatus status)
    {
        NewStatus = status;
    }
}
