/*
 * Carries login credentials and a session token; only this assembly can replace the token, and the
 * username and password stay fixed after construction.
 */
using DorlaTor.Core.WebApiInterface;

namespace DorlaTor.Core.WebApiForLorrevex
{
    public class LorrevexWebApiAuth : IWebApiAuth
	{
        public LorrevexWebApiAuth(string sessionToken, string username, string password)
        {
            this.SessionToken = sessionToken;
            this.Username = username;
            this.Password = password;
        }

        public string SessionToken { get; internal set; }
        public string Username { get; }
        public string Password { get; }
    }
}
