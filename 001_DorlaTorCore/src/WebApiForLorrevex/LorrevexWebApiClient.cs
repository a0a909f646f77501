/*
 * Talks to a REST API for installation registration, login, sign-up, session checks, VPN location
 * lists, favorites and a smart widget, and turns the JSON replies into user, config and status
 * objects. Every HTTP verb helper goes through the private SendRequest. It adds a Bearer header
 * when a session token is given, and raises SessionStatusChecked with Ok when a response comes
 * back or with SessionEnded on a 401 before rethrowing. A successful Login, SignUp or QuickLogin
 * builds a LorrevexWebApiUser, subscribes its UpdateStatus to that event and keeps it in the user
 * field, which GetCurrentUser returns and Logout unsubscribes. ReadException attaches the parsed
 * JSON error body to failed requests, and CanRetryLogin reads that body's error code.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Net;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NLog;
using DorlaTor.Core.Services;
using DorlaTor.Core.WebApiInterface;
using SessionStatus = DorlaTor.Core.WebApiInterface.SessionStatus;
using AuthenticationStatus = DorlaTor.Core.ParseApi.AuthenticationStatus;

namespace DorlaTor.Core.WebApiForLorrevex
{
    public class LorrevexWebApiClient : WebApiClientBase, IWebApiClient
    {
        /// <summary>
        /// Shared by every instance; used only where failures are logged instead of rethrown.
        /// </summary>
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Error code that CanRetryLogin checks in the parsed error body: a 403 carrying it is
        /// still retried, while any other 403 is not.
        /// </summary>
        private const Int32 ErrCodeNoLicense = 12;

        /// <summary>
        /// Compared in ReadException, where 422 validation replies get their message pulled from
        /// nested "msg" fields.
        /// </summary>
        private const HttpStatusCode HttpStatusUnprocessableEntity = (HttpStatusCode)422;

        /// <summary>
        /// Set by a successful login, sign-up or quick login, and also by a quick login that finds
        /// the account expired. May start as null when the parameterless constructor finds a
        /// non-Lorrevex current user.
        /// </summary>
        private LorrevexWebApiUser user;

        /// <summary>
        /// Shape of a JSON error body; ReadException deserializes it and stores it as
        /// CaughtWebException.ExceptionDetails.
        /// </summary>
        private class WebApiErrorDetails : IWebExDetails
        {
            /// <summary>
            /// With DefaultValueHandling.Populate, a body with no "code" yields ErrorCode -1 rather
            /// than 0.
            /// </summary>
            [JsonProperty("code", DefaultValueHandling = DefaultValueHandling.Populate),
             DefaultValue(-1)]
            public Int32 ErrorCode { get; set; }

            // result should not be attached to error report
            [JsonIgnore]
            public string Result => String.Empty;

            /// <summary>
            /// For 422 replies, ReadException overwrites this with the first "msg" found anywhere
            /// in the body.
            /// </summary>
            [JsonProperty("message")]
            public string Message { get; set; }

            [JsonIgnore]
            public string MessageCode => String.Empty;
        }

        /// <summary>
        /// Bound from $.data.vpn in CreateUser, which copies AccessKey into the user's VpnUsername
        /// and SecretKey into VpnPassword.
        /// </summary>
        private class LorrevexVpnCredentials
        {
            public String AccessKey { get; set; }
            public String SecretKey { get; set; }
        }

        /// <summary>
        /// Raised with a token and status whenever a request carries a session token; subscribers
        /// are the UpdateStatus methods of logged-in users, which store the status per token.
        /// </summary>
        internal event SessionStatusCheckedHandler SessionStatusChecked;

        /// <summary>
        /// True switches the location request path to vpnlocations/debug-wlvpn.
        /// </summary>
        public Boolean DummyLocationsEnabled { get; internal set; }
        /// <summary>
        /// False appends ?wlvpnDisabled=true to the location request.
        /// </summary>
        public Boolean DummyLocationsPointToWlvpn { get; internal set; }

        /// <summary>
        /// The as-cast leaves user null when the current user is not a LorrevexWebApiUser.
        /// </summary>
        internal LorrevexWebApiClient() : this(WebApi.CurrentUser as LorrevexWebApiUser)
        {
        }

        internal LorrevexWebApiClient(LorrevexWebApiUser user)
        {
            this.user = user;
        }

        /// <summary>
        /// Sends no body; status events and Authorization come from SendRequest.
        /// </summary>
        private WebApiResponse<TResult> Get<TResult>(Uri uri, string sessionToken = null, RequestOptions options = null)
            where TResult : class
        {
            return SendRequest<TResult>(uri, "GET", null, sessionToken, options);
        }

        private WebApiResponse<TResult> Delete<TResult>(Uri uri, string sessionToken = null,
            RequestOptions options = null)
            where TResult : class
        {
            return SendRequest<TResult>(uri, "DELETE", null, sessionToken, options);
        }

        /// <summary>
        /// Asks app/config without a session token. It returns null when there is no reply or no
        /// $.data.config section. On success it also stores the config in WebApi.AppConfig.
        /// </summary>
        public IAppConfig GetAppConfig()
        {
            var uri = BuildUri("app/config");
            var json = (JToken) Get<JToken>(uri);
            if (json == null)
            {
                return null;
            }

            var confToken = json.SelectToken("$.data.config");
            if (confToken == null)
            {
                return null;
            }

            var conf = confToken.ToObject<LorrevexAppConfig>();
            WebApi.AppConfig = conf;
            return conf;
        }

        #region IWebApiClient implementation

        /// <summary>
        /// Ignores auth and returns the stored user.
        /// </summary>
        IWebApiUser IWebApiClient.GetCurrentUser(IWebApiAuth auth)
        {
            // needed for a trick of LorrevexAccountSettingsView_Account
            return user;
        }

        /// <summary>
        /// A non-Lorrevex auth becomes null here, which GetVpnConfigs accepts: it then sends no
        /// token and sets no username.
        /// </summary>
        IVpnConfigs IWebApiClient.GetVpnConfigs(IWebApiAuth auth, IVpnConfigsCache cache)
        {
            var lorrevexAuth = auth as LorrevexWebApiAuth;
            return GetVpnConfigs(lorrevexAuth, cache);
        }

        /// <summary>
        /// Login reads auth.Username directly, so auth must be a LorrevexWebApiAuth.
        /// </summary>
        LoginResult IWebApiClient.Login(IWebApiAuth auth, string installationId)
        {
            var lorrevexAuth = auth as LorrevexWebApiAuth;
            return Login(lorrevexAuth, installationId);
        }

        /// <summary>
        /// A non-Lorrevex auth gives a null token, so Logout only unsubscribes the current user and
        /// returns false.
        /// </summary>
        Boolean IWebApiClient.Logout(IWebApiAuth auth, string installationId)
        {
            var lorrevexAuth = auth as LorrevexWebApiAuth;
            return Logout(lorrevexAuth?.SessionToken, installationId);
        }

        /// <summary>
        /// Goes to the token overload, which uses default request options, unlike the public
        /// overload that sets ThrowExceptions to false.
        /// </summary>
        WebApiResponse<SmartWidgetData> IWebApiClient.GetSmartWidgetData(IWebApiAuth auth)
        {
            var lorrevexAuth = auth as LorrevexWebApiAuth;
            return GetSmartWidgetData(lorrevexAuth?.SessionToken);
        }

        #endregion

        public IWebApiUser GetCurrentUser(String sessionToken)
        {
            // needed for a trick of LorrevexAccountSettingsView_Account
            return user;
        }

        /// <summary>
        /// Registers this machine with its platform, machine name, GeoIP country code and time
        /// zone, and the app name and version. geoIp must not be null. Retries follow
        /// CanRetryGenericApiRequest. A 409 returns quietly, and any other web error propagates.
        /// </summary>
        public void CreateInstallation(String installationId, GeoIpInfo geoIp, String appVersion, String appName)
        {
            var uri = BuildUri("app/installations");
            // Note that this request is being sent BEFORE login, hence no Session Token.
            try
            {
                var res = Post<JToken>(uri, new
                {
                    platform = "windows",
                    installationId,
                    name = Environment.MachineName,
                    countryCode = geoIp.CountryCode,
                    appName,
                    appVersion,
                    bundleName = "com.dorlator",
                    timezone = geoIp.TimeZone,
                }, options: new RequestOptions
                {
                    CanRetry = CanRetryGenericApiRequest
                });
            }
            catch (CaughtWebException cwe)
            {
                if (cwe.HttpStatus == HttpStatusCode.Conflict)
                    // app/installations is supposed to return conflict when an installation with the same
                    // login already exists. This is exactly what we want, so let's return.
                    return;
                throw;
            }
        }

        /// <summary>
        /// True only for an HTTP 200 reply; the token is sent as a Bearer header when present.
        /// </summary>
        public bool CanAccessProbeUri(String sessionToken)
        {
            var uri = BuildUri("app/probe");
            var apiResult = Get<object>(uri, sessionToken);
            return apiResult.HttpStatus == HttpStatusCode.OK;
        }

        /// <summary>
        /// A fresh cache is returned without a request; otherwise the locations are fetched. In
        /// both cases a missing Nearest falls back to the first Public entry.
        /// </summary>
        public IVpnConfigs GetVpnConfigs(LorrevexWebApiAuth auth, IVpnConfigsCache cache)
        {
            LorrevexVpnConfigs vpnConfigsRet;
            if (cache != null && !cache.IsCacheStale())
            {
                // The generic cache read is cast to the concrete type.
                vpnConfigsRet = (LorrevexVpnConfigs) cache.GetCachedConfigs<LorrevexVpnConfigs>();
            }
            else
            {
                // NOTE: wlvpn is default now so we don't pass anything special
                // We can still read 'wlvpnDisabled' if needed in case of emergency.
                var lorrevexEnv = DummyLocationsEnabled ? "vpnlocations/debug-wlvpn" : "vpnlocations";
                // Example: both flags false give the relative path
                // "app/vpnlocations/public,recommended,nearest?wlvpnDisabled=true".
                var debugWlvpnQueryStringItem = DummyLocationsPointToWlvpn ? String.Empty : "?wlvpnDisabled=true";
                var uri = BuildUri($"app/{lorrevexEnv}/public,recommended,nearest" + debugWlvpnQueryStringItem);
                // ThrowExceptions is false, so a failed request should not throw here; a missing
                // body leads to the empty result below.
                var json = (JToken) Get<JToken>(uri, auth?.SessionToken, new RequestOptions
                {
                    ThrowExceptions = false
                });

                // Accepts locations nested under data.vpnlocations or placed directly under data.
                var jsonPart = json?.SelectToken("$.data.vpnlocations") ?? json?.SelectToken("$.data");
                if (jsonPart == null)
                {
                    // Empty result is OK here (in this version of DorlaTor)
                    return new LorrevexVpnConfigs {Username = auth?.Username};
                }

                // The username comes from auth, not from the reply.
                vpnConfigsRet = jsonPart.ToObject<LorrevexVpnConfigs>();
                vpnConfigsRet.Username = auth?.Username;
            }

            // Only fills Nearest when it is missing and Public has at least one entry; an empty
            // Public list leaves Nearest null.
            if (vpnConfigsRet.Nearest == null && vpnConfigsRet.Public != null && vpnConfigsRet.Public.Count > 0)
            {
                vpnConfigsRet.Nearest = vpnConfigsRet.Public.FirstOrDefault();
            }

            return vpnConfigsRet;
        }

        /// <summary>
        /// Registers an account with plan "device", sending the extra X-Accept-Account header. The
        /// password is masked in logs, and ThrowExceptions makes HTTP failures propagate. A reply
        /// without a JWT, a user or VPN keys gives Failure with an empty token.
        /// </summary>
        public LorrevexLoginResult SignUp(LorrevexWebApiAuth auth, String installationId, String uuid)
        {
            var uri = BuildUri("accounts/register");
            var data = new
            {
                email = auth.Username,
                password = auth.Password,
                installationId = installationId,
                uuid = uuid,
                plan = "device",
            };
            var requestOpts = new RequestOptions
            {
                ThrowExceptions = true,
                StringsToSanitizeInLogs = new[] {auth.Password}
            };
            var headers = new WebHeaderCollection {{ "X-Accept-Account", " Personal" }};
            var apiResponse = Post<JToken>(uri, data, null, requestOpts, headers);
            var user = CreateUser(auth, apiResponse);

            if (user == null)
            {
                return new LorrevexLoginResult(AuthenticationStatus.Failure, string.Empty);
            }

            // Subscribes before storing. Logout later removes only the handler of whichever user
            // is stored at that time.
            SessionStatusChecked += user.UpdateStatus;
            this.user = user;

            // IsExpired comes from the status that CreateUser just recorded from the response
            // headers under the new token.
            return new LorrevexLoginResult(user.AccountAndSessionStatus.IsExpired
                    ? AuthenticationStatus.Expierd
                    : AuthenticationStatus.Success, user.AuthDetails.SessionToken) {User = user};
        }

        /// <summary>
        /// Restores a session from a saved token and saved VPN keys, without a password. The
        /// session check runs with raiseEvents off, so the status is recorded only on this new user
        /// through UpdateStatus. Only the Ok, not-expired case loads favorites and subscribes the
        /// user to status events.
        /// </summary>
        public LorrevexLoginResult QuickLogin(LorrevexWebApiAuth auth, string vpnAccessKey, string vpnSecretKey)
        {
            var status = CheckSessionStatus(auth.SessionToken, false);
            var sessionStatus = status.SessionStatus;

            var user = new LorrevexWebApiUser
            {
                AuthDetails = auth,
                VpnUsername = vpnAccessKey,
                VpnPassword = vpnSecretKey
            };
            user.UpdateStatus(auth.SessionToken, status);

            // CheckSessionStatus reports Ok for a 401 whose headers mark the account expired, so
            // an expired account reaches the third branch, not this one.
            if (sessionStatus == SessionStatus.Ok && !status.IsExpired)
            {
                var favoriteLocations = GetFavoriteLocations(auth.SessionToken);
                user.UserPreferences = new LorrevexWebApiUser.UserPrefs
                {
                    FavoriteLocations = favoriteLocations
                };

                SessionStatusChecked += user.UpdateStatus;
                this.user = user;
                return new LorrevexLoginResult(AuthenticationStatus.Success, auth.SessionToken) {User = user};
            }
            else if (sessionStatus.HasFlag(SessionStatus.SessionEnded))
            {
                // A 401 without the expiry marker lands here; the user is not stored.
                return new LorrevexLoginResult(AuthenticationStatus.Failure, null);
            }
            else if (status.IsExpired)
            {
                // The expired user is kept as current but not subscribed to SessionStatusChecked.
                this.user = user;
                return new LorrevexLoginResult(AuthenticationStatus.Expierd, auth.SessionToken);
            }
            else
            {
                // Some other failure
                return null;
            }
        }

        /// <summary>
        /// Login statuses that are never retried: 400, 401, 409 and 422.
        /// </summary>
        private static readonly HashSet<int> noLoginRetriesStatuses = new HashSet<int> {401, 400, 409, 422};

        /// <summary>
        /// Same flow as SignUp but against app/auth, with retries decided by CanRetryLogin and no
        /// extra header.
        /// </summary>
        public LorrevexLoginResult Login(LorrevexWebApiAuth auth, string installationId)
        {
            var uri = BuildUri("app/auth");
            var data = new
            {
                email = auth.Username,
                password = auth.Password,
                installationId = installationId
            };
            var requestOpts = new RequestOptions
            {
                ThrowExceptions = true,
                CanRetry = CanRetryLogin,
                StringsToSanitizeInLogs = new[] {auth.Password}
            };
            var apiResponse = Post<JToken>(uri, data, null, requestOpts);
            var user = CreateUser(auth, apiResponse);

            if (user == null)
            {
                return new LorrevexLoginResult(AuthenticationStatus.Failure, string.Empty);
            }

            SessionStatusChecked += user.UpdateStatus;
            this.user = user;

            return new LorrevexLoginResult(user.AccountAndSessionStatus.IsExpired
                    ? AuthenticationStatus.Expierd
                    : AuthenticationStatus.Success, user.AuthDetails.SessionToken) {User = user};
        }

        /// <summary>
        /// Needs all three of $.data.jwt.token, $.data.user and $.data.vpn. If any is missing it
        /// returns null and leaves auth unchanged.
        /// </summary>
        LorrevexWebApiUser CreateUser(LorrevexWebApiAuth auth, WebApiResponse<JToken> apiResponse)
        {
            var rootObject = apiResponse.Content;
            var token = rootObject.SelectToken("$.data.jwt.token")?.Value<string>();
            if (token == null)
            {
                return null;
            }

            var user = rootObject.SelectToken("$.data.user")?.ToObject<LorrevexWebApiUser>();
            if (user == null)
            {
                return null;
            }

            var vpnCredentials = rootObject.SelectToken("$.data.vpn")?.ToObject<LorrevexVpnCredentials>();
            if (vpnCredentials == null)
            {
                return null;
            }

            // Written into auth only after all parts are found; the user's session status is keyed
            // by this token.
            auth.SessionToken = token;

            user.AuthDetails = auth;

            user.VpnUsername = vpnCredentials.AccessKey;
            user.VpnPassword = vpnCredentials.SecretKey;

            // Left null when the reply has no userPreferences, which disables local favorite
            // lookups for this user.
            user.UserPreferences = rootObject.SelectToken("$.data.userPreferences")?.ToObject<LorrevexWebApiUser.UserPrefs>();

            user.UpdateStatus(auth.SessionToken, 
                new AccountAndSessionStatus(SessionStatus.Ok, apiResponse.Headers));

            return user;
        }

        /// <summary>
        /// Always unsubscribes the current user first, even when there is no token to log out with.
        /// It returns false for an empty token or a 5xx reply, and true for success, any other HTTP
        /// error or an unexpected exception, which is logged.
        /// </summary>
        public Boolean Logout(String sessionToken, String installationId)
        {
            if (user != null)
            {
                SessionStatusChecked -= user.UpdateStatus;
            }

            if (String.IsNullOrEmpty(sessionToken))
            {
                return false;
            }

            var uri = BuildUri("app/logout");
            bool logoutOk = true;
            try
            {
                // Allows one retry, under the generic retry rules.
                Post<object>(uri, new {installationId = installationId}, sessionToken,
                    new RequestOptions
                    {
                        NumRetries = 1,
                        CanRetry = CanRetryGenericApiRequest
                    }
                );
            }
            catch (CaughtWebException webex)
            {
                if (webex.HttpStatus.HasValue && (Int32) webex.HttpStatus.Value >= 500)
                {
                    // nothing to do about it in 5xx
                    logoutOk = false;
                }

                // ignore all other exceptions here, because 
                // technically the logout action has succeeded in any case.
            }
            catch (Exception e)
            {
                Logger.Error(e, "Unexpected error while logging out.");
            }

            return logoutOk;
        }

        /// <summary>
        /// Return WebApiResponse<JToken> on success (regardless of status code)
        /// or throw.
        /// </summary>
        public WebApiResponse<TResult> Post<TResult>(Uri uri, object dataToSend, String sessionToken = null,
            RequestOptions options = null, WebHeaderCollection headers = null) where TResult : class
        {
            return SendRequest<TResult>(uri, "POST", dataToSend, sessionToken, options, headers);
        }

        /// <summary>
        /// Like Post but without extra headers.
        /// </summary>
        public WebApiResponse<TResult> Put<TResult>(Uri uri, object dataToSend, String sessionToken = null,
            RequestOptions options = null)
            where TResult : class
        {
            return SendRequest<TResult>(uri, "PUT", dataToSend, sessionToken, options);
        }

        public WebApiFile PostFile(string filePath, string contentType, string sessionToken,
            RequestOptions opts = null)
        {
            return null;
        }

        /// <summary>
        /// ThrowExceptions is false, so a failed call returns the response status instead of
        /// throwing. HttpStatus is 0 when there is no response at all, and Content is null when
        /// $.data.smartNotification is absent. auth must not be null.
        /// </summary>
        public WebApiResponse<SmartWidgetData> GetSmartWidgetData(LorrevexWebApiAuth auth)
        {
            var uri = BuildUri("app/smartwidgets/first");
            var webApiResponse = Get<JToken>(uri, auth.SessionToken, new RequestOptions
            {
                ThrowExceptions = false
            });
            var json = webApiResponse?.Content?.SelectToken("$.data.smartNotification");
            var widgetData = new WebApiResponse<SmartWidgetData>
            {
                HttpStatus = webApiResponse?.HttpStatus ?? 0,
                Headers = webApiResponse?.Headers,
                Content = json?.ToObject<SmartWidgetData>(),
            };
            return widgetData;
        }

        /// <summary>
        /// Returns true for 200 or 201 only; any other status or a null response gives false.
        /// </summary>
        public bool AddLocationToFavorites(string locationId, string sessionToken)
        {
            var uri = BuildFavoritesUri(locationId);
            // content is not parsed to anything, because it returns location fully parsed, which is not
            // what we want to do here. Also, 204 content is empty - which normally causes parse
            // failure in our system. I.e. WebApiResponse.Content==null and it's supposed to stay null.
            var favsResponse = Post<JToken>(uri, null, sessionToken, new RequestOptions
            {
                ThrowExceptions = false
            });
            return favsResponse?.HttpStatus == HttpStatusCode.OK || favsResponse?.HttpStatus == HttpStatusCode.Created;
        }

        /// <summary>
        /// Only 200 counts as success.
        /// </summary>
        public bool RemoveLocationFromFavorites(string locationId, string sessionToken)
        {
            var uri = BuildFavoritesUri(locationId);
            var favsResponse = Delete<JToken>(uri, sessionToken, new RequestOptions
            {
                ThrowExceptions = false
            });
            return favsResponse?.HttpStatus == HttpStatusCode.OK;
        }

        /// <summary>
        /// A null token returns SessionEnded without a request. The inner Get already raises
        /// SessionStatusChecked through SendRequest; raiseEvents only controls the extra raise
        /// here. Only a 401 without the account-expired marker yields SessionEnded. A null reply,
        /// any other web error or a non-web exception all report Ok.
        /// </summary>
        public AccountAndSessionStatus CheckSessionStatus(String sessionToken, Boolean raiseEvents = true)
        {
            if (sessionToken == null) return new AccountAndSessionStatus(SessionStatus.SessionEnded, false, false);

            var sessionStatus = SessionStatus.Ok;

            var uri = BuildUri("app/auth");
            WebApiResponse<object> resp = null;
            try
            {
                resp = Get<object>(uri, sessionToken);
                if (resp == null) return new AccountAndSessionStatus(SessionStatus.Ok, false, false);

                if (raiseEvents)
                {
                    RaiseSessionStatusChecked(sessionToken, sessionStatus, resp.Headers);
                }
            }
            catch (CaughtWebException ex)
            {
                if (ex.HttpStatus.HasValue && ex.HttpStatus.Value == HttpStatusCode.Unauthorized)
                {
                    // A 401 with the expiry marker means the account lapsed while the session
                    // stays valid, so the status stays Ok.
                    sessionStatus = ex.HttpHeaders.HasAccountExpired()
                        ? SessionStatus.Ok
                        : SessionStatus.SessionEnded;
                    if (raiseEvents)
                    {
                        RaiseSessionStatusChecked(sessionToken, sessionStatus, ex.HttpHeaders);
                    }

                    return new AccountAndSessionStatus(sessionStatus, ex.HttpHeaders);
                }
            }
            catch
            {
                return new AccountAndSessionStatus(SessionStatus.Ok, false, false);
            }

            // A non-401 web error also reaches this line, with resp still null.
            return new AccountAndSessionStatus(sessionStatus, resp?.Headers);
        }

        /// <summary>
        /// Uses default request options, unlike the public overload that sets ThrowExceptions to
        /// false.
        /// </summary>
        private WebApiResponse<SmartWidgetData> GetSmartWidgetData(String sessionToken)
        {
            var uri = BuildUri("app/smartwidgets/first");
            var webApiResponse = Get<JToken>(uri, sessionToken);
            var json = webApiResponse?.Content?.SelectToken("$.data.smartNotification");
            var widgetData = new WebApiResponse<SmartWidgetData>
            {
                HttpStatus = webApiResponse?.HttpStatus ?? 0,
                Headers = webApiResponse?.Headers,
                Content = json?.ToObject<SmartWidgetData>(),
            };
            return widgetData;
        }

        /// <summary>
        /// Returns the distinct ids of the favorite locations. A missing section or any failure,
        /// including a null list that makes the HashSet constructor throw, gives an empty set. The
        /// returned set uses the default string comparer.
        /// </summary>
        private HashSet<string> GetFavoriteLocations(string sessionToken)
        {
            try
            {
                var uri = BuildUri("app/vpnlocations/favorite");
                var favoriteVpnLocations = ((JToken) Get<JToken>(uri, sessionToken, new RequestOptions
                {
                    ThrowExceptions = false
                }))?
                    .SelectToken("$.data.vpnlocations.favorite");

                if (favoriteVpnLocations == null)
                {
                    return new HashSet<string>();
                }

                var configs = favoriteVpnLocations.ToObject<List<LorrevexVpnConfig>>();
                var ret = configs?.Select(c => c.Id).Distinct();
                return new HashSet<string>(ret);
            }
            catch (Exception e)
            {
                // The class will work just fine without favorite locations support. Not important enough
                // to ask user to retry.
                Logger.Warn(e, "Unexpected exception while fetching favorite locations.");
                return new HashSet<string>();
            }
        }

        /// <summary>
        /// Skips null tokens, because users store statuses in a dictionary keyed by token.
        /// </summary>
        private void RaiseSessionStatusChecked(string sessionToken, SessionStatus sessionStatus,
            WebHeaderCollection apiResponseHeaders)
        {
            if (sessionToken == null)
            {
                return;
            }

            SessionStatusChecked?.Invoke(sessionToken,
                new AccountAndSessionStatus(sessionStatus, apiResponseHeaders));
        }

        /// <summary>
        /// Only enriches errors whose response content type contains "json". The body is
        /// deserialized into WebApiErrorDetails, and for 422 its Message is replaced by the first
        /// "msg" found at any depth. Example: {"message":"Validation
        /// failed","errors":[{"msg":"Email taken"}]} gives Message "Email taken".
        /// </summary>
        protected override Exception ReadException(Exception ex)
        {
            var webex = base.ReadException(ex);
            var wc = webex as CaughtWebException;
            if (wc != null && wc.ResponseContentType != null && wc.ResponseContentType.Contains("json"))
            {
                var details = JsonConvert.DeserializeObject<WebApiErrorDetails>(wc.ResponseText);

                // LORREVEX responds with 422 when validation fails (who would've guessed) and sets "message" to 
                // either some general field error (if the error is not related to validation of particular
                // field) or field-specific validation message.
                // Since we do not know field name and we do not know whether we have specific error message,
                // another way must be used to grab the message from the json).
                if (wc.HttpStatus == HttpStatusUnprocessableEntity && !String.IsNullOrWhiteSpace(wc.ResponseText))
                {
                    // SessionManager (see RegistrationError) relies on validation message being set in 
                    // WebApiErrorDetails.Message - and only if the the actual error
                    // has to do with registration fields (login (email), password, or waitlist).

                    // first non-empty message
                    JToken msg = JObject.Parse(wc.ResponseText).SelectTokens("$..msg").FirstOrDefault();

                    if (msg != null)
                    {
                        details.Message = msg.Value<string>();
                    }
                }

                wc.ExceptionDetails = details;
            }

            // Non-web exceptions come back as the base class produced them.
            return wc ?? webex;
        }

        /// <summary>
        /// Adds the Bearer header to the caller's header collection, changing it, then calls the
        /// base overload, which takes headers before options. Any non-null response counts as Ok,
        /// even a non-2xx reply when ThrowExceptions is false. A 401 raises SessionEnded before
        /// rethrowing, and other exceptions pass through unchanged.
        /// </summary>
        private WebApiResponse<TResult> SendRequest<TResult>(Uri uri, string method, object dataToSend,
            string sessionToken = null, RequestOptions options = null, WebHeaderCollection headers = null)
            where TResult : class
        {
            if (headers == null)
            {
                headers = new WebHeaderCollection();
            }

            if (!string.IsNullOrEmpty(sessionToken))
            {
                headers.Add("Authorization", ("Bearer " + sessionToken));
            }

            try
            {
                var res = this.SendRequest<TResult>(uri, method, dataToSend, sessionToken, headers, options);
                if (res != null)
                {
                    var sessionStatus = SessionStatus.Ok;
                    RaiseSessionStatusChecked(sessionToken, sessionStatus, res.Headers);
                }

                return res;
            }
            catch (CaughtWebException ex)
            {
                if (ex.HttpStatus.HasValue && ex.HttpStatus.Value == HttpStatusCode.Unauthorized)
                {
                    var sessionStatus = SessionStatus.SessionEnded;
                    RaiseSessionStatusChecked(sessionToken, sessionStatus, ex.HttpHeaders);
                }

                throw;
            }
        }

        /// <summary>
        /// Example: id "abc" gives the relative path "app/vpnlocations/abc/favorite".
        /// </summary>
        private Uri BuildFavoritesUri(string locationId)
        {
            return BuildUri("app/vpnlocations/" + locationId + "/favorite");
        }

        /// <summary>
        /// Appends the relative path to the path of Host + "api/"; for example, "app/probe" becomes
        /// ".../api/app/probe".
        /// </summary>
        private Uri BuildUri(string relativeUrl)
        {
            var uriBuilder = new UriBuilder(Host + "api/");
            uriBuilder.Path += relativeUrl;
            return uriBuilder.Uri;
        }

        /// <summary>
        /// Traces: no HTTP status gives false; 400, 401, 409 and 422 give false; 403 gives true
        /// only when the error code is ErrCodeNoLicense; any other status, such as 404 or 500,
        /// gives true.
        /// </summary>
        private bool CanRetryLogin(Exception ex)
        {
            var wx = ex as CaughtWebException;
            if (wx?.HttpStatus == null)
            {
                // Null status indicates that the HTTP request might have / probably reached the server
                // but then something else went wrong (like timeout or connection closed). Sending the
                // login request again might result in weird behaviour (like account locking because of
                // X invalid password attempts - there were 4XX HTTP code, but also null statuses in logs)
                return false;
            }
            
            if (noLoginRetriesStatuses.Contains((int) wx.HttpStatus))
            {
                return false;
            }

            // Hack: Retry login on forbidden only if error code == kApiErrLicenseLimited, in case user
            // is already logged in on this installation. Apparently server does not deal with reinstalls
            // for this license limitation.
            return wx.HttpStatus != HttpStatusCode.Forbidden || wx.ExceptionDetails?.ErrorCode == ErrCodeNoLicense;
        }

        /// <summary>
        /// Traces: a status below 400 gives true, 400 to 499 gives false, 500 or above gives true,
        /// and a missing status or a non-web exception gives false.
        /// </summary>
        private bool CanRetryGenericApiRequest(Exception ex)
        {
            // Generic rules:
            // 1. Retry of 5XX internal server errors sounds like a good idea.
            // 2. Retries on 4XX status codes sound like a b-a-d idea.
            // 3. Without an HTTP status (no http response) there is no retry.
            var wx = ex as CaughtWebException;
            if (wx?.HttpStatus != null)
            {
                if (wx.HttpStatus >= HttpStatusCode.BadRequest)
                {
                    return wx.HttpStatus >= HttpStatusCode.InternalServerError;
                }

                return true;
            }

            return false;
        }
    }
}
