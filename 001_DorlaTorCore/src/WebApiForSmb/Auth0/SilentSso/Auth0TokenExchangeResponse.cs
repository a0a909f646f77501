/*
 * Holds the JSON body returned by the token-exchange endpoint and maps its snake_case fields to
 * properties; ExchangeAsync reads only Error, ErrorDescription and IdToken.
 */
using Newtonsoft.Json;

namespace DorlaTor.Core.WebApiForSmb.Auth0.SilentSso
{
	
	public class Auth0TokenExchangeResponse
	{
		
		[JsonProperty("access_token")]
		public string AccessToken { get; set; }

		
		[JsonProperty("id_token")]
		public string IdToken { get; set; }

		[JsonProperty("token_type")]
		public string TokenType { get; set; }

		[JsonProperty("expires_in")]
		public int? ExpiresIn { get; set; }

		
		[JsonProperty("error")]
		public string Error { get; set; }

		[JsonProperty("error_description")]
		public string ErrorDescription { get; set; }
	}
}
