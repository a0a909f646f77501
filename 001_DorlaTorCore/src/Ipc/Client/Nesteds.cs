/*
 * Callback contracts that the client side implements so the service can notify it. Apart from
 * IIdleTimeProvider, whose method returns a Task of the idle time, every method returns void, so
 * the caller gets no result or completion back. ISvcToUiCallbacks covers session, sign-out,
 * network, SDP channel, feature flag, logging and UI-exit notifications. The smaller interfaces
 * split out VPN, user profile and login events.
 */
using DorlaTor.Core.InterProcCommunication;
using DorlaTor.Core.Ipc.Model;
using DorlaTor.Core.Ipc.Service;
using DorlaTor.Core.Sdp;
using DorlaTor.Core.Vpn;

namespace DorlaTor.Core.Ipc.Client;

public interface IIdleTimeProvider
{
    Task<TimeSpan> GetCurrentIdleTimeAsync();
}

public interface ICommonServiceCallbacks
{
    void ServiceStopRequested();
}

public interface ISvcToUiCallbacks
{
    void OnSecurityCheckStatusChanged(SecurityCheckStatus securityCheckStatus);

    void OnSignOutStart();
    /// <summary>
    /// ILoginSvcCallback declares the same OnSignOut signature, so a class implementing both
    /// interfaces satisfies both with one method unless it implements them explicitly.
    /// </summary>
    void OnSignOut(LogoutNotification notification);

    void OnAppConfigReceived(SdpAppConfig appConfig);

    /// <summary>
    /// isIdleTimeout defaults to false, so a caller that omits the argument reports a non-idle auto
    /// logout.
    /// </summary>
    void AutoLogoutAct(bool isIdleTimeout = false);
    void OnCanChangeNetworksChanged(bool canChangeNetworks);
    void OnSdpServiceConnectionUpdate(OnSdpServiceConnectionUpdateArgs args);
    void OnSdpServiceConnectionError();
    void OnChannelUpdate(OnChannelUpdateArgs args);
    void OnNetworkConnectivityChanged(ConnectivityState state);
    void OnNetworkIdentityChanged();
    
    void OnEnvironmentChanged();

    void OnSdpChannelRecoveryBegan();
    void OnSdpChannelRecoveryEnded();
    void OnNotificationToUser(UserNotification notification);
    void OnSessionExpiring(SessionExpiringNotification notification);
    void OnTrustedNetworkConnectionChanged(bool connected);
    void OnSwgEnabledChanged(SwgStateAndError swgStateAndError);
    void BreakPipe();
    void OnLogsCollectionStatus(string status);
    void OnLogsCollectionCompleted(LogsCollectionCompletedArgs statusArgs);
    void OnAutoWifiSecuritySignInRequired();
    void OnTrustedWifiNetworksEnabled(bool IsTrustedWifiNetworksEnabled);
    void OnUserGuideSupportFlagChanged(bool isEnabled);
    void OnLiveChatSupportFlagChanged(bool isEnabled);
    void OnPhoneNumbersSupportFlagChanged(bool isEnabled);
    void OnStatisticsPageFlagChanged(bool isEnabled);
    void OnLogLevelChanged(string severity);
    void OnUiExitRequested();
    void OnSsoReLoginRequired();
}

public interface IVpnSvcCallback
{
    /// <summary>
    /// Errors arrive apart from state changes, as an enum value with no connection info.
    /// </summary>
    void OnConnectionError(ConnectionErrorType errorType);
    void OnConnectionStateChanged(VpnConnectionInfo connectionInfo);
    void OnVpnNetworksChanged(OnVpnNetworksChangedArgs args);

    void OnDeferredVpnNetworkRemoval(OnDeferredVpnNetworkRemovalArgs args);
}

public interface IUserProfileCallback
{
    void OnUserProfileChanged(OnUserProfileChangedArgs args);
}

public interface ILoginSvcCallback
{
    void OnLoginStatusChanged(LoginState status);
    void OnInstallationRelatedError(string errTitle, string errText);
    void OnSignOut(LogoutNotification notification);
}
