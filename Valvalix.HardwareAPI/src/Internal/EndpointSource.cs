/*
 * Abstract base for a provider that lists and looks up endpoints under one address namespace. It
 * bridges the non-generic IEndpointSource by exposing typed endpoints as IEndpoint.
 */
using System.Collections.Generic;
using System.Linq;

namespace Valvalix.HardwareAPI.Internal
{
	public abstract class EndpointSource<TEndpoint> : IEndpointSource<TEndpoint>
		where TEndpoint : IEndpoint
	{
		public string addressNamespace { get; }

		protected internal EndpointSource( string addressNamespace )
		{
			this.addressNamespace = addressNamespace;
		}

		public abstract IEnumerable<TEndpoint> GetEndpoints();
		public abstract bool IsValid( string address );
		public abstract bool IsAvailable( string address );
		public abstract bool TryGetEndpoint( string address, out TEndpoint endpoint );
		public abstract bool TryGetEndpoint( string address, out IEndpoint endpoint );
		IEnumerable<IEndpoint> IEndpointSource.GetEndpoints() =>
			GetEndpoints().Select( x => x as IEndpoint );
	}
}
