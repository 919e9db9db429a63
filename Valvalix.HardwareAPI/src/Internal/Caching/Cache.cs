/*
 * Maps cache keys to files under the temp folder's Valvalix/HardwareAPI directory, and writes or
 * deletes those files. A key is a relative path, so keys built with CombineKeys become nested
 * folders, and the file type picks the extension. Writes serialize indented JSON or plain text and
 * open the file through FileUtility, asking it to create missing folders first. Reading is done by
 * CacheReader through the same GetPath.
 */
using System;
using System.IO;
using Newtonsoft.Json;
using Valvalix.IO;

namespace Valvalix.HardwareAPI.Internal.Caching
{
	internal static class Cache
	{
		public const string DATETIME_FORMAT = "yyyy/MM/dd HH:mm:ss K";

		public static string GetRoot() => Path.Combine(Path.GetTempPath(), "Valvalix", "HardwareAPI");

		public static string GetExtension(CacheFileType fileType)
		{
			switch (fileType)
			{
				case CacheFileType.Json: return "json";
				case CacheFileType.Text: return "txt";
					
				default:
					throw new ArgumentOutOfRangeException(nameof(fileType));
			}
		}

		public static string CombineKeys(string key0, string key1)
		{
			return Path.Combine(key0, key1);
		}

		public static string CombineKeys(params string[] keys)
		{
			return Path.Combine(keys);
		}

		public static string GetPath(string key, CacheFileType fileType)
		{
			var fileExt = GetExtension(fileType);
			// For example, key device-names/x with Text gives
			// <temp>/Valvalix/HardwareAPI/device-names/x.txt.
			return Path.Combine(GetRoot(), key + "." + fileExt);
		}

		public static void WriteJson<T>(string key, T value)
		{
			var json = JsonConvert.SerializeObject(value, Formatting.Indented);

			using (var writer = new StreamWriter(OpenWrite(key, CacheFileType.Json)))
			{
				writer.Write(json);
			}
		}

		public static void WriteText(string key, string text)
		{
			using (var writer = new StreamWriter(OpenWrite(key, CacheFileType.Text)))
			{
				writer.Write(text);
			}
		}

		public static Stream OpenWrite(string key, CacheFileType fileType)
		{
			var path = GetPath(key, fileType);
			var options = OpenFileOptions.Write | OpenFileOptions.EnsureDirectoryExists;
			return FileUtility.OpenWrite(ref path, ref options);
		}

		public static void Delete(string key, CacheFileType fileType)
		{
			var path = GetPath(key, fileType);
			File.Delete(path);
		}
	}
}
