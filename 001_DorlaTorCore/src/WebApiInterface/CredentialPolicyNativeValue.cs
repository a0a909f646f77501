/*
 * JSON-bound credential policy as Newtonsoft maps it: whether the policy is enforced, and the
 * access and refresh token lifetimes in seconds.
 */
using Newtonsoft.Json;

namespace DorlaTor.Core.WebApiInterface
{
    public class CredentialPolicyNativeValue
    {
        [JsonProperty("accessTokenExpireInSec")]
        public long AccessTokenExpireInSec { get; set; }

        [JsonProperty("enforced")]
        public bool Enforced { get; set; }

        [JsonProperty("refreshTokenExpireInSec")]
        public long RefreshTokenExpireInSec { get; set; }
    }
}
