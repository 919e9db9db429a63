/*
 * Bundles a value of any type with its endpoint and a timestamp; all three fields are readonly and
 * set once by the constructor.
 */
using System;

namespace Valvalix.HardwareAPI.Internal.Detection
{
    internal struct ScanEventData<T>
    {
        public readonly IEndpoint endpoint;
        public readonly DateTime timestamp;
        public readonly T value;

        public ScanEventData(IEndpoint endpoint, DateTime timestamp, T value)
        {
            this.endpoint = endpoint;
            this.timestamp = timestamp;
            this.value = value;
        }
    }
}
