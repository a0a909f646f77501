using System.Collections.Concurrent;
using System.ServiceModel;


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

[ServiceContract]
public interface IWifiSvc
{
    /// <summary>
    /// Checks if the notification is enabled for the corresponding platform
    /// </summary>
    /// <returns>Is the notification enabled</returns>
    [OperationContract]
    bool CheckWifiNotificationsEnabled();

    /// <summary>
    /// Checks trusted-WiFi enables
    /// </summary>
    /// <returns>True if setting is enabled</returns>
    [OperationContract]
    bool CheckTrustedSsidsEnabled();

    [OperationContract]
    void EnableWifiNotifications(bool enable);

    [OperationContract]
    void EnableTrustedSsids(bool enable);

    [OperationContract]
    void SetTrustedSsids(string[] trustedSsids);

    [OperationContract]
    void SetEnforcedTrustedSsids(string[] enforcedTrustedSsids);

    /// <returns>Array of SSIDs that are trusted</returns>
    [OperationContract]
    string[] GetTrustedSsids();
}
