namespace DorlaTor.Core.WebApiInterface
{
    /// <summary>
    /// The web API calls the client makes without knowing which API stands behind them.
    /// </summary>
    public interface IWebApiClient
    {
        IAppConfig GetAppConfig();
        IWebApiUser GetCurrentUser(IWebApiAuth auth);
        IVpnConfigs GetVpnConfigs(IWebApiAuth auth, IVpnConfigsCache cache);
        LoginResult Login(IWebApiAuth auth, string installationId);
        bool Logout(IWebApiAuth auth, string installationId);
        WebApiResponse<SmartWidgetData> GetSmartWidgetData(IWebApiAuth auth);
    }
}
