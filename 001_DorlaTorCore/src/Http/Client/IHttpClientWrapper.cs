using System.Diagnostics.CodeAnalysis;

namespace DorlaTor.Core.Http.Client;

/// <summary>
/// Retry options apply only to failed HTTP responses, not to exceptions such as cancellation.
/// </summary>
public interface IHttpClientWrapper
{
    /// <summary>Performs HTTP call.</summary>
    /// <param name="method">Http method.</param>
    /// <param name="requestUri">Call Uri.</param>
    /// <param name="content">Http request content.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <param name="retryOptions">Retry Options <see cref="HttpRetryOptions"/>.</param>
    /// <remarks>Takes into account retries only for cases when HTTP response is failed.</remarks>
    /// <returns>Http response.</returns>
    Task<HttpResponseMessage> SendAsync(HttpMethod method,
        [StringSyntax(StringSyntaxAttribute.Uri)] string requestUri,
        HttpContent content,
        CancellationToken cancellationToken,
        HttpRetryOptions retryOptions = null);
}
