using System.Net;
using DorlaTor.Core.WebApiInterface;

namespace DorlaTor.Helpers
{
	public static class CaughtWebExceptionExtensions
	{
		/// <summary>
		/// True when the request got no answer from the server: the name did not resolve or the
		/// connection failed, timed out or broke. Null (no web exception) is false.
		/// </summary>
		public static bool NoInternetSuspected(this CaughtWebException webEx)
		{
			if (webEx == null || webEx.HttpStatus != null)
				return false;

			switch (webEx.Status)
			{
				case WebExceptionStatus.NameResolutionFailure:
				case WebExceptionStatus.ProxyNameResolutionFailure:
				case WebExceptionStatus.ConnectFailure:
				case WebExceptionStatus.ConnectionClosed:
				case WebExceptionStatus.SendFailure:
				case WebExceptionStatus.ReceiveFailure:
				case WebExceptionStatus.Timeout:
					return true;
				default:
					return false;
			}
		}
	}
}
