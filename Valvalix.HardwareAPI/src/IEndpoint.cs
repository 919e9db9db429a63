using System.Collections.Generic;

namespace Valvalix.HardwareAPI
{
    /// <summary>
    /// Represents some form of hardware communcation endpoint. Used to establish a <see cref="IConnection"/> with the
    /// device.
    /// </summary>
    public interface IEndpoint
    {
        /// <summary>
        /// Together with address, this identifies the endpoint; the endpoint cache key is built
        /// from both, lowercased.
        /// </summary>
        string addressNamespace { get; }
        string address { get; }

        /// <summary>
        /// Determines whether or not this endpoint may currently support connecting based on
        /// factors such as the state of it's backing resource. If false, <see cref="Connect"/>
        /// should throw an exception if called.
        /// </summary>
        bool isAvailable { get; }
        
        /// <summary>
        /// Reports whether attributes yields any name and value pairs.
        /// </summary>
        bool hasAttributes { get; }
        
        IEnumerable<(string name, string value)> attributes { get; }

        /// <summary>
        /// Returns false when the endpoint has no attribute with that name.
        /// </summary>
        bool TryGetAttribute(string name, out string value);
        
        /// <summary>
        /// Create a new connection with the device.
        /// </summary>
        /// <returns>A new connection with the device.</returns>
        /// <remarks>
        /// If an error occurs when attempting to connect, the exception may
        /// be stored in the returned <see cref="IConnection"/>. In this case, the console will indicate
        /// that it faulted, and the user should be check <see cref="IConnection.exception"/>.
        /// </remarks>
        IConnection Connect();
    }

    /// <summary>
    /// Typed variant whose Connect hides the base method and returns the concrete connection type.
    /// </summary>
    public interface IEndpoint<TConnection> : IEndpoint
        where TConnection : IConnection
    {
        new TConnection Connect();
    }
}
