/*
 * Nested Win32Exception subclasses carrying a native error code and optional message,
 * distinguishing a failed library load from a function that cannot be found.
 */
using System.ComponentModel;

namespace DorlaTor.Core.DllLoader;

/// <summary>
/// Define library related exceptions.
/// </summary>
public class LibraryExceptions
{
    public class LibraryFunctionNotFoundException(int errorCode, string? message = null) : Win32Exception(errorCode, message);

    public class LibraryLoadFailedException(int errorCode, string? message = null) : Win32Exception(errorCode, message);
}
