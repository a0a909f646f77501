using System.Collections.Concurrent;


namespace DorlaTor.Core.InterProcCommunication;

/// <summary>
/// Values are explicit because the code crosses process boundaries; keep them stable.
/// </summary>
public enum ConnectionAttemptErrorCode
{
    Unknown = 0,
    Canceled = 1,
    DuplicateConnectAttempt = 2,
    CantConnectAbsent = 3,
    CantConnectAlreadyActive = 4
}

public interface IWifiSvc
{
    /// <summary>
    /// Checks trusted-WiFi enables
    /// </summary>
    /// <returns>True if setting is enabled</returns>
    Task<bool> IsTrustedSsidsEnabled();

    /// <summary>
    /// Checks if the notification is enabled for the corresponding platform
    /// </summary>
    /// <returns>Is the notification enabled</returns>
    Task<bool> CheckWifiNotificationsEnabled();

    /// <returns>Array of SSIDs that are trusted</returns>
    Task<string[]> GetTrustedSsids();

    /// <summary>
    /// Raised when the trusted Wi-Fi state calls for connecting or disconnecting the tunnel.
    /// </summary>
    event EventHandler<EventArgs> OnConnectRequired;
    event EventHandler<EventArgs> OnDisconnectRequired;

}
