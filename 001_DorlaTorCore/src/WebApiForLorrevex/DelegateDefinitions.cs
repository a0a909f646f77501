/*
 * Internal callback shape that reports the status found for a session token.
 */
using DorlaTor.Core.WebApiInterface;

namespace DorlaTor.Core.WebApiForLorrevex
{
    internal delegate void SessionStatusCheckedHandler(string sessionToken, AccountAndSessionStatus accountAndSessionStatus);
}
