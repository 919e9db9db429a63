using System;

namespace Valvalix.IO.Ports
{
    /// <summary>
    /// A stream that can be used for debugging communications.
    /// </summary>
    /// <remarks>
    /// Throughout the lifetime of the stream, <see cref="onRead"/>
    /// and <see cref="onWrite"/> will be invoked to notify of new
    /// read or write operations.
    /// </remarks>
    public interface IDebugStream
    {
        /// <summary>
        /// Each event receives the bytes of a single read or write operation as an array.
        /// </summary>
        event Action<byte[]> onRead;
        event Action<byte[]> onWrite;
    }
}
