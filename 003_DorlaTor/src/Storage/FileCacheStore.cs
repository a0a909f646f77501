/*
 * Caches streams on disk, one file per URI, in a folder under the local data path. SaveFile
 * creates the folder and overwrites any existing file. LoadFile returns a copy in memory, or null
 * when the folder or file is missing. DeleteCache removes the whole folder, and each method maps a
 * URI to a file name through GetCacheFileName.
 */
using Startup;
using System;
using System.IO;
using System.Runtime.CompilerServices;
using Text;

namespace Storage
{
	public class FileCacheStore
	{
		[MethodImpl(MethodImplOptions.NoInlining)]
		public void SaveFile(Uri uri, Stream content)
		{
			string cacheDirectory = SingleInstanceApplication.GetLocalDataFilePath(Strings.Get(5796));
			Directory.CreateDirectory(cacheDirectory);
			string fileName = GetCacheFileName(uri);
			string filePath = Path.Combine(cacheDirectory, fileName);
			using (FileStream destination = File.Open(filePath, FileMode.Create, FileAccess.Write))
			{
				content.CopyTo(destination);
			}
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public Stream LoadFile(Uri uri)
		{
			string cacheDirectory = SingleInstanceApplication.GetLocalDataFilePath(Strings.Get(5796));
			if (!Directory.Exists(cacheDirectory))
			{
				return null;
			}
			string fileName = GetCacheFileName(uri);
			string filePath = Path.Combine(cacheDirectory, fileName);
			if (!File.Exists(filePath))
			{
				return null;
			}
			MemoryStream memoryStream = new MemoryStream();
			using (FileStream fileStream = File.OpenRead(filePath))
			{
				fileStream.CopyTo(memoryStream);
			}
			// Rewinds so the caller reads from the start; the file itself is already closed by
			// then.
			memoryStream.Seek(0L, SeekOrigin.Begin);
			return memoryStream;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public void DeleteCache()
		{
			string cacheDirectory = SingleInstanceApplication.GetLocalDataFilePath(Strings.Get(5796));
			if (Directory.Exists(cacheDirectory))
			{
				Directory.Delete(cacheDirectory, recursive: true);
			}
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
