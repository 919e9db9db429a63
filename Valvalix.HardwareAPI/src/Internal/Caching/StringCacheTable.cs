/*
 * Plain-text cache table. Reads go through the reader's TryReadText with the table's flags, writes
 * go through Cache.WriteText, and no version check applies.
 */
namespace Valvalix.HardwareAPI.Internal.Caching
{
	internal class StringCacheTable<TResource> : CacheTable<TResource, string>
	{
		public override CacheFileType fileType => CacheFileType.Text;

		public StringCacheTable
			(CacheReader reader,
			 string name,
			 ICacheKeyProvider<TResource> keyProvider,
			 CacheFlags flags) : base(reader, name, keyProvider, flags)
		{
		}

		public override bool TryGetEntry(TResource resource, out string entry)
		{
			var key = GetFullKey(resource);

			if (reader.TryReadText(key, out entry, flags))
			{
				return true;
			}

			// Any failed read yields null.
			entry = null;
			return false;
		}

		public override void SetEntry(TResource resource, string entry)
		{
			var key = GetFullKey(resource);
			Cache.WriteText(key, entry);
		}
	}
}
