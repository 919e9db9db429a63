/*
 * JSON-backed cache table. It returns an entry only when the reader loads it under the table's
 * flags and its stored file version matches the version given at construction exactly; otherwise
 * the out value is default. Writes go straight to Cache.WriteJson without checking the flags or
 * the version.
 */
namespace Valvalix.HardwareAPI.Internal.Caching
{
	internal class JsonCacheTable<TResource, TEntry>
		: CacheTable<TResource, TEntry>
		where TEntry : ICacheEntry
	{
		private readonly string m_SupportedFileVersion;

		public override CacheFileType fileType => CacheFileType.Json;

		public JsonCacheTable
			(CacheReader reader,
			 string name,
			 ICacheKeyProvider<TResource> keyProvider,
			 CacheFlags flags,
			 string supportedFileVersion)
			: base(reader, name, keyProvider, flags)
		{
			m_SupportedFileVersion = supportedFileVersion;
		}

		private bool IsSupportedFileVersion(TEntry entry)
		{
			// The comparison is case-sensitive, so a stored 1.0.1 or a missing version counts as
			// unsupported.
			return string.Compare(entry.GetFileVersion(), m_SupportedFileVersion) == 0;
		}

		public override bool TryGetEntry(TResource resource, out TEntry entry)
		{
			var key = GetFullKey(resource);

			if (reader.TryReadJson(key, out entry, flags) && IsSupportedFileVersion(entry))
			{
				return true;
			}
			
			entry = default;
			return false;
		}

		public override void SetEntry(TResource resource, TEntry entry)
		{
			var key = GetFullKey(resource);
			Cache.WriteJson(key, entry);
		}
	}
}
