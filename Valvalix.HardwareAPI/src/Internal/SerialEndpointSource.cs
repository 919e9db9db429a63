/*
 * Hands out one SerialEndpoint per port name and caches each in a dictionary that ignores case, so
 * COM3 and com3 share an instance. GetEndpoints walks the ports the system currently reports.
 * TryGetEndpoint checks the address first and creates an endpoint only for a listed port. Both
 * take the mutex, so concurrent callers never add the same name twice.
 */
using Valvalix.IO.Ports;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Valvalix.HardwareAPI.Internal
{
    public class SerialEndpointSource : EndpointSource<SerialEndpoint>
    {
        public static readonly IEqualityComparer<string> portNameComparer = StringComparer.OrdinalIgnoreCase;

        static SerialEndpointSource s_DefaultSource;

        /// <summary>
        /// Created on first use; two threads starting at once get the same source.
        /// </summary>
        public static SerialEndpointSource defaultSource => System.Threading.LazyInitializer.EnsureInitialized(ref s_DefaultSource);

        private readonly object m_EndpointsMutex = 
            new object();
        private readonly Dictionary<string, SerialEndpoint> m_Endpoints = 
            new Dictionary<string, SerialEndpoint>(portNameComparer);

        public SerialEndpointSource()
            : base("serial")
        {
        }

        public override IEnumerable<SerialEndpoint> GetEndpoints()
        {
            foreach (var portName in SerialPort.GetPortNames())
            {
                SerialEndpoint endpoint;
                // The lock covers only the lookup and insert, not the yield, so a caller that
                // pauses mid-enumeration does not block other threads.
                lock (m_EndpointsMutex)
                {
                    if (!m_Endpoints.TryGetValue(portName, out endpoint))
                    {
                        endpoint = new SerialEndpoint(portName);
                        m_Endpoints.Add(portName, endpoint);
                    }
                }

                yield return endpoint;
            }
        }

        public override bool IsAvailable(string address) =>
            SerialPort.GetPortNames().Contains(address, portNameComparer);

        public override bool IsValid(string address) =>
            AddressValidators.Serial(address);

        public override bool TryGetEndpoint(string address, out SerialEndpoint endpoint)
        {
            if (IsValid(address))
            {
                lock (m_EndpointsMutex)
                {
                    // A cached endpoint is returned without checking the current port list, so a
                    // port that has since disappeared still succeeds here; IsAvailable is the call
                    // that rechecks.
                    if (m_Endpoints.TryGetValue(address, out endpoint))
                    {
                        return true;
                    }

                    if (SerialPort.GetPortNames().Contains(address, portNameComparer))
                    {
                        endpoint = new SerialEndpoint(address);
                        m_Endpoints.Add(address, endpoint);

                        return true;
                    }
                }
            }
            else
            {
                endpoint = null;
            }

            // For a valid address that is neither cached nor listed, the failed TryGetValue has
            // already set endpoint to null.
            return false;
        }

        public override bool TryGetEndpoint(string address, out IEndpoint endpoint)
        {
            if (TryGetEndpoint(address, out SerialEndpoint serialEndpoint))
            {
                endpoint = serialEndpoint;
                return true;
            }

            endpoint = null;
            return false;
        }
    }
}
