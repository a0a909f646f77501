/*
 * Keeps one settable flag, first set from a case-insensitive substring test on ProductName.
 */
using System;

namespace DorlaTor.Core
{
    public static class PritaVio
    {
        public static bool IsUsedInRuntime { get; set; } =
            DorlaTorProcess.ProductName.IndexOf("CloudEdge", StringComparison.OrdinalIgnoreCase) >= 0;
    }
}
