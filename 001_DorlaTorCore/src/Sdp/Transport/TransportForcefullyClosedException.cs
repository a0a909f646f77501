/*
 * Exception type for a transport session that was closed forcefully.
 */
namespace DorlaTor.Core.Sdp.Transport;

public class TransportForcefullyClosedException(string message) : Exception(message)
{
}
