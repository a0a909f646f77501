/*
 * Configures retries for HttpClientWrapper.SendAsync: the number of retries, the delay before each
 * one, and predicates that decide which status codes and exceptions are retried. The defaults are
 * 5 retries, a fixed 2-second wait, and retrying on 408, 429, 500 to 505, HttpRequestException and
 * TaskCanceledException. NoRetries turns retrying off.
 */
using System.Net;

namespace DorlaTor.Core.Http.Client
{
	public sealed class HttpRetryOptions
	{
		private static readonly int DefaultNumberOfRetries = 5;
		private static readonly TimeSpan DefaultWaitBetweenRetries = TimeSpan.FromSeconds(2);
		private static readonly int DefaultBackoffRatio = 2;

		public static readonly HttpRetryOptions NoRetries = new HttpRetryOptions { NumRetries = 0 };

		public int NumRetries { get; init; } = DefaultNumberOfRetries;
		public TimeSpan WaitBetweenRetries { get; init; } = DefaultWaitBetweenRetries;
		public int BackoffRatio { get; init; } = DefaultBackoffRatio;
		public bool UseExponentialBackoff { get; init; }
		public Func<HttpStatusCode, bool> CanRetryStatusCode { get; init; } = DefaultCanRetryStatusCode;
		public Func<Exception, bool> CanRetryException { get; init; } = DefaultCanRetryException;

		public TimeSpan GetRetryDelay(int retryAttempt)
		{
			if (retryAttempt <= 0)
			{
				return TimeSpan.Zero;
			}

			// Attempt 0 is never delayed. With exponential backoff and ratio 2, attempts 1, 2 and
			// 3 wait 1, 2 and 4 seconds, and WaitBetweenRetries is ignored.
			if (UseExponentialBackoff)
			{
				return TimeSpan.FromSeconds(Math.Pow(BackoffRatio, retryAttempt - 1));
			}

			return WaitBetweenRetries;
		}

		private static bool DefaultCanRetryStatusCode(HttpStatusCode statusCode)
		{
			// Timeout
			if (statusCode == HttpStatusCode.RequestTimeout)
			{
				return true;
			}

			// Too many requests (rate-limited)
			if (statusCode == (HttpStatusCode)429)
			{
				return true;
			}

			// Server errors (500 - 505)
			return (int)statusCode >= 500 && (int)statusCode <= 505; // 505 HTTP Version not supported
		}

		/// <summary>
		/// TaskCanceledException is also what HttpClient throws when its own timeout elapses.
		/// </summary>
		private static bool DefaultCanRetryException(Exception ex)
		{
			// Network errors and timeout errors
			return ex is HttpRequestException or TaskCanceledException;
		}
	}
}
