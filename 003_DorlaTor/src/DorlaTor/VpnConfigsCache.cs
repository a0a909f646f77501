using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using DorlaTor.Core.WebApiInterface;
using DorlaTor.Misc;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NLog;

namespace DorlaTor
{
	/// <summary>
	/// The user's VPN configs cached in the profile, with the update time of the server's configs
	/// they are from, and their flag images in the images cache.
	/// </summary>
	public class VpnConfigsCache : IVpnConfigsCache
	{
		private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

		private readonly string username;
		private readonly Profile profile;
		private readonly ImagesCache imagesCache;
		private readonly Func<DateTime> getConfigsUpdateTime;

		public VpnConfigsCache(string username, Profile profile, ImagesCache imagesCache, Func<DateTime> getConfigsUpdateTime)
		{
			this.username = username;
			this.profile = profile;
			this.imagesCache = imagesCache;
			this.getConfigsUpdateTime = getConfigsUpdateTime;
		}

		/// <summary>
		/// Stale when nothing is cached, the cached configs are another user's, or the server's
		/// configs were updated after them.
		/// </summary>
		public bool IsCacheStale()
		{
			return string.IsNullOrEmpty(profile.VpnConfigs)
				|| !string.Equals((string)JToken.Parse(profile.VpnConfigs)["Username"], username, StringComparison.OrdinalIgnoreCase)
				|| profile.VpnConfigsUpdatedAt < getConfigsUpdateTime();
		}

		public TVpnConfigs GetCachedConfigs<TVpnConfigs>() where TVpnConfigs : IUserSpecific
		{
			return JsonConvert.DeserializeObject<TVpnConfigs>(profile.VpnConfigs);
		}

		public void UpdateCachedConfigs<TVpnConfigs>(TVpnConfigs configs, Func<TVpnConfigs, IEnumerable<IVpnConfig>> enumerateVpnConfigs) where TVpnConfigs : IUserSpecific
		{
			CacheConfigs(configs);
			var allConfigs = enumerateVpnConfigs(configs).ToList();
			System.Threading.Tasks.Task.Run(() => UpdateCachedFlagsImages(allConfigs));
		}

		/// <summary>
		/// Stores the configs as the ones of the server's current update time; if asked, their flag
		/// images are fetched into the images cache in the background.
		/// </summary>
		public void UpdateCachedConfigs(IVpnConfigs configs, bool updateFlagsImages)
		{
			CacheConfigs(configs);
			if (updateFlagsImages)
			{
				var allConfigs = configs.AllConfigs().ToList();
				System.Threading.Tasks.Task.Run(() => UpdateCachedFlagsImages(allConfigs));
			}
		}

		private void CacheConfigs(object configs)
		{
			profile.VpnConfigs = JsonConvert.SerializeObject(configs);
			profile.VpnConfigsUpdatedAt = getConfigsUpdateTime();
			Settings.current.Save();
			Logger.Info("VPN configs of {0} cached, updated at {1}.", username, profile.VpnConfigsUpdatedAt);
		}

		/// <summary>
		/// Downloads the flag images that are not in the images cache yet.
		/// </summary>
		public void UpdateCachedFlagsImages(IEnumerable<IVpnConfig> configs)
		{
			var flagUris = configs.Select(c => c.Flag?.Url).Where(url => !string.IsNullOrEmpty(url)).Distinct().Select(url => new Uri(url)).ToList();
			using (var httpClient = new HttpClient())
			{
				foreach (var uri in flagUris)
				{
					Stream cached = imagesCache.Get(uri);
					if (cached != null)
					{
						cached.Dispose();
						continue;
					}

					try
					{
						using (var stream = httpClient.GetStreamAsync(uri).Result)
						{
							imagesCache.Cache(uri, stream);
						}
					}
					catch (Exception e)
					{
						Logger.Warn(e, "Failed to download the flag image: " + uri);
					}
				}
			}
		}
	}
}
