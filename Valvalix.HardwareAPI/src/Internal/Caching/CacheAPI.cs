/*
 * Static entry point for three cache tables that share the default CacheReader. Endpoint results
 * are stored as JSON valid only for the current session, device names as persistent text, and
 * orientation calibrations as persistent JSON. The static constructor builds all three tables
 * once, with one key provider for endpoints and one shared by both device tables. Setters swallow
 * every exception, so a failed cache write never reaches the caller, while getters report a miss
 * by returning false.
 */
using System;
using Valvalix.HardwareAPI.Transport;

namespace Valvalix.HardwareAPI.Internal.Caching
{
	internal static class CacheAPI
	{
		/// <summary>
		/// SessionOnly makes reads reject endpoint files last written before the system's startup
		/// time.
		/// </summary>
		static JsonCacheTable<IEndpoint, EndpointCacheEntry> s_EndpointTable;
		static StringCacheTable<DeviceInfo> s_DeviceNameTable;
		static JsonCacheTable<DeviceInfo, OrientationCacheEntry> s_OrientationCalibrationTable;

		static CacheAPI()
		{
			var endpointKeyProvider = new EndpointCacheKeyProvider();
			var deviceCacheKeyProvider = new DeviceCacheKeyProvider();

			s_EndpointTable = new JsonCacheTable<IEndpoint, EndpointCacheEntry>(
				reader: CacheReader.defaultReader,
				name: "endpoints",
				keyProvider: endpointKeyProvider,
				flags: CacheFlags.SessionOnly,
				supportedFileVersion: "1.0.0");

			s_DeviceNameTable = new StringCacheTable<DeviceInfo>(
				reader: CacheReader.defaultReader,
				name: "device-names",
				keyProvider: deviceCacheKeyProvider,
				flags: CacheFlags.None);

			s_OrientationCalibrationTable = new JsonCacheTable<DeviceInfo, OrientationCacheEntry>(
				reader: CacheReader.defaultReader,
				name: Cache.CombineKeys("calibration", "orientation"),
				keyProvider: deviceCacheKeyProvider,
				flags: CacheFlags.None,
				supportedFileVersion: "1.0.0");
		}

		public static void SetEndpointEntry(IEndpoint endpoint, HeaderCode responseHeaderCode, DeviceInfo deviceInfo)
		{
#pragma warning disable RECS0022
			try
			{
				// Each endpoint entry records the writing process and the header code as a byte,
				// alongside the device info.
				var entry = new EndpointCacheEntry
				{
					fileVersion = EndpointCacheEntry.FILE_VERSION,
					processInfo = ProcessInfoCacheEntry.ForCurrentProcess(),
					responseHeaderCode = (byte)responseHeaderCode,
					deviceInfo = deviceInfo,
				};

				s_EndpointTable.SetEntry(endpoint, entry);
			}
			catch (Exception)
			{
				// Silently ignore any cache errors.
			}
#pragma warning restore RECS0022
		}

		public static bool TryGetEndpointEntry(IEndpoint endpoint, out EndpointCacheEntry entry)
		{
			return s_EndpointTable.TryGetEntry(endpoint, out entry);
		}

		public static bool TryGetDeviceNameEntry(DeviceInfo deviceInfo, out string name)
		{
			return s_DeviceNameTable.TryGetEntry(deviceInfo, out name);
		}

		public static void SetDeviceNameEntry(DeviceInfo deviceInfo, string name)
		{
#pragma warning disable RECS0022
			try
			{
				s_DeviceNameTable.SetEntry(deviceInfo, name);
			}
			catch (Exception)
			{
				// Silently ignore any cache errors.
			}
#pragma warning restore RECS0022
		}

	    public static void SetOrientationCalibrationEntry(DeviceInfo deviceInfo, (float x, float y, float z, float w) calibration)
	    {
#pragma warning disable RECS0022
		    try
			{
			    // The tuple is converted to OrientationCacheEntry here, and back again at the read
			    // below, through conversions that type must define.
			    s_OrientationCalibrationTable.SetEntry(deviceInfo, calibration);
		    }
		    catch (Exception)
		    {
			    // Silently ignore any cache errors.
		    }
#pragma warning restore RECS0022
	    }

	    public static bool TryGetOrientationCalibrationEntry(DeviceInfo deviceInfo, out (float x, float y, float z, float w) calibration)
	    {
		    if (s_OrientationCalibrationTable.TryGetEntry(deviceInfo, out OrientationCacheEntry entry))
		    {
			    calibration = entry;
			    return true;
		    }

		    // On a miss the out value is all zeros.
		    calibration = default;
		    return false;
	    }
	}
}
