using System;
using Valvalix.HardwareAPI.Runtime;

namespace Valvalix.HardwareAPI.Interop
{
    [Serializable]
    internal struct CacheEntry
    {
        public const string FILE_VERSION = "0.0.8";
        public string fileVersion;
        public ProcessInfo processInfo;
        public byte responseHeaderCode;
        public DeviceInfo deviceInfo;
        public ExtendedDeviceInfo? extendedDeviceInfo;

        /// <summary>
        /// Sets processInfo to the current process and returns the changed copy. The argument is a
        /// struct, so the caller's own value stays unchanged.
        /// </summary>
        public static CacheEntry UpdateProcessInfo(CacheEntry entry)
        {
            entry.processInfo = ProcessInfo.ForCurrentProcess();
            return entry;
        }
    }
}
