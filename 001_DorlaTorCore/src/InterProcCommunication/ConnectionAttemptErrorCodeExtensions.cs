namespace DorlaTor.Core.InterProcCommunication;

/// <summary>
/// An exception that is thrown when a connection error has occured.
/// </summary>
public class ConnectionAttemptException : Exception
{
    /// <summary>
    /// Initializes a new instance of the <see cref = "ConnectionAttemptException"/> class with a
    /// specified error code, a reference to the inner exception, and an optional msg.
    /// </summary>
    public ConnectionAttemptException(ConnectionAttemptErrorCode errorCode, Exception? innerException,
        string? msg = null) : base(msg ?? errorCode.ToString(), innerException)
    {
        // When msg is null, the message is the error code's enum name, so the exception always
        // carries text.
        ErrorCode = errorCode;
    }

    /// <summary>
    /// Gets the error code of the exception.
    /// </summary>
    public ConnectionAttemptErrorCode ErrorCode { get; }
}

public static class ConnectionAttemptErrorCodeExtensions
{
    /// <summary>
    /// Message is the error code's name. The inner exception may be null.
    /// </summary>
    public static ConnectionAttemptException ToException(this ConnectionAttemptErrorCode errorCode,
        Exception? innerException = null)
    {
        return new ConnectionAttemptException(errorCode, innerException, null);
    }

    /// <summary>
    /// Uses a custom message and never sets an inner exception.
    /// </summary>
    public static ConnectionAttemptException ToException(this ConnectionAttemptErrorCode errorCode, string msg)
    {
        return new ConnectionAttemptException(errorCode, null, msg);
    }
}
