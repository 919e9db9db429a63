/*
 * Keys device info by a folder named for its device type, then its UUID in lowercase hyphenated
 * form, or, when the UUID is default, its ID as four lowercase hex digits: ID 42 gives 002a.
 */
using Valvalix.HardwareAPI.Internal;
using Valvalix.HardwareAPI.Transport;

namespace Valvalix.HardwareAPI.Internal.Caching
{
	internal class DeviceCacheKeyProvider : ICacheKeyProvider<DeviceInfo>
	{
		public string GetKeyForResource(DeviceInfo deviceInfo) => Cache.CombineKeys
		(
			deviceInfo.deviceType.ToString(),
			(deviceInfo.deviceUuid == default)
				? deviceInfo.deviceId.ToString("X4").ToLowerInvariant()
				: deviceInfo.deviceUuid.ToString("D").ToLowerInvariant()
		);
	}
}
