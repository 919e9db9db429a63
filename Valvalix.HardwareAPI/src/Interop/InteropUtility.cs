/*
 * Maps endpoints to JSON cache files under the SystemInformation root, at
 * devices/<addressNamespace>/<address>. SetCacheEntry stamps the current file version and process
 * before writing. TryGetCacheEntry accepts an entry only when its version matches FILE_VERSION
 * exactly.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Valvalix.HardwareAPI.Runtime.Generated;

namespace Valvalix.HardwareAPI.Interop
{
    internal static class InteropUtility
    {
        public static IEnumerable<string> GetCachedKeysForNamespace(string addressNamespace)
        {
            string key = GetQualifiedCacheRootForNamespace(addressNamespace);
            string localPath = Path.Combine(SystemInformation.GetRoot(), key);
            if (Directory.Exists(localPath))
            {
                // Yields each file name without its extension, which are the addresses cached for
                // this namespace; the projection runs on enumeration.
                return from x in Directory.GetFiles(localPath)
                       select Path.GetFileNameWithoutExtension(x);
            }
            return Enumerable.Empty<string>();
        }

        public static bool CheckCacheFileVersion(CacheEntry entry)
        {
            return string.Compare(entry.fileVersion, CacheEntry.FILE_VERSION) == 0;
        }

        public static string GetQualifiedCacheRootForNamespace(string addressNamespace)
        {
            return Path.Combine("devices", addressNamespace);
        }

        public static string GetQualifiedCacheKey(IEndpoint endpoint)
        {
            return Path.Combine(GetQualifiedCacheRootForNamespace(endpoint.addressNamespace), endpoint.address);
        }

        public static void SetCacheEntry(IEndpoint endpoint, HeaderCode responseHeaderCode, DeviceInfo deviceInfo, ExtendedDeviceInfo? extendedDeviceInfo)
        {
            try
            {
                CacheEntry value;
                value.fileVersion = CacheEntry.FILE_VERSION;
                value.processInfo = ProcessInfo.ForCurrentProcess();
                value.responseHeaderCode = (byte)responseHeaderCode;
                value.deviceInfo = deviceInfo;
                value.extendedDeviceInfo = extendedDeviceInfo;
                SystemInformation.WriteJson(GetQualifiedCacheKey(endpoint), value);
            }
            catch (Exception) { }
        }

        public static bool TryGetCacheEntry(SystemInformationReader reader, IEndpoint endpoint, out CacheEntry entry)
        {
            var key = GetQualifiedCacheKey(endpoint);
            if (reader.TryReadJson(key, out entry, SystemInformationFlags.SessionOnly))
            {
                // An entry written with another file version counts as a miss, though entry still
                // holds what was read.
                if (CheckCacheFileVersion(entry))
                {
                    return true;
                }
            }
            return false;
        }
    }
}
