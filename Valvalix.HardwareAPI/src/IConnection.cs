using System;
using System.IO;

namespace Valvalix.HardwareAPI
{
    /// <summary>
    /// Disposing should move status to Disposed; a failure is reported through Faulted and
    /// exception.
    /// </summary>
    public interface IConnection : IDisposable
    {
        // PROPERTIES
        
        /// <summary>
        /// The endpoint used to establish this connection.
        /// </summary>
        IEndpoint endpoint { get; }
        
        /// <summary>
        /// The raw data channel to the device.
        /// </summary>
        Stream stream { get; }
        
        ConnectionStatus status { get; }

        Exception exception { get; }
    }
}
