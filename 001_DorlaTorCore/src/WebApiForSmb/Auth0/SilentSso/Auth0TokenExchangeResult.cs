using DorlaTor.Core.Ipc.Model;

namespace DorlaTor.Core.WebApiForSmb.Auth0.SilentSso
{
	/// <summary>
	/// Outcome of an SSO login attempt.
	/// </summary>
	public class SsoLoginResult
	{
		/// <summary>
		/// How the attempt ended.
		/// </summary>
		public SsoLoginOutcome Outcome { get; set; }

		/// <summary>
		/// The login result of the attempt.
		/// </summary>
		public LoginCallResult LoginResult { get; set; }
	}

	/// <summary>
	/// Result of an Entra ID silent-token acquisition.
	/// </summary>
	public class EntraTokenResult
	{
		/// <summary>
		/// How the acquisition ended.
		/// </summary>
		public EntraTokenOutcome Outcome { get; set; }

		/// <summary>The OIDC ID token.</summary>
		public string Token { get; set; }
	}
}
