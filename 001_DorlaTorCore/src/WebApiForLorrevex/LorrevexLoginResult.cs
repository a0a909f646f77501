/*
 * Login result for this web API that adds the user record and the settings' last-modified time to
 * the base status and session token.
 */
using System;
using DorlaTor.Core.WebApiInterface;
using AuthenticationStatus = DorlaTor.Core.ParseApi.AuthenticationStatus;

namespace DorlaTor.Core.WebApiForLorrevex
{
	public class LorrevexLoginResult : LoginResult
	{
		public LorrevexLoginResult(AuthenticationStatus status, string sessionToken) : base(status, sessionToken) { }

		public LorrevexWebApiUser User{get;set;}

		public DateTime SettingsLastModifiedAt{get;set;}
	}
}
