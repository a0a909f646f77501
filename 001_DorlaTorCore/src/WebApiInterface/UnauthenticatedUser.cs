/*
 * Acts as an IWebApiUser before sign-in, carrying only a username and password that also serve as
 * the VPN credentials.
 */
using System;
using System.Security.Cryptography;
using System.Web;
using Newtonsoft.Json;

namespace DorlaTor.Core.WebApiInterface
{
    public class UnauthenticatedUser : IWebApiUser
    {
        public IWebApiAuth AuthDetails => null;

        public string Username { get; set; }
        public string Password { get; set; }
        /// <summary>
        /// Any value set here is dropped, and reading always yields null, since no session exists.
        /// </summary>
        public string SessionToken { get => null; set { } }

        public string VpnUsername => Username;

        public string VpnPassword => Password;

        /// <summary>
        /// A new status reporting an ended session is built on each read.
        /// </summary>
        public AccountAndSessionStatus AccountAndSessionStatus => new AccountAndSessionStatus(SessionStatus.SessionEnded);

        /// <summary>
        /// Every server-backed operation throws InvalidOperationException, so callers must check
        /// the user type first; only IsFavoriteLocation answers, and it always returns false.
        /// </summary>
        public bool IsAccountActive()
        {
            throw new InvalidOperationException("UnauthenticatedUser cannot check if account is active");
        }

        public void AddLocationToFavorites(string locationId)
        {
            throw new InvalidOperationException("UnauthenticatedUser cannot add favorite locations");
        }

        public void RemoveLocationFromFavorites(string locationId)
        {
            throw new InvalidOperationException("UnauthenticatedUser cannot remove favorite locations");
        }

        public bool CheckInternetAccess(Uri fallbackProbeUrl)
        {
            // we cannot ask the server for internet access because user is not logged in, so we do not have session token
            throw new InvalidOperationException("UnauthenticatedUser cannot check for internet access");
        }

        public bool IsFavoriteLocation(string locationId)
        {
            return false;
        }
    }
}
