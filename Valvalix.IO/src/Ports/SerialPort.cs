using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Valvalix.IO.Ports
{
    /// <summary>
    /// A serial port on top of System.IO.Ports. Its stream answers ReadByte with -1 when no byte
    /// is waiting, so a reader can drain it or poll it; Read blocks until at least one byte has
    /// arrived or the read timeout has passed.
    /// </summary>
    public class SerialPort : IDisposable
    {
        private const int READ_TIMEOUT = 1000;

        private readonly System.IO.Ports.SerialPort m_Port;
        private PortStream m_Stream;

        public Stream BaseStream => m_Stream;

        public SerialPort(string portName, int baudRate)
        {
            m_Port = new System.IO.Ports.SerialPort(portName, baudRate);
            m_Port.ReadTimeout = READ_TIMEOUT;
        }

        public void Open()
        {
            m_Port.Open();
            m_Stream = new PortStream(m_Port);
        }

        public void DiscardInBuffer()
        {
            m_Port.DiscardInBuffer();
            m_Stream?.Discard();
        }

        public void DiscardOutBuffer() => m_Port.DiscardOutBuffer();

        public void Dispose() => m_Port.Dispose();

        /// <summary>
        /// The system's ports; elsewhere than on Windows a port name is opened as a path, so the
        /// COM-named entries of the working folder are ports too.
        /// </summary>
        public static string[] GetPortNames()
        {
            var names = System.IO.Ports.SerialPort.GetPortNames();
            if (OperatingSystem.IsWindows())
            {
                return names;
            }

            return names.Concat(Directory.GetFiles(".", "COM*").Select(Path.GetFileName)).ToArray();
        }

        /// <summary>
        /// Null for a port that isn't listed, else the device path that the name leads to.
        /// </summary>
        public static IEnumerable<KeyValuePair<string, string>> GetPortInfo(string portName)
        {
            if (!GetPortNames().Contains(portName))
            {
                return null;
            }

            var target = File.ResolveLinkTarget(portName, true);
            return new[] { new KeyValuePair<string, string>("device", target?.FullName ?? Path.GetFullPath(portName)) };
        }

        /// <summary>
        /// Each read of the system port takes a turn of its IO loop, so all the bytes waiting are
        /// taken at once and handed out from m_Buffer.
        /// </summary>
        private class PortStream : Stream
        {
            private readonly System.IO.Ports.SerialPort m_Port;
            private readonly byte[] m_Buffer = new byte[4096];
            private int m_Position;
            private int m_Length;

            public PortStream(System.IO.Ports.SerialPort port)
            {
                m_Port = port;
            }

            public override bool CanRead => m_Port.IsOpen;
            public override bool CanSeek => false;
            public override bool CanWrite => m_Port.IsOpen;
            public override long Length => throw new NotSupportedException();
            public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }

            public override int ReadByte()
            {
                if (m_Position == m_Length)
                {
                    var available = m_Port.BytesToRead;
                    if (available == 0)
                    {
                        return -1;
                    }
                    Fill(available);
                }
                return m_Buffer[m_Position++];
            }

            public override int Read(byte[] buffer, int offset, int count)
            {
                if (m_Position == m_Length)
                {
                    Fill(Math.Max(1, m_Port.BytesToRead));
                }
                var copied = Math.Min(count, m_Length - m_Position);
                Array.Copy(m_Buffer, m_Position, buffer, offset, copied);
                m_Position += copied;
                return copied;
            }

            public void Discard() => m_Position = m_Length = 0;

            private void Fill(int count)
            {
                Discard();
                m_Length = m_Port.BaseStream.Read(m_Buffer, 0, Math.Min(count, m_Buffer.Length));
            }

            public override void Write(byte[] buffer, int offset, int count) => m_Port.BaseStream.Write(buffer, offset, count);
            public override void Flush() => m_Port.BaseStream.Flush();
            public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
            public override void SetLength(long value) => throw new NotSupportedException();

            protected override void Dispose(bool disposing)
            {
                if (disposing)
                {
                    m_Port.Dispose();
                }
                base.Dispose(disposing);
            }
        }
    }
}
