/*
 * Pairs an authentication status with a session token; only the constructor sets them, so a result
 * is read-only once built.
 */
using AuthenticationStatus = DorlaTor.Core.ParseApi.AuthenticationStatus;

namespace DorlaTor.Core.WebApiInterface
{
    public class LoginResult
    {
        public string SessionToken { get; private set; }
        public AuthenticationStatus Status { get; private set; }

        public LoginResult(AuthenticationStatus status, string sessionToken)
        {
            this.Status = status;
            this.SessionToken = sessionToken;
        }
    }
}
