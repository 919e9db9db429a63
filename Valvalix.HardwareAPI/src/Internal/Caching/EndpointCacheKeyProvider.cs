/*
 * Keys an endpoint by its lowercased namespace folder, then its lowercased address, so addresses
 * differing only in case share one entry.
 */
namespace Valvalix.HardwareAPI.Internal.Caching
{
	internal class EndpointCacheKeyProvider : ICacheKeyProvider<IEndpoint>
	{
		public string GetKeyForResource(IEndpoint resource) => Cache.CombineKeys
		(
			resource.addressNamespace.ToLowerInvariant(),
			resource.address.ToLowerInvariant()
		);
	}
}
