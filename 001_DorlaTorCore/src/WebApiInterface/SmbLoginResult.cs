/*
 * Login result that also carries an SMB user, which can be assigned after construction, unlike the
 * inherited status and token.
 */
using DorlaTor.Core.WebApiForSmb;

namespace DorlaTor.Core.WebApiInterface
{
    public class SmbLoginResult : LoginResult
    {
        public SmbLoginResult(AuthenticationStatus status, string sessionToken) : base(status, sessionToken)
        {
        }

        public SmbWebApiUser User { get; set; }
    }
}
