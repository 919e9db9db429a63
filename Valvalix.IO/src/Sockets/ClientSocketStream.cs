/*
 * Wraps a TCP socket, connected at construction to this machine's own address, as a non-seekable
 * System.IO.Stream. Reads pass through a fixed scratch buffer before reaching the caller's array,
 * while writes go straight to the socket. Length and Position report zero, and seeking and
 * resizing throw.
 */
namespace Valvalix.IO.Sockets
{
    public class ClientSocketStream : System.IO.Stream
    {
        private System.Net.Sockets.Socket m_Socket;
        /// <summary>
        /// Receive target for Read; its 1024-byte size caps how much one Read call can return.
        /// </summary>
        private byte[] m_ReadBuffer;
        #region Properties
        /// <summary>
        /// Return whether the socket is connected.
        /// </summary>
        public override bool CanRead
        {
            // Socket.Connected reflects the last send or receive, so this can turn false after a
            // failed operation.
            get => m_Socket.Connected;
        }

        /// <summary>
        /// Return false.
        /// </summary>
        public override bool CanSeek
        {
            get => false;
        }

        /// <summary>
        /// Return whether the socket is connected.
        /// </summary>
        public override bool CanWrite
        {
            get => m_Socket.Connected;
        }

        /// <summary>
        /// Always return 0.
        /// </summary>
        public override long Length
        {
            get => 0;
        }

        /// <summary>
        /// Return 0; setting throws <see cref="System.NotSupportedException"/>
        /// </summary>
        public override long Position
        {
            get => 0;
            set => throw new System.NotSupportedException();
        }

        public int Port
        {
            get;
        }
        #endregion

        public ClientSocketStream( int port )
        {
            Port = port;
            // Resolves this host's own name and takes the first listed address, so the connection
            // goes to a local listener on the given port; the socket's address family follows that
            // address.
            var hostEntry = System.Net.Dns.GetHostEntry( System.Net.Dns.GetHostName() );
            System.Net.IPAddress localAddress = hostEntry.AddressList[0];
            System.Net.IPEndPoint endPoint = new System.Net.IPEndPoint( localAddress, port );

            try
            {
                // Create socket.
                m_Socket = new System.Net.Sockets.Socket(
                    localAddress.AddressFamily,
                    System.Net.Sockets.SocketType.Stream,
                    System.Net.Sockets.ProtocolType.Tcp
                );

                // Connect...
                m_Socket.Connect( endPoint );

                m_ReadBuffer = new byte[1024];
            }
            catch ( System.Exception exc )
            {
                // m_Socket is still null if the Socket constructor itself threw, hence the
                // null-conditional dispose before rethrowing.
                m_Socket?.Dispose();
                throw new System.Exception( "Caught exception preparing socket.", exc );
            }
        }

        public override void Flush()
        {
        }

        public override int Read( byte[] buffer, int offset, int count )
        {
            // Receives at most min(count, 1024) bytes into the scratch buffer; for count 4096 one
            // call returns at most 1024. A result of 0 means the peer closed the connection.
            int result = m_Socket.Receive( m_ReadBuffer, System.Math.Min( count, m_ReadBuffer.Length ), System.Net.Sockets.SocketFlags.None );
            // Copies only the bytes actually received into the caller's buffer, starting at
            // offset.
            System.Array.Copy( m_ReadBuffer, 0, buffer, offset, result );
            return result;
        }

        public override void Write( byte[] buffer, int offset, int count )
        {
            m_Socket.Send( buffer, offset, count, System.Net.Sockets.SocketFlags.None );
        }

        /// <summary>
        /// Throw <see cref="System.NotSupportedException"/>
        /// </summary>
        /// <param name="offset"></param>
        /// <param name="origin"></param>
        /// <returns></returns>
        public override long Seek( long offset, System.IO.SeekOrigin origin )
        {
            throw new System.NotSupportedException();
        }

        /// <summary>
        /// Throw <see cref="System.NotSupportedException"/>
        /// </summary>
        /// <param name="value"></param>
        public override void SetLength( long value )
        {
            throw new System.NotSupportedException();
        }

        /// <summary>
        /// Disposes the socket whatever the disposing flag is.
        /// </summary>
        protected override void Dispose( bool disposing )
        {
            m_Socket.Dispose();
        }
    }
}
