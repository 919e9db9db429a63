/*
 * Finds a device of a requested type through one process-wide AutoDetect. The first call creates
 * and starts it under a lock. Later calls wait for detection to start, then poll its stored
 * devices while detection tasks are still active.
 */
using System.Collections.Generic;
using System.Linq;
using Valvalix.HardwareAPI.Internal.Detection;

namespace Valvalix.HardwareAPI
{
	public static class DeviceUtility
	{
		private static object s_Mutex = new object();

		private static AutoDetect s_AutoDetect;

		private static void Initialize()
		{
			lock (s_Mutex)
			{
				// The null check inside the lock means concurrent first calls create and start
				// exactly one detector.
				if (s_AutoDetect == null)
				{
					AutoDetectFlags flags =
						AutoDetectFlags.GetNames |
						AutoDetectFlags.GetHandedness |
						AutoDetectFlags.CreateDevices |
						AutoDetectFlags.KeepLogs |
						AutoDetectFlags.FilterPorts;
					s_AutoDetect = new AutoDetect(flags: flags);
					s_AutoDetect.Start();
				}
			}
		}

		public static bool TryGetDevice<TDevice>( out TDevice device )
			where TDevice : Device
		{
			Initialize();
			while ( !s_AutoDetect.hasStarted );
			// Busy-polls with no delay. It returns the first match as soon as one appears, before
			// detection has finished.
			while ( s_AutoDetect.activeTaskCount > 0 )
			{
				if ( TryGetDeviceImmediate( out device ) ) return true;
			}

			// A last check after the tasks end catches a device stored by the final task.
			if ( TryGetDeviceImmediate( out device ) ) return true;

			return false;
		}
		private static bool TryGetDeviceImmediate<TDevice>( out TDevice device )
			where TDevice : Device
		{
			IEnumerable<TDevice> devices =
				from x in s_AutoDetect.storedValues.devices.GetValues()
				where x.Item2 is TDevice
				select x.Item2 as TDevice;

			device = devices.FirstOrDefault();
			return device != null;
		}
	}
}
