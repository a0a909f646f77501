/*
 * Holds a signed-in account's auth details, VPN credentials and favorite location ids, and finds
 * its session status in a static dictionary shared by all instances, keyed case-insensitively by
 * session token. The web client writes to that dictionary through UpdateStatus, both directly and
 * through its SessionStatusChecked event. AccountAndSessionStatus reads it under the same lock and
 * reports SessionEnded for a missing or unknown token. Favorite changes run on the thread pool
 * through a new client, and the local set changes only when the server call succeeds.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using DorlaTor.Core.Services;
using DorlaTor.Core.WebApiInterface;

namespace DorlaTor.Core.WebApiForLorrevex
{
    public class LorrevexWebApiUser : IWebApiUser
    {
        /// <summary>
        /// Shared across instances, so a status stored by any user object for a token is seen by
        /// every object holding that token; all access is under a lock on this dictionary.
        /// </summary>
        private static Dictionary<string, AccountAndSessionStatus> sessionStatuses =
            new Dictionary<string, AccountAndSessionStatus>(StringComparer.OrdinalIgnoreCase);
    
        internal class UserPrefs
        {
            // Deserialized by LoadFromCache (not REST service)
            // We can't change serialization nor deserialization since we rely on backward compatibility.
            [JsonProperty(ItemConverterType = typeof(FavLocationJsonConverter), NullValueHandling = NullValueHandling.Ignore)]
            public HashSet<String> FavoriteLocations { get; set; } 
                = new HashSet<String>(StringComparer.OrdinalIgnoreCase);
        }

        // Cache contains location objects, so we need to convert them into location ids.
        private class FavLocationJsonConverter : JsonConverter
        {
            public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
            {
                throw new NotSupportedException();
            }

            public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
            {
                String ret = null;
                if (reader is JTokenReader jr && reader.TokenType == JsonToken.StartObject)
                {
                    ret = jr.CurrentToken.SelectToken("$.objectId")?.Value<String>();
                    reader.Skip();
                }

                return ret;
            }

            public override bool CanConvert(Type objectType)
            {
                return typeof(LorrevexVpnConfig) == objectType;
            }
        }

        internal LorrevexWebApiUser()
        {
        }
        
        /// <summary>
        /// Requires AuthDetails to be set.
        /// </summary>
        public String Username => AuthDetails.Username;

        public String Password { get; set; }

        public LorrevexWebApiAuth AuthDetails { get; set; }
        IWebApiAuth IWebApiUser.AuthDetails => AuthDetails;
        String IWebApiUser.SessionToken => AuthDetails?.SessionToken;

        [JsonIgnore]
        public String VpnUsername { get; internal set; }

        [JsonIgnore]
        public String VpnPassword { get; internal set; }

        [JsonIgnore]
        public AccountAndSessionStatus AccountAndSessionStatus
        {
            // Reports SessionEnded when there is no token or no stored status for it.
            get
            {
                lock (sessionStatuses)
                {
                    if (AuthDetails?.SessionToken == null ||
                        !sessionStatuses.TryGetValue(AuthDetails?.SessionToken, out var res))
                    {
                        return new AccountAndSessionStatus(SessionStatus.SessionEnded, false, false);
                    }

                    return res;
                }
            }
        }

        /// <summary>
        /// Readable only inside this class, by the favorite methods below.
        /// </summary>
        [JsonIgnore]
        internal UserPrefs UserPreferences { private get; set; }

        /// <summary>
        /// Returns at once; IsFavoriteLocation reflects the change only after the background call
        /// succeeds, and a null UserPreferences records nothing.
        /// </summary>
        public void AddLocationToFavorites(string locationId)
        {
            System.Threading.ThreadPool.QueueUserWorkItem(st =>
            {
                if (WebApi.NewLorrevexWebApiClient().AddLocationToFavorites(locationId, AuthDetails?.SessionToken))
                {
                    UserPreferences?.FavoriteLocations.Add(locationId);
                }
            });
        }

        public void RemoveLocationFromFavorites(string locationId)
        {
            System.Threading.ThreadPool.QueueUserWorkItem(st =>
            {
                if (WebApi.NewLorrevexWebApiClient().RemoveLocationFromFavorites(locationId, AuthDetails?.SessionToken))
                {
                    UserPreferences?.FavoriteLocations.Remove(locationId);
                }
            });
        }

        /// <summary>
        /// Makes API call that determines whether current user's subscription is OK or not.
        /// Note that no event (user's pro session status) is raised by this method - but session
        /// status event may be raised (anyway).
        /// </summary>
        /// <param name="fallbackProbeUrl"></param>
        /// <returns></returns>
        public Boolean CheckInternetAccess(Uri fallbackProbeUrl)
        {
            // True only when app/probe answers 200 for this user's token; fallbackProbeUrl is not
            // read.
            return WebApi.NewLorrevexWebApiClient().CanAccessProbeUri(AuthDetails?.SessionToken);
        }

        public Boolean IsFavoriteLocation(string locationId)
        {
            return UserPreferences?.FavoriteLocations.Contains(locationId) ?? false;
        }

        /// <summary>
        /// Derived from the stored status, or from the SessionEnded default when the token is
        /// unknown.
        /// </summary>
        public Boolean IsAccountActive()
        {
            return !AccountAndSessionStatus.IsExpired;
        }

        /// <summary>
        /// Overwrites any earlier status for the token. A null token would make the dictionary
        /// throw, so the client skips raising status events for null tokens.
        /// </summary>
        internal void UpdateStatus(string sessionToken, AccountAndSessionStatus accountAndSessionStatus)
        {
            lock (sessionStatuses)
            {
                sessionStatuses[sessionToken] = accountAndSessionStatus;
            }
        }
    }
}
