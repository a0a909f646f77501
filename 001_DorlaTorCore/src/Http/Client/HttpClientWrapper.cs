using NLog;
using System.Diagnostics.CodeAnalysis;
using System.Net.Http.Headers;
using System.Net;

namespace DorlaTor.Core.Http.Client
{
	/// <summary>
	/// Wraps <see cref="HttpClient"/> functionality.
	/// </summary>
	public class HttpClientWrapper : IHttpClientWrapper
	{
		private readonly HttpClient _httpClient;
		private static readonly Logger _logger = LogManager.GetCurrentClassLogger();

		/// <summary>
		/// Initializes a new instance of the <see cref="HttpClientWrapper"/> class.
		/// </summary>
		/// <param name="handler">Optional HTTP message handler.</param>
		public HttpClientWrapper(HttpMessageHandler handler = null)
		{
			_httpClient = new HttpClient(handler ?? new HttpClientHandler());
		}

		/// <summary>
		/// Sends an HTTP request with optional retry logic.
		/// </summary>
		/// <param name="method">HTTP method.</param>
		/// <param name="requestUri">The URI to send the request to.</param>
		/// <param name="content">Optional HTTP content.</param>
		/// <param name="cancellationToken">Cancellation token.</param>
		/// <param name="retryOptions">Optional retry configuration.</param>
		/// <returns>The <see cref="HttpResponseMessage"/> received from the server.</returns>
		public async Task<HttpResponseMessage> SendAsync(
			HttpMethod method,
			[StringSyntax("Uri")]
			string requestUri,
			HttpContent content,
			CancellationToken cancellationToken,
			HttpRetryOptions retryOptions = null)
		{
			// Null options or a non-positive NumRetries send exactly once, with no delay and no
			// exception filtering, so any exception reaches the caller.
			if (retryOptions == null || retryOptions.NumRetries <= 0)
			{
				var request = await BuildRequestAsync(method, requestUri, content, cancellationToken);
				return await _httpClient.SendAsync(request, cancellationToken);
			}

			int retryCount = 0;
			do
			{
				// Each attempt builds a new request and clones the content, because a sent
				// HttpRequestMessage cannot be sent again and the caller's content must stay
				// readable.
				var request = await BuildRequestAsync(method, requestUri, content, cancellationToken);

				// Attempt 0 gets no delay; later attempts wait before sending. Building the
				// request and the delay sit outside the try, so exceptions from them are never
				// retried.
				var delayTime = retryOptions.GetRetryDelay(retryCount);
				if (delayTime != TimeSpan.Zero)
				{
					await Task.Delay(delayTime, cancellationToken);
				}

				try
				{
					var response = await _httpClient.SendAsync(request, cancellationToken);
					if (response.IsSuccessStatusCode)
					{
						return response;
					}

					// A non-retryable failure returns a new response carrying only the status
					// code; the server's body and headers are not passed on.
					if (!ShouldRetryResponse(response, retryOptions))
					{
						return new HttpResponseMessage(response.StatusCode);
					}
				}
				catch (Exception ex) when (retryOptions.CanRetryException(ex))
				{
					// Only exceptions accepted by CanRetryException are caught here; any other
					// exception propagates at once.
					_logger.Warn(ex, $"Failed: URI:[{requestUri}]. Retry Attempt: [{retryCount}/{retryOptions.NumRetries}]");
				}

				retryCount++;
			} while (retryCount <= retryOptions.NumRetries);

			// Running out of retries reports RequestTimeout, whether the last failure was a status
			// code or an exception.
			return new HttpResponseMessage(HttpStatusCode.RequestTimeout);
		}

		private static bool ShouldRetryResponse(HttpResponseMessage response, HttpRetryOptions retryOptions)
		{
			if (response == null)
			{
				return false;
			}

			if (response.IsSuccessStatusCode)
			{
				return false;
			}

			return retryOptions.CanRetryStatusCode?.Invoke(response.StatusCode) ?? false;
		}

		/// <summary>
		/// Builds an <see cref="HttpRequestMessage"/> with the specified method, URI, and content.
		/// </summary>
		private static async Task<HttpRequestMessage> BuildRequestAsync(
			HttpMethod method,
			string requestUri,
			HttpContent content,
			CancellationToken cancellationToken)
		{
			var request = new HttpRequestMessage(method, requestUri);

			if (content != null)
			{
				request.Content = await CloneHttpContentAsync(content, cancellationToken);
			}

			return request;
		}

		/// <summary>
		/// Creates a clone of the given <see cref="HttpContent"/> by reading its bytes and 
		/// copying headers into a new <see cref="ByteArrayContent"/> instance.
		/// </summary>
		private static async Task<HttpContent> CloneHttpContentAsync(HttpContent content, CancellationToken cancellationToken)
		{
			// The whole body is buffered, and headers are copied without validation so content
			// headers such as Content-Type carry over unchanged.
			var newContent = new ByteArrayContent(await content.ReadAsByteArrayAsync(cancellationToken));

			foreach (var header in content.Headers)
			{
				newContent.Headers.TryAddWithoutValidation(header.Key, header.Value);
			}

			return newContent;
		}
	}
}
