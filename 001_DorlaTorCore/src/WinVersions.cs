/*
 * Reports whether the OS version is 6.1 or later, computed once at type initialization.
 */
using System;

namespace DorlaTor.Core
{
    public static class WinVersions
    {
        static readonly Version Win7 = new Version(6, 1);

        static readonly bool isWin7OrHigher = (Environment.OSVersion.Version >= Win7);

        public static bool IsWin7OrHigher() => isWin7OrHigher;
    }
}
