using System;

namespace DorlaTor.Core.WebApiInterface
{
    /// <summary>
    /// The signed-in (or signed-out) user as the client sees it.
    /// </summary>
    public interface IWebApiUser
    {
        IWebApiAuth AuthDetails { get; }
        string Username { get; }
        string Password { get; }
        string SessionToken { get; }
        string VpnUsername { get; }
        string VpnPassword { get; }
        AccountAndSessionStatus AccountAndSessionStatus { get; }
        bool IsAccountActive();
        void AddLocationToFavorites(string locationId);
        void RemoveLocationFromFavorites(string locationId);
        bool IsFavoriteLocation(string locationId);
        bool CheckInternetAccess(Uri fallbackProbeUrl);
    }
}
