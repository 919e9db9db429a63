/*
 * An immutable bundle of DeviceInfo, an optional name and an optional handedness that is passed
 * when a device is created. Only code inside the assembly can build or read it.
 */
namespace Valvalix.HardwareAPI.Internal
{
	public struct DeviceCreationArgs
	{
		internal DeviceInfo deviceInfo { get; }
		internal string name { get; }
		internal Handedness? handedness { get; }

		internal DeviceCreationArgs( DeviceInfo deviceInfo, string name = default,
		                             Handedness? handedness = default )
		{
			this.deviceInfo = deviceInfo;
			this.name = name;
			this.handedness = handedness;
		}
	}
}
