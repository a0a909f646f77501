using NLog;
using DorlaTor.Core.Security;

namespace DorlaTor.Core.NamedPipesIpc;

// Maps an exception of the .NET assembly-load family to the assembly or type name
// the runtime could not load. For any exception it either yields a name for a
// provable assembly-load failure, or nothing (false). It never throws.
internal static class IpcAssemblyLoadDiagnostics
{
    private const string MESSAGE_TEMPLATE =
        "[ASSEMBLY_LOAD_DIAG] Assembly or native module load failure during IPC {Operation} ({Context}): {AssemblyOrTypeName} could not be loaded, raised as {ExceptionType}. The file may be missing, blocked, or mid-upgrade.";

    // Variant appended with a sanitised diagnostic detail.
    private const string MESSAGE_TEMPLATE_WITH_DETAIL =
        "[ASSEMBLY_LOAD_DIAG] Assembly or native module load failure during IPC {Operation} ({Context}): {AssemblyOrTypeName} could not be loaded, raised as {ExceptionType}. The file may be missing, blocked, or mid-upgrade. {Detail}";

    // Maximum nesting depth followed through wrapper exceptions.
    internal const int MAX_UNWRAP_DEPTH = 5;

    internal const string UNKNOWN_NAME = "<unknown>";

    /// <summary>
    /// Walks wrapper exceptions recursively. Depth counts nesting levels, so at most
    /// MAX_UNWRAP_DEPTH + 1 levels (0 to 5) are inspected. A nested cycle or a very deep chain
    /// therefore stops and yields false.
    /// </summary>
    private static bool TryDescribeChain(Exception ex, int depth, out string assemblyOrTypeName,
        out string matchedExceptionType)
    {
        assemblyOrTypeName = null;
        matchedExceptionType = null;
        // Depth starts at 0, so with MAX_UNWRAP_DEPTH = 5 the levels 0 through 5 are examined and
        // level 6 stops the walk.
        if (ex == null || depth > MAX_UNWRAP_DEPTH)
        {
            return false;
        }

        switch (ex)
        {
            // A file-family exception counts only when its FileName looks like an assembly.
            // Otherwise it is treated as an ordinary file error, not a load failure.
            case System.IO.FileNotFoundException fileNotFound:
                return TryDescribeFile(fileNotFound.FileName, ex, out assemblyOrTypeName, out matchedExceptionType);
            case System.IO.FileLoadException fileLoad:
                return TryDescribeFile(fileLoad.FileName, ex, out assemblyOrTypeName, out matchedExceptionType);
            case System.BadImageFormatException badImageFormat:
                return TryDescribeFile(badImageFormat.FileName, ex, out assemblyOrTypeName, out matchedExceptionType);
            // TypeLoadException always matches, even with an empty TypeName, because Describe then
            // substitutes UNKNOWN_NAME.
            case System.TypeLoadException typeLoad:
                assemblyOrTypeName = Describe(typeLoad.TypeName);
                matchedExceptionType = ex.GetType().Name;
                return true;
            case System.Reflection.ReflectionTypeLoadException reflectionTypeLoad:
                // The first loader exception that can be described wins, and the rest are ignored.
                foreach (var inner in reflectionTypeLoad.LoaderExceptions)
                {
                    if (TryDescribeChain(inner, depth + 1, out assemblyOrTypeName, out matchedExceptionType))
                    {
                        return true;
                    }
                }

                return false;
            case AggregateException aggregate:
                // Flatten lifts nested AggregateExceptions into one list, so each of their inner
                // exceptions costs only one depth step.
                foreach (var inner in aggregate.Flatten().InnerExceptions)
                {
                    if (TryDescribeChain(inner, depth + 1, out assemblyOrTypeName, out matchedExceptionType))
                    {
                        return true;
                    }
                }

                return false;
            // These two only wrap the real cause, so they are followed through InnerException. A
            // null inner exception ends the walk with false.
            case System.TypeInitializationException:
            case System.Reflection.TargetInvocationException:
                return TryDescribeChain(ex.InnerException, depth + 1, out assemblyOrTypeName, out matchedExceptionType);
            // Any other exception type is not classified, even when its InnerException is a load
            // failure.
            default:
                return false;
        }
    }

