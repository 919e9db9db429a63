namespace Valvalix.HardwareAPI.Internal.Caching
{
	/// <summary>
	/// Chooses a cache file's extension: json or txt.
	/// </summary>
	public enum CacheFileType
	{
		Json,
		Text,
	}
}
