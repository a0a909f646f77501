/*
 * A user counts as logged in only when it is non-null and its session token has a non-whitespace
 * character, so a null user yields false.
 */
using System;

namespace DorlaTor.Core.WebApiInterface
{
    public static class WebApiUserExtensions
    {
        public static bool IsLoggedIn(this IWebApiUser usr)
        {
            if (String.IsNullOrWhiteSpace(usr?.SessionToken))
            {
                return false;
            }

            return true;
        }
    }
}
