/*
 * Argument null check that throws ArgumentNullException, carrying the parameter name only when one
 * is given.
 */
using System;

namespace DorlaTor.Misc
{
    public static class Guard
    {
        public static void ThrowIfNullArg(object obj, string paramName = null)
        {
            if (obj == null)
            {
                throw paramName != null ? new ArgumentNullException(paramName) : new ArgumentNullException();
            }
        }
    }
}
