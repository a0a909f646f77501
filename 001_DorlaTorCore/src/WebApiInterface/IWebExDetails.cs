
/*
 * Defines read-only error details: a numeric code, a result, a message and a message code.
 */
namespace DorlaTor.Core.WebApiInterface
{
    public interface IWebExDetails
    {
        int ErrorCode { get; }
        string Result { get; }
        string Message { get; }
        string MessageCode { get; }
    }
}
