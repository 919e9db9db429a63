/*
 * Lets JSON cache tables read an entry's stored file version.
 */
namespace Valvalix.HardwareAPI.Internal.Caching
{
	internal interface ICacheEntry
	{
		string GetFileVersion();
	}
}
