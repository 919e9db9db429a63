/*
 * Keeps JSON files under a Valvalix/HardwareAPI folder in the temp directory, mapping each key to
 * <root>/<key>.json. Keys may contain subfolders, as the cache keys do.
 */
using System;
using System.IO;
using Valvalix.IO;
using Newtonsoft.Json;
using Formatting = Newtonsoft.Json.Formatting;

namespace Valvalix.HardwareAPI.Interop
{
    internal static class SystemInformation
    {
        public const string DATETIME_FORMAT = "yyyy/MM/dd HH:mm:ss K";

        public static string GetRoot()
        {
            return Path.Combine(Path.GetTempPath(), "Valvalix", "HardwareAPI");
        }

        public static String GetPath(string key)
        {
            return Path.Combine(GetRoot(), key + ".json");
        }

        public static void WriteJson<T>(String key, T value)
        {
            // Serialized indented with Newtonsoft.Json; disposing the StreamWriter also closes the
            // stream from OpenWrite.
            var json = JsonConvert.SerializeObject(value, Formatting.Indented);
            using (var writer = new StreamWriter(OpenWrite(key)))
            {
                writer.Write(json);
            }
        }

        public static Stream OpenWrite(string key)
        {
            var path = GetPath(key);
            var options = OpenFileOptions.AutoCreateDirectory | OpenFileOptions.AutoCreateFile;
            return FileUtility.OpenWrite(ref path, ref options);
        }

        public static void Delete(string key)
        {
            File.Delete(GetPath(key));
        }
    }
}
