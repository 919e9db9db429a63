/*
 * Opens a serial port at the endpoint's address when its base class asks for a stream, and
 * disposes the port before the base cleanup.
 */
using Valvalix.HardwareAPI.Transport;

namespace Valvalix.HardwareAPI.Internal
{
    public class SerialConnection : Connection
    {
        public Valvalix.IO.Ports.SerialPort serialPort { get; private set; }

        public SerialConnection(SerialEndpoint endpoint)
            : base(endpoint)
        {
        }

        protected internal override System.IO.Stream InitializeStream()
        {
            serialPort = new Valvalix.IO.Ports.SerialPort(endpoint.address, 115200);
            serialPort.Open();
            // Start from empty buffers so that no stale data is read or written.
            serialPort.DiscardInBuffer();
            serialPort.DiscardOutBuffer();

            // The returned stream is the port's own BaseStream rather than a wrapper.
            return serialPort.BaseStream;
        }

        /// <summary>
        /// The finally block runs the base disposal even when disposing the port throws.
        /// </summary>
        protected override void PerformDispose()
        {
            try
            {
                serialPort.Dispose();
            }
            finally
            {
                base.PerformDispose();
            }
        }
    }
}
