/*
 * Declares a delegate type that receives a session token for expired-account handling.
 */
namespace DorlaTor.Core.WebApiForSmb
{
    internal delegate void ExpiredAccountHandler(string sessionToken);
}
