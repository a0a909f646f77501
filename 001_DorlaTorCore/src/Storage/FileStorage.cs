/*
 * Persists one TData value, or a raw string, as a file; values other than strings are written as
 * Newtonsoft JSON. Instances that target the same path, compared case-insensitively, share one
 * lock object from a static dictionary, so their reads and writes within the process do not
 * interleave. With IsBackupEnabled, Save writes a ".backup" sibling first, reloads it and copies
 * it over the main file only if it round-trips to the same content. Without it, Load falls back to
 * that sibling when the main file is missing. Read access for Everyone can be granted after each
 * write.
 */
using Newtonsoft.Json;
using NLog;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Reflection;
using System.Threading;

namespace DorlaTor.Core.Storage
{
    public class FileStorage<TData> : IStorage<TData> where TData : new()
    {
        private static readonly ConcurrentDictionary<string, object> _filePathLocks = new ConcurrentDictionary<string, object>();
        /// <summary>
        /// The key is upper-cased so that paths differing only in case share one lock; the lambda
        /// runs on each access, but GetOrAdd returns the stored object once the key exists.
        /// </summary>
        private object _fileReadWriteLock => _filePathLocks.GetOrAdd(_settingsJsonFilePath.ToUpperInvariant(), _ => new object());
        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();
        private string _settingsJsonFilePath = null;
        private const string IDENTITY_EVERYONE = "Everyone";


        public string OutputFilePath => _settingsJsonFilePath;
        public bool IsBackupEnabled { get; set; }
        public JsonSerializerSettings DeserializeSettings { get; set; }

        public static FileStorage<TData> ForSid(string sid)
        {
            return ForDirectory(DorlaTorProcess.GetSettingsDirectory(sid));
        }

        public static FileStorage<TData> ForDirectory(string directoryPath)
        {
            var obfuscationAttribute = (ObfuscationAttribute)typeof(TData).GetCustomAttribute(typeof(ObfuscationAttribute));
            if (obfuscationAttribute != null && obfuscationAttribute.Exclude == false)
                throw new InvalidOperationException("Developer error: TData type in FileStorage.ForDirectory<TData> has to be excluded from the obfuscation via [Obfuscation(Exclude = true)] attribute. Or FileStorage.ForFile should be used instead.");

            // The file is named after the type, so a type named UserSettings in directory D gives
            // D\UserSettings.json.
            return new FileStorage<TData>(Path.Combine(directoryPath, typeof(TData).Name + ".json"));
        }

        public static FileStorage<TData> ForFile(string storageFilePath)
        {
            return new FileStorage<TData>(storageFilePath);
        }

        /// <summary>
        /// Used with Path.ChangeExtension, so "settings.json" pairs with "settings.backup" in the
        /// same directory.
        /// </summary>
        private readonly string backupFileExtension = ".backup";

        public FileStorage(string storageFilePath)
        {
            _settingsJsonFilePath = storageFilePath;
        }

        /// <summary>
        /// Only a string or a TData is accepted; anything else, including null, since "is" is false
        /// for null, throws whatever IsBackupEnabled is.
        /// </summary>
        public void Save<T>(T data, bool allowAnyoneReadAccess = false)
        {
            if ((IsBackupEnabled && data is string) || (IsBackupEnabled && data is TData))
            {
                SaveWithBackup(data, allowAnyoneReadAccess);
            }
            else if ((!IsBackupEnabled && data is string) || (!IsBackupEnabled && data is TData))
            {
                SaveToFile(data, allowAnyoneReadAccess: allowAnyoneReadAccess);
            }
            else
            {
                throw new InvalidOperationException("Unsupported data type or backup configuration.");
            }
        }

        /// <summary>
        /// ListDirectory has the same flag value as ReadData, so the rule also allows reading the
        /// file's contents along with its attributes and permissions. Any failure is logged and
        /// turned into a false return; the callers ignore that result.
        /// </summary>
        private static bool AllowAccessToFileFor(string filePath, string identity = IDENTITY_EVERYONE)
        {
            bool details = false;
            try
            {
                FileInfo infoReader = new(filePath);
                FileSecurity fileSecurity = infoReader.GetAccessControl();
                var systemFileAccessRights = FileSystemRights.ListDirectory | FileSystemRights.ReadExtendedAttributes | FileSystemRights.ReadAttributes | FileSystemRights.ReadPermissions | FileSystemRights.Synchronize;
                fileSecurity.AddAccessRule(new FileSystemAccessRule(identity, systemFileAccessRights, AccessControlType.Allow));
                infoReader.SetAccessControl(fileSecurity);
                details = true;
                _logger.Info($"Successfully adjusted access rights for {filePath}");
            }
            catch (Exception e)
            {
                _logger.Error(e, $"Failed to adjust access rights for {filePath}");
            }

            return details;
        }

