using System.Collections.Generic;

namespace Valvalix.HardwareAPI
{
    /// <summary>
    /// Some form of hardware communications facility. Responsible for producing <see cref="IEndpoint"/> objects.
    /// </summary>
    public interface IEndpointSource
    {
        /// <summary>
        /// Every endpoint this source produces is expected to report this same namespace.
        /// </summary>
        string addressNamespace { get; }
        
        IEnumerable<IEndpoint> GetEndpoints();

        /// <summary>
        /// Asks the source whether or not the specified address may be a valid endpoint.
        /// </summary>
        bool IsValid(string address);
        
        /// <summary>
        /// Asks the source whether the endpoint identified by the specified address 
        /// may be available for communication.
        /// </summary>
        bool IsAvailable(string address);

        /// <summary>
        /// Returns false when the address does not resolve to an endpoint.
        /// </summary>
        bool TryGetEndpoint(string address, out IEndpoint endpoint);
    }

    /// <summary>
    /// Typed variant; the TryGetEndpoint overload differs only in its out parameter type.
    /// </summary>
    public interface IEndpointSource<TEndpoint> : IEndpointSource
    {
        new IEnumerable<TEndpoint> GetEndpoints();

        bool TryGetEndpoint(string address, out TEndpoint endpoint);
    }
}
