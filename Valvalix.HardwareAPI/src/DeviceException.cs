/*
 * An exception that carries the Device it concerns along with its message.
 */
using System;

namespace Valvalix.HardwareAPI
{
	public class DeviceException : Exception
	{
		public Device device { get; }

		public DeviceException( Device device, string message )
			: base( message )
		{
			this.device = device;
		}
	}
}