        /// <summary>
        /// When no path is given it writes the main file, creating missing directories first. Write
        /// errors are logged and rethrown, and the access change runs only after a successful
        /// write.
        /// </summary>
        private void SaveToFile<T>(T data, string filePath = null, bool allowAnyoneReadAccess = false)
        {
            if (filePath == null)
            {
                filePath = _settingsJsonFilePath;
            }

            lock (_fileReadWriteLock)
            {
                string directoryPath = Path.GetDirectoryName(filePath);
                // GetDirectoryName returns null for a root path, and then the method returns
                // without writing anything.
                if (directoryPath != null)
                {
                    Directory.CreateDirectory(directoryPath);

                    // Strings are written verbatim, so already encrypted text is stored unchanged;
                    // every other value is serialised to JSON.
                    var rawDataToSave = data is string ? data.ToString() : JsonConvert.SerializeObject(data);
                    try
                    {
                        File.WriteAllText(filePath, rawDataToSave);
                    }
                    catch (Exception ex)
                    {
                        _logger.Error(ex, $"FileStorage write failed for {filePath}");

                        throw;
                    }

                    if (allowAnyoneReadAccess)
                        AllowAccessToFileFor(filePath);
                }
            }
        }

        /// <summary>
        /// If the reloaded data does not match, the main file is left as it was and the backup
        /// keeps the new data.
        /// </summary>
        private void SaveWithBackup<T>(T data, bool allowAnyoneReadAccess = false)
        {
            string backupFilePath = Path.ChangeExtension(_settingsJsonFilePath, backupFileExtension);
            SaveToFile(data, backupFilePath, allowAnyoneReadAccess);
            // For string data the flag makes LoadInternal return the raw text, so the comparison
            // is string against string rather than a deserialised object.
            var backupFileData = LoadInternal<T>(encrypted: data is string, path: backupFilePath);
            if (System.Text.Json.JsonSerializer.Serialize(data) == System.Text.Json.JsonSerializer.Serialize(backupFileData))
            {
                // overwrite cache file only when the data was correctly saved on disk and can be loaded
                File.Copy(backupFilePath, _settingsJsonFilePath, true);
                if (allowAnyoneReadAccess)
                    AllowAccessToFileFor(_settingsJsonFilePath);
            }
            else
            {
                _logger.Warn("Backup file data is not the same as original data, will not refresh cache file");
            }
        }

        /// <summary>
        /// Returns the raw file text when encrypted is set or T is string, and otherwise
        /// deserialises it. A missing file yields an empty string for string and default(T) for
        /// other types.
        /// </summary>
        private T LoadInternal<T>(bool encrypted = false, string path = null)
        {
            if (path == null)
                path = _settingsJsonFilePath;

            _logger.Info("Loading from: " + path);

            lock (_fileReadWriteLock)
            {
                if (!File.Exists(path))
                {
                    var backupFilePath = Path.ChangeExtension(path, backupFileExtension);
                    // The fallback applies only when backups are disabled; with backups enabled, a
                    // missing main file gives the empty result even if a backup exists.
                    if (!IsBackupEnabled && File.Exists(backupFilePath))
                    {
                        var backupRawData = File.ReadAllText(backupFilePath);

                        return encrypted || typeof(T) == typeof(string) ? (T)(object)backupRawData : Deserialize<T>(backupRawData);
                    }

                    return typeof(T) == typeof(string) ? (T)(object)string.Empty : default(T);
                }

                var rawData = File.ReadAllText(path);
                return encrypted || typeof(T) == typeof(string) ? (T)(object)rawData : Deserialize<T>(rawData);
            }
        }

        private T Deserialize<T>(string jsonString)
        {
            if (DeserializeSettings == null)
            {
                return JsonConvert.DeserializeObject<T>(jsonString);
            }

            return JsonConvert.DeserializeObject<T>(jsonString, DeserializeSettings);
        }

        public void Save(TData data)
        {
            Save(data, allowAnyoneReadAccess: false);
        }

        /// <summary>
        /// A missing file or JSON "null" gives a new TData() instead of null, which is why TData
        /// needs a parameterless constructor.
        /// </summary>
        public TData Load()
        {
            TData data = LoadInternal<TData>();
            if (data == null)
                return new TData();
            return data;
        }

        /// <summary>
        /// Returns the main file's text without deserialising it, or the text of the backup sibling
        /// under the fallback rule in LoadInternal.
        /// </summary>
        public string LoadEncrypted()
        {
            return LoadInternal<string>(encrypted: true);
        }
        /// <summary>
        /// Reads the given path, not the storage path, and returns false only when the text parses
        /// as a JSON object that lacks "versionId" or has a value below 1. For example,
        /// {"versionId":0} gives false, {"versionId":2} gives true, and text that is not JSON
        /// throws during parsing and gives true. A missing file throws, because the read happens
        /// outside the try.
        /// </summary>
        public bool IsFullyEncrypted(string filePath)
        {
            var fileData = System.IO.File.ReadAllText(filePath);
            try
            {
                var deserializedData = JsonConvert.DeserializeObject<Dictionary<string, object>>(fileData);

                // If "versionId" doesn't exist or version is less than 1, return false
                if ((deserializedData != null) && (!deserializedData.ContainsKey("versionId")))
                {
                    return false;
                }

                // Convert.ToInt32 throwing on a value such as "abc" is caught below and yields
                // true.
                if ((deserializedData != null) && (deserializedData.TryGetValue("versionId", out var versionValue) && Convert.ToInt32(versionValue) < 1))
                {
                    return false;
                }
            }
            catch
            {
                _logger.Trace("Deserialization of the config file failed. It is expected, that means versionId does not exist, returning true.");
                return true;
            }

            // Otherwise, the string is fully encrypted
            return true;
        }

        public override string ToString()
        {
            return $"FileStorage({OutputFilePath})";
        }
    }
}
