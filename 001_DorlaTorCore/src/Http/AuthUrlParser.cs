using System;
using System.Collections.Specialized;
using System.Linq;
using System.Web;
using DorlaTor.Core.Misc;

namespace DorlaTor.Core.Http
{
    /// <summary>
    /// Utility class for parsing and validating authentication callback URLs.
    /// </summary>
    public static class AuthUrlParser
    {
        /// <summary>
        /// Parses and validates an authentication callback URL, extracting query parameters.
        /// Supports both standard query string format (scheme://host/path?params) and
        /// the format where tokens appear in the fragment (scheme://host/path#id_token=...&amp;access_token=...).
        /// Validates that the URL uses a supported schema and is from a trusted domain.
        /// </summary>
        /// <param name="callbackUrl">The full callback URL to parse</param>
        /// <returns>NameValueCollection containing the parsed query parameters</returns>
        /// <exception cref="ArgumentException">Thrown when the URL is invalid or from an untrusted source</exception>
        public static NameValueCollection ParseAndValidate(string callbackUrl)
        {
            if (string.IsNullOrEmpty(callbackUrl))
            {
                throw new ArgumentException("Callback URL cannot be null or empty", nameof(callbackUrl));
            }

            // Validate schema - must be one of our supported schemas
            var lowerUrl = callbackUrl.ToLowerInvariant();
            // The match ignores case, because both sides are lowercased before the ordinal prefix
            // check. An upper-case scheme still matches.
            var hasValidSchema = Constants.SupportedSchemas
                .Any(schema => lowerUrl.StartsWith(schema.ToLowerInvariant() + "://", StringComparison.Ordinal));

            if (!hasValidSchema)
            {
                var expectedSchemas = string.Join(", ", Constants.SupportedSchemas.Select(s => s + "://"));
                throw new ArgumentException("Invalid callback URL scheme. Expected one of: " + expectedSchemas,
                    nameof(callbackUrl));
            }

            // Extract host for domain validation using proper Uri parsing for robustness
            string host;
            try
            {
                // The host checked is the one Uri resolves, after any user info and without the
                // port.
                var uri = new Uri(callbackUrl);
                host = uri.Host;
            }
            catch (UriFormatException ex)
            {
                throw new ArgumentException("Callback URL is not a valid URI: " + callbackUrl,
                    nameof(callbackUrl), ex);
            }

            // The domain is checked before any parameter is read, so a rejected host never yields
            // parameters.
            if (!ConfigurationManager.IsAllowedDomain(host))
            {
                throw new ArgumentException("Callback URL host '"
                                            + host
                                            + "' is not from a trusted domain", nameof(callbackUrl));
            }

            // Check for fragment first (#id_token=..., #access_token=..., #state=...)
            var parsedContent = callbackUrl;
            // The fragment wins. When a '#' is present, everything after the first '#' is parsed
            // and any '?' query before it is ignored.
            var hashIndex = parsedContent.IndexOf("#", StringComparison.InvariantCultureIgnoreCase);

            if (hashIndex != -1)
            {
                parsedContent = parsedContent.Substring(hashIndex + 1);
            }
            else
            {
                // Fall back to standard query string (?param=value&...)
                var queryIndex = parsedContent.IndexOf("?", StringComparison.InvariantCultureIgnoreCase);

                if (queryIndex != -1)
                {
                    // Only this branch escapes '+'. Here a literal plus survives ParseQueryString,
                    // while in fragments '+' still decodes to a space.
                    parsedContent = parsedContent.Substring(queryIndex + 1);
                    // Handle URL encoding issues where + characters may not be properly encoded
                    parsedContent = parsedContent.Replace("+", "%2B");
                }
                else
                {
                    throw new ArgumentException("Invalid callback URL - no query string or fragment found: " 
                                                + callbackUrl, nameof(callbackUrl));
                }
            }

            // Validate that we have query parameters to parse
            if (string.IsNullOrEmpty(parsedContent))
            {
                // Reached when the URL ends right after '?' or '#'.
                throw new ArgumentException("Callback URL has an empty query string or fragment", 
                    nameof(callbackUrl));
            }

            // A repeated key yields its values joined by commas when read through
            // NameValueCollection.Get.
            return HttpUtility.ParseQueryString(parsedContent);
        }
    }
}
