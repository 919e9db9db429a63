/*
 * Maps a resource to the relative key placed under a table's name.
 */
namespace Valvalix.HardwareAPI.Internal.Caching
{
	internal interface ICacheKeyProvider<TResource>
	{
		string GetKeyForResource(TResource resource);
	}
}
