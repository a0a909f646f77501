/*
 * Flags enum in which Ok is zero, meaning no flag is set, and SessionEnded is bit 0.
 */
using System;

namespace DorlaTor.Core.WebApiInterface
{
    [Flags]
    public enum SessionStatus
    {
        Ok            = 0,
        SessionEnded  = 1 << 0,
    }
}
