/*
 * Builds up ReportingEvent instances through chainable extension methods. Each With* method writes
 * a field or Context entries on the event it is given and returns that same event, so calls can be
 * strung together, and Context is created on first use. Exception text goes through
 * ExceptionInEnglish, which finds a Win32Exception in the inner-exception chain and uses
 * FormatMessage to swap the localized system text for English.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Text;

using Microsoft.Win32;


using TimeZoneConverter;

namespace DorlaTor.Core.EventReporter;

public static class SnowplowEventExtensions
{
    // FormatMessage from kernel32.dll for error code translation
    [DllImport("kernel32.dll")]
    public static extern uint FormatMessage(
        uint dwFlags,
        IntPtr lpSource,
        uint dwMessageId,
        uint dwLanguageId,
        StringBuilder lpBuffer,
        uint nSize,
        IntPtr arguments);

    public static ReportingEvent WithSessionId(this ReportingEvent evt, string sessionId)
    {
        evt.SessionId = sessionId;
        return evt;
    }

    public static ReportingEvent WithEnvironmentName(this ReportingEvent evt, string environmentName)
    {
        evt.EnvironmentName = environmentName;
        return evt;
    }

    public static ReportingEvent WithLabel(this ReportingEvent evt, string label)
    {
        evt.Label = label;
        return evt;
    }

    public static ReportingEvent WithError(this ReportingEvent evt,
        string errorCode,
        string errorMessage)
    {
        evt.Context ??= [];
        evt.Context.Add("error_code", errorCode);
        evt.Context.Add("error_message", errorMessage);
        return evt;
    }

    public static ReportingEvent WithServiceId(this ReportingEvent evt, string serviceId)
    {
        evt.Context ??= [];
        evt.Context.Add("serviceId", serviceId);
        return evt;
    }

    /// <summary>
    /// Example: if the localized system text is X and Message is "Open failed: X", the result is
    /// "Open failed: " followed by the English text; if Message does not contain X, the English
    /// text is appended in parentheses instead.
    /// </summary>
    public static string ExceptionInEnglish(Exception originalException)
    {
        // Translate Win32Exception from non-English Windows to English
        // Walk the exception chain to find a Win32Exception (it may be wrapped by .NET/GIT library)
        StringBuilder lpMsgBufEn = new StringBuilder(820);
        StringBuilder lpMsgBufActual = new StringBuilder(820);

        Exception? current = originalException;
        Win32Exception? win32Ex = null;
        // Stops at the first Win32Exception, checking the outermost exception first; a chain with
        // none leaves win32Ex null, and the message is returned unchanged.
        while (current != null)
        {
            if (current is Win32Exception w32)
            {
                win32Ex = w32;
                break;
            }
            current = current.InnerException;
        }

        if (win32Ex != null)
        {
            // Both calls pass the same flag and error code and differ only in language id: 0 lets
            // FormatMessage pick its default language, while 0x0409 asks for the English text.
            // nSize 820 matches each buffer's capacity.
            FormatMessage(0x00001000, IntPtr.Zero, (uint)win32Ex.NativeErrorCode, 0, lpMsgBufActual, 820, IntPtr.Zero);
            FormatMessage(0x00001000, IntPtr.Zero, (uint)win32Ex.NativeErrorCode, 0x0409, lpMsgBufEn, 820, IntPtr.Zero);

            // Trailing spaces, dots and line breaks are cut so that the system text can still be
            // found as a substring of Message.
            string actualStr = lpMsgBufActual.ToString().TrimEnd(' ', '.', '\r', '\n');
            string englishStr = lpMsgBufEn.ToString().TrimEnd(' ', '.', '\r', '\n');

            // The system is already in English, or no English text came back, so there is nothing
            // to swap.
            if (actualStr == englishStr || englishStr.Length == 0)
            {
                return originalException.Message;
            }

            // If Replace changed nothing, Message did not contain the localized text, so the
            // English text is appended instead of being lost.
            string translated = originalException.Message.Replace(actualStr, englishStr);
            return translated == originalException.Message
                ? originalException.Message + " (In English: " + englishStr + ")"
                : translated;
        }

        return originalException.Message;
    }

    public static ReportingEvent WithException(this ReportingEvent evt, Exception ex,
        string? errorCode = null,
        string? errorType = null)
    {
        var message = ExceptionInEnglish(ex);
        // Without an explicit errorCode, the translated message also serves as the error code.
        return evt.WithErrorAndCallStack(errorCode ?? message, message, ex.StackTrace, errorType);
    }

    public static ReportingEvent WithErrorAndCallStack(this ReportingEvent evt,
        string errorCode,
        string errorMessage,
        string callStack,
        string? errorType = null)
    {
        evt.Context ??= [];
        evt.Context.Add("error_code", errorCode);
        evt.Context.Add("error_message", errorMessage);
        evt.Context.Add("callstack", callStack);
        if (!string.IsNullOrEmpty(errorType))
        {
            evt.Context.Add("error_type", errorType);
        }
        return evt;
    }

    public static ReportingEvent WithContextParam(this ReportingEvent evt, string paramName, string paramValue)
    {
        evt.Context ??= [];
        evt.Context.Add(paramName, paramValue);
        return evt;
    }

    public static ReportingEvent WithContextParam(this ReportingEvent evt, string paramName, IEnumerable<string> values)
    {
        evt.Context ??= [];
        evt.Context.Add(paramName, values);
        return evt;
    }
}
