/*
 * An authentication status paired with a session token. Both values are set only by the
 * constructor.
 */
namespace DorlaTor.Core.ParseApi
{
    public class LoginResult
    {
        public string SessionToken { get; private set; }
        public AuthenticationStatus Status { get; private set; }

        public LoginResult(AuthenticationStatus status,
            string sessionToken)
        {
            Status = status;
            SessionToken = sessionToken;
        }
    }
}
