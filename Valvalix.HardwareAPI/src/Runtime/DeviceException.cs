/*
 * Exceptions that carry the device they concern. The wakeup variant also keeps the response that
 * failed the first-contact check, as thrown from the device connection loop.
 */
using System;

namespace Valvalix.HardwareAPI.Runtime
{
    public class DeviceException : Exception
    {
        public Device device { get; }
        
        public DeviceException(Device device, string message) : base(message)
        {
            this.device = device;
        }
    }

    public class InvalidWakeupResponseException : DeviceException
    {
        public object wakeupResponse;

        public InvalidWakeupResponseException(Device device, object wakeupResponse) : base(device, "Invalid wakeup response.")
        {
            this.wakeupResponse = wakeupResponse;
        }
    }
}