    // A missing or empty candidate degrades to the explicit sentinel rather than an empty
    // string, so the log always names something. Every returned candidate is sanitized.
    private static string Describe(string name) =>
        string.IsNullOrEmpty(name) ? UNKNOWN_NAME : ProcessVerifier.SanitizeForLog(name);

    // A genuine assembly-load FileName is an assembly display name (", Version=...",
    // ", Culture=...", ", PublicKeyToken=...") or carries a .dll/.exe extension.
    private static bool IsAssemblyShaped(string fileName)
    {
        if (string.IsNullOrEmpty(fileName))
        {
            return false;
        }

        return fileName.IndexOf(", Version=", StringComparison.OrdinalIgnoreCase) >= 0
            || fileName.IndexOf(", Culture=", StringComparison.OrdinalIgnoreCase) >= 0
            || fileName.IndexOf(", PublicKeyToken=", StringComparison.OrdinalIgnoreCase) >= 0
            || fileName.EndsWith(".dll", StringComparison.OrdinalIgnoreCase)
            || fileName.EndsWith(".exe", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The out values are reset first, so a false result never leaves a stale name from an earlier
    /// attempt.
    /// </summary>
    private static bool TryDescribeFile(string fileName, Exception ex, out string assemblyOrTypeName,
        out string matchedExceptionType)
    {
        assemblyOrTypeName = null;
        matchedExceptionType = null;
        if (!IsAssemblyShaped(fileName))
        {
            return false;
        }

        assemblyOrTypeName = ProcessVerifier.SanitizeForLog(fileName);
        matchedExceptionType = ex.GetType().Name;
        return true;
    }

    internal static bool TryDescribe(Exception ex, out string assemblyOrTypeName) =>
        TryDescribe(ex, out assemblyOrTypeName, out _);

    // TryDescribe plus the name of the concrete exception type that matched.
    internal static bool TryDescribe(Exception ex, out string assemblyOrTypeName, out string matchedExceptionType)
    {
        // Reading members of a foreign exception can itself throw, and the catch keeps the
        // never-throws promise.
        try
        {
            return TryDescribeChain(ex, 0, out assemblyOrTypeName, out matchedExceptionType);
        }
        catch
        {
            // Treat any failure while reading the exception as "cannot classify", never as a crash.
            assemblyOrTypeName = null;
            matchedExceptionType = null;
            return false;
        }
    }

    // Logs a structured diagnostic for an assembly-load failure and returns true only when
    // the failure was provably of that class and the event was logged. Never throws.
    internal static bool TryLog(Logger logger, LogLevel level, Exception ex, string context, string operation,
        string detail = null)
    {
        try
        {
            if (logger == null || ex == null ||
                !TryDescribe(ex, out var assemblyOrTypeName, out var matchedExceptionType))
            {
                return false;
            }

            // A detail that is null, or that sanitises to empty, selects the shorter template, so
            // the argument count always matches the placeholders.
            var safeDetail = ProcessVerifier.SanitizeForLog(detail);
            var hasDetail = !string.IsNullOrEmpty(safeDetail);

            // Structured template with explicit positional arguments; all values are sanitized
            // before they become event properties.
            logger.Log(typeof(IpcAssemblyLoadDiagnostics), LogEventInfo.Create(level, logger.Name, ex,
                null, hasDetail ? MESSAGE_TEMPLATE_WITH_DETAIL : MESSAGE_TEMPLATE,
                hasDetail
                    ? new object[]
                    {
                        ProcessVerifier.SanitizeForLog(operation), ProcessVerifier.SanitizeForLog(context),
                        assemblyOrTypeName, matchedExceptionType, safeDetail
                    }
                    : new object[]
                    {
                        ProcessVerifier.SanitizeForLog(operation), ProcessVerifier.SanitizeForLog(context),
                        assemblyOrTypeName, matchedExceptionType
                    }));
            // True only after the log call returns. A throwing logger or target falls through to
            // the catch and reports false.
            return true;
        }
        catch
        {
            return false;
        }
    }
}
