/*
 * Constant key names for stored user-domain values, grouped under one nested class.
 */
namespace DorlaTor.Core.Configuration;

public static class StorageKeys
{
    public static class UserDomain
    {
        public const string PROTECTED_SDP_SESSION = "protected_sdp_session";
        public const string QUICK_LOGIN_ENABLED = "quick_login_enabled";
    }
}
