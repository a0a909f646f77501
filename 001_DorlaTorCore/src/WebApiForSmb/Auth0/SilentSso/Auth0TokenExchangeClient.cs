/*
 * Exchanges an SSO subject token for an Auth0 ID token by posting a form-encoded OAuth
 * token-exchange request to a URL read from app settings. ExchangeAsync checks its arguments, gets
 * the URL from the overridable ResolveExchangeUrl and checks it with
 * ConfigurationManager.IsValidDomain. It then sends the request once, with no retries. It returns
 * null when an argument is missing, the URL is missing or rejected, the server rejects the
 * exchange, or no ID token comes back. It throws HttpClientException on transport failures, other
 * cancellations, 5xx or 429 responses and bodies that cannot be parsed, and rethrows cancellation
 * of the caller's token unchanged.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using NLog;

using DorlaTor.Core.Http.Client;
using DorlaTor.Core.WebApiInterface;

namespace DorlaTor.Core.WebApiForSmb.Auth0.SilentSso
{
	
	public class Auth0TokenExchangeClient : IAuth0TokenExchangeClient
	{
		/// <summary>
		/// App-settings key that holds the exchange endpoint; if the setting has no value,
		/// ExchangeAsync returns null.
		/// </summary>
		private const string TOKEN_EXCHANGE_URL_SETTING_KEY = "Auth0.TokenExchangeUrl";

		private const string GRANT_TYPE_KEY = "grant_type";
		private const string GRANT_TYPE_TOKEN_EXCHANGE = "urn:ietf:params:oauth:grant-type:token-exchange";
		private const string SUBJECT_TOKEN_KEY = "subject_token";
		private const string SUBJECT_TOKEN_TYPE_KEY = "subject_token_type";
		private const string SUBJECT_TOKEN_TYPE_CHECKPOINT_SSO = "urn:checkpoint:sso:cte";
		private const string CLIENT_ID_KEY = "client_id";
		private const string SCOPE_KEY = "scope";
		private const string SCOPE_OPENID_PROFILE_EMAIL = "openid profile email";

		private static readonly Logger _logger = LogManager.GetCurrentClassLogger();

		private readonly IHttpClientWrapper _httpClientWrapper;

		public Auth0TokenExchangeClient(IHttpClientWrapper httpClientWrapper)
		{
			_httpClientWrapper = httpClientWrapper;
		}

		public async Task<string> ExchangeAsync(
			string auth0ClientId,
			string subjectToken,
			CancellationToken cancellationToken)
		{
			// If either value is null or empty, the call returns null before any URL lookup or
			// request.
			if (string.IsNullOrEmpty(auth0ClientId) || string.IsNullOrEmpty(subjectToken))
			{
				_logger.Warn("[SilentSSO] Token exchange called without a client id or subject token.");
				return null;
			}

			var exchangeUrl = ResolveExchangeUrl();
			if (string.IsNullOrEmpty(exchangeUrl))
			{
				_logger.Warn("[SilentSSO] Token exchange URL is not configured for the current environment.");
				return null;
			}

			// The exchange URL gets an allow-list check before a request is built from it.
			if (!ConfigurationManager.IsValidDomain(exchangeUrl, out var invalidReason))
			{
				_logger.Warn("[SilentSSO] Token exchange URL rejected: " + invalidReason);
				return null;
			}

			// Logged before the send so a request that fails or times out still leaves a
			// trail; the success outcome is logged once the response has been read below.
			_logger.Trace($"[SilentSSO] Exchanging subject token at '{exchangeUrl}'.");

			// The content is disposed when the method returns, which is after the response body
			// has been read.
			using var content = new FormUrlEncodedContent(new List<KeyValuePair<string, string>>
			{
				new KeyValuePair<string, string>(GRANT_TYPE_KEY, GRANT_TYPE_TOKEN_EXCHANGE),
				new KeyValuePair<string, string>(SUBJECT_TOKEN_KEY, subjectToken),
				new KeyValuePair<string, string>(SUBJECT_TOKEN_TYPE_KEY, SUBJECT_TOKEN_TYPE_CHECKPOINT_SSO),
				new KeyValuePair<string, string>(CLIENT_ID_KEY, auth0ClientId),
				new KeyValuePair<string, string>(SCOPE_KEY, SCOPE_OPENID_PROFILE_EMAIL),
			});

			// The exchange is a one-shot call with a caller-owned cancellation.
			// NoRetries means no backoff stage so the call cannot return late past that
			// scope. Transport failures and timeouts propagate as HttpClientException so
			// they are never mistaken for a rejection by the caller.
			HttpResponseMessage response;
			try
			{
				response = await _httpClientWrapper.SendAsync(
					HttpMethod.Post,
					exchangeUrl,
					content,
					cancellationToken,
					HttpRetryOptions.NoRetries).ConfigureAwait(false);
			}
			catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
			{
				// Propagate unchanged instead of converting the cancellation into a
				// transport failure.
				throw;
			}
			catch (Exception ex) when (ex is HttpRequestException || ex is OperationCanceledException)
			{
				// The filter above already caught cancellation of the caller's token, so an
				// OperationCanceledException here has some other cause and is reported as a
				// transport failure.
				throw new HttpClientException(ex, null);
			}

			using (response)
			{
				// Checked before the body is read, so a 503 or 429 throws without parsing; every
				// other status falls through.
				if (IsTransientStatusCode(response.StatusCode))
				{
					_logger.Warn($"[SilentSSO] Token exchange hit a transient backend failure " +
					             $"(HTTP {(int)response.StatusCode}).");
					throw new HttpClientException(response);
				}

				var responseText = await response.Content
					.ReadAsStringAsync(cancellationToken)
					.ConfigureAwait(false);

				Auth0TokenExchangeResponse result;
				try
				{
					// TypeNameHandling.None stops any $type field in the body from choosing which
					// type gets created.
					result = JsonConvert.DeserializeObject<Auth0TokenExchangeResponse>(
						responseText,
						new JsonSerializerSettings { TypeNameHandling = TypeNameHandling.None });
				}
				catch (JsonException ex)
				{
					_logger.Warn(ex, $"[SilentSSO] Token exchange response could not be parsed " +
					                 $"(HTTP {(int)response.StatusCode}); treating as transient.");
					throw new HttpClientException(ex, "Token exchange response could not be parsed");
				}

				// result can be null, so null-conditional access is used here; a 400 with error
				// 'invalid_grant' and a 200 that carries an error both count as rejections and
				// return null.
				if (!response.IsSuccessStatusCode || !string.IsNullOrEmpty(result?.Error))
				{
					_logger.Warn($"[SilentSSO] Token exchange rejected: HTTP {(int)response.StatusCode}, " +
					             $"error '{result?.Error}', " +
					             $"description '{result?.ErrorDescription}'.");
					return null;
				}

				// A success with no error still needs an id_token; only that token is returned,
				// and the access token is ignored.
				if (string.IsNullOrEmpty(result?.IdToken))
				{
					_logger.Warn("[SilentSSO] Token exchange succeeded but returned no id token.");
					return null;
				}

				_logger.Info($"[SilentSSO] Token exchange completed successfully (HTTP {(int)response.StatusCode}).");
				return result.IdToken;
			}
		}

		
		protected virtual string ResolveExchangeUrl()
		{
			// Null-conditional access gives null when AppSettings is null, and ExchangeAsync
			// treats that as not configured.
			return ConfigurationManager.AppSettings?[TOKEN_EXCHANGE_URL_SETTING_KEY];
		}

		private static bool IsTransientStatusCode(HttpStatusCode statusCode)
		{
			// For example, 500, 503 and 429 are transient, while 400, 401 and 404 are not.
			return (int)statusCode >= 500 || statusCode == HttpStatusCode.TooManyRequests;
		}
	}
}
