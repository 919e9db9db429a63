using System;
using Process = System.Diagnostics.Process;

namespace Valvalix.HardwareAPI.Internal.Caching
{
	/// <summary>
	/// Serialized to JSON field by field, so renaming a field breaks reading existing files.
	/// </summary>
	[Serializable]
	internal struct EndpointCacheEntry : ICacheEntry
	{
		public const string FILE_VERSION = "1.0.0";

		public string fileVersion;
		public ProcessInfoCacheEntry processInfo;
		public byte responseHeaderCode;
		public DeviceInfo deviceInfo;

		/// <summary>
		/// Returns a copy with processInfo set to the current process; the argument is a struct
		/// passed by value and is left unchanged.
		/// </summary>
		public static EndpointCacheEntry UpdateProcessInfo(EndpointCacheEntry entry)
		{
			entry.processInfo = ProcessInfoCacheEntry.ForCurrentProcess();
			return entry;
		}

		string ICacheEntry.GetFileVersion()
		{
			return fileVersion;
		}
	}
}
