/*
 * Bit flags for auto-detection; Default combines four of them and leaves KeepLogs and
 * AllowBluetooth off.
 */
using System;

namespace Valvalix.HardwareAPI.Internal.Detection
{
	[Flags]
	public enum AutoDetectFlags
	{
		GetNames = 1 << 0,
		GetHandedness = 1 << 1,
		CreateDevices = 1 << 2,
		KeepLogs = 1 << 3,
		AllowBluetooth = 1 << 4,
		FilterPorts = 1 << 8,
		Default = GetNames | GetHandedness | CreateDevices | FilterPorts,
	}
}
