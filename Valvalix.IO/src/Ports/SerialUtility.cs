/*
 * Opens a named serial port at 115200 baud and discards pending input and output. It returns the
 * port together with its base stream. On failure it disposes the port and throws IOException.
 */
using System;
using System.IO;

namespace Valvalix.IO.Ports
{
    public static class SerialUtility
    {
        public static SerialPort OpenSerialStream(string portName, out Stream stream)
        {
            var port = new SerialPort(portName, 115200);
            var openSuccessful = false;
            try
            {
                port.Open();
                port.DiscardInBuffer();
                port.DiscardOutBuffer();
                openSuccessful = true;
                stream = port.BaseStream;
                return port;
            }
            finally
            {
                // Throwing from finally replaces whatever exception opening or discarding raised,
                // so its details are lost.
                if (!openSuccessful)
                {
                    try
                    {
                        port.Dispose();
                    }
                    catch (ObjectDisposedException)
                    {
                    }
                    throw new IOException("Could not open serial stream.");
                }
            }
        }
    }
}
