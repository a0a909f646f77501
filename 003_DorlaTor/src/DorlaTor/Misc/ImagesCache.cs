using System;
using System.IO;
using NLog;

namespace DorlaTor.Misc
{
    /// <summary>
    /// A file cache of images under app data, keyed only by the last path segment of the URI.
    /// </summary>
    public class ImagesCache
    {
        public static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        public void Cache(Uri uri, Stream s)
        {
            try
            {
                // Ensure the cache dir exists
                var cacheDir = DorlaTorApp.GetAppDataDirectory("ImagesCache");
                Directory.CreateDirectory(cacheDir);
                // The full image path is used as the image name
                var imageName = GetCacheFileName(uri);
                // Create truncates an existing file, so a shorter image written over it
                // leaves no trailing bytes from the old one.
                using (var f = File.Open(Path.Combine(cacheDir, imageName),
                    FileMode.Create, FileAccess.Write))
                {
                    s.CopyTo(f);
                }
            }
            catch (Exception e)
            {
                // Just log - do not throw
                Logger.Warn(e, "Unexpected exception while caching the image: " + uri);
            }
        }

        /// <summary>
        /// Returns an image from the cache or null.
        /// </summary>
        public Stream Get(Uri uri)
        {
            var cacheDir = DorlaTorApp.GetAppDataDirectory("ImagesCache");
            if (!Directory.Exists(cacheDir)) return null;
            // The full image path is used as the image name
            var imageName = GetCacheFileName(uri);
            string fileName = Path.Combine(cacheDir, imageName);
            if (!File.Exists(fileName))
            {
                return null;
            }

            // Copies into memory so the file handle is released before the caller decodes the
            // stream.
            var ms = new MemoryStream();
            using (var f = File.OpenRead(fileName))
            {
                f.CopyTo(ms);
            }
            ms.Seek(0, SeekOrigin.Begin);
            return ms;
        }

        /// <summary>
        /// Clears all the cached images
        /// </summary>
        public void Clear()
        {
            var cacheDir = DorlaTorApp.GetAppDataDirectory("ImagesCache");
            if (!Directory.Exists(cacheDir))
            {
                return;
            }
            Directory.Delete(cacheDir, true);
        }

        private static string GetCacheFileName(Uri uri)
        {
            string fileName = Path.GetFileName(uri.OriginalString);
            if (fileName.Length == 0 || fileName.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
            {
                fileName = string.Join("_", uri.OriginalString.Split(Path.GetInvalidFileNameChars()));
            }
            return fileName;
        }
    }
}
