/*
 * Stores each user's cached OpenVPN configs as JSON in openVpnConfigsCache.json inside that user's
 * config directory. Reads and writes of the file go through this instance's lock, and JSON
 * conversion happens outside it.
 */
using System.IO;
using NLog;
using DorlaTor.Core.InterProcCommunication;
using DorlaTor.Core.WebApiInterface;
using Newtonsoft.Json;

namespace DorlaTor.Service.Vpn
{
    public class OpenVpnConfigsCache
    {
        readonly object syncRoot = new object();

        public CachedOpenVpnConfigs GetConfigs(string username)
        {
            string filePath = GetCacheFilePath(username);
            string json;
            // Only the file access is locked; the JSON conversion runs outside the lock. A user
            // without a cache file has no cached configs.
            lock (syncRoot)
            {
                if (!File.Exists(filePath))
                    return null;
                json = File.ReadAllText(filePath);
            }
            return JsonConvert.DeserializeObject<CachedOpenVpnConfigs>(json);
        }

        public void UpdateCachedConfigs(CachedOpenVpnConfigs configs)
        {
            // The target file is picked by the username stored in the configs.
            string filePath = GetCacheFilePath(configs.Username);
            string json = JsonConvert.SerializeObject(configs);
            lock (syncRoot)
            {
                // The whole file is overwritten each time.
                File.WriteAllText(filePath, json);
            }
        }

        string GetCacheFilePath(string username)
        {
            string directory = OpenVPNConfig.GetConfigDir(username);
            // The directory is created on every lookup, so reads create it as well.
            Directory.CreateDirectory(directory);
            string filePath = Path.Combine(directory, "openVpnConfigsCache.json");
            return filePath;
        }
    }
}
