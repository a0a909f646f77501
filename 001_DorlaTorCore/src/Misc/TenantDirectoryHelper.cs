using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using NLog;

namespace DorlaTor.Core.Misc
{
    public static class TenantDirectoryHelper
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Null or empty input is returned unchanged instead of hashed.
        /// </summary>
        public static string GetHashedTenantId(string tenantId)
        {
            if (string.IsNullOrEmpty(tenantId))
            {
                return tenantId;
            }

            using (var sha256 = SHA256.Create())
            {
                var bytes = Encoding.UTF8.GetBytes(tenantId);
                var hashBytes = sha256.ComputeHash(bytes);
                // First 32 hex characters of the SHA-256 hash, i.e. 16 of its 32 bytes, used as
                // the folder name.
                return BitConverter.ToString(hashBytes).Replace("-", "").Substring(0, 32);
            }
        }

        /// <summary>
        /// Returns the directory the caller should use: new hashed path on success, old source path
        /// if the move fails.
        /// </summary>
        public static string MigrateToHashedDirectory(string oldPath, string tenantId, bool useCommonAppData = false)
        {
            if (string.IsNullOrEmpty(tenantId))
            {
                return oldPath;
            }

            string appDataDir;

            if (useCommonAppData)
            {
                // Common app data puts the hashed folder under a fixed shared root instead of
                // beside the old folder.
                appDataDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Zenrora");
            }
            else
            {
                appDataDir = Path.GetDirectoryName(oldPath);
            }

            string hashedTenantId = GetHashedTenantId(tenantId);
            string newPath = Path.Combine(appDataDir, hashedTenantId);

            // If the new hashed directory exists and is non-empty, it was already migrated
            if (IsPopulatedDirectory(newPath))
            {
                return newPath;
            }

            // Earlier builds may have placed the hashed directory beside the old tenant directory.
            var intermediateHashedPath = useCommonAppData ? GetIntermediateHashedPath(oldPath, hashedTenantId) : null;
            // An intermediate hashed folder takes priority over the old tenant folder when both
            // exist.
            var sourcePath = IsPopulatedDirectory(intermediateHashedPath) ? intermediateHashedPath :
                (Directory.Exists(oldPath) ? oldPath : null);

            if (sourcePath == null)
            {
                // Nothing to migrate, or new directory exists but is empty / unreadable.
                return newPath;
            }

            try
            {
                Directory.CreateDirectory(newPath);

                // Move all files from old directory to new directory
                foreach (var file in Directory.GetFiles(sourcePath))
                {
                    var fileName = Path.GetFileName(file);
                    var newFilePath = Path.Combine(newPath, fileName);
                    // Overwrite lets a partly populated target from an interrupted run be
                    // completed.
                    File.Copy(file, newFilePath, overwrite: true);
                }

                // Delete old directory
                Directory.Delete(sourcePath, recursive: true);

                Logger.Info($"Successfully migrated tenant directory from {sourcePath} to {newPath}");
                return newPath;
            }
            catch (Exception ex)
            {
                Logger.Error(ex, $"Failed to migrate tenant directory from {sourcePath} to {newPath}");
                return sourcePath;
            }
        }

        private static string GetIntermediateHashedPath(string oldPath, string hashedName)
        {
            var browserName = Path.GetDirectoryName(oldPath);
            return string.IsNullOrEmpty(browserName) ? null : Path.Combine(browserName, hashedName);
        }

        private static bool IsPopulatedDirectory(string path)
        {
            if (string.IsNullOrEmpty(path))
            {
                return false;
            }

            try
            {
                // Any enumeration error counts as not populated, so the migration may run again.
                return Directory.Exists(path) && Directory.EnumerateFileSystemEntries(path).Any();
            }
            catch (Exception ex)
            {
                Logger.Warn(ex, $"Failed to enumerate directory: {path}");
                return false;
            }
        }
    }
}
