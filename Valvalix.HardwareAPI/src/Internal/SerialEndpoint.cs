/*
 * Represents one serial port as an endpoint in the "serial" namespace. It copies the port's
 * reported details into attributes at construction and opens a SerialConnection on Connect.
 */
using System;
using Valvalix.IO.Ports;
using System.Linq;

namespace Valvalix.HardwareAPI.Internal
{
    public class SerialEndpoint : Endpoint<SerialConnection>
    {
        /// <summary>
        /// This is checked against the current port list each time it is read, ignoring case.
        /// </summary>
        public override bool isAvailable => SerialPort.GetPortNames().Contains(address, SerialEndpointSource.portNameComparer);

        public SerialEndpoint(string address)
            : base("serial", address)
        {
            // Port details become endpoint attributes; duplicate keys would make Add throw.
            var portInfo = SerialPort.GetPortInfo(address);
            if (portInfo != null)
            {
                foreach (var info in portInfo)
                {
                    m_Attributes.Add(info.Key, info.Value);
                }
            }
        }

        public override SerialConnection Connect() => new SerialConnection(this);
    }
}
