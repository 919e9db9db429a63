/*
 * Base class for a named cache table. It keeps the reader, name, key provider and flags given at
 * construction, and subclasses choose the file type and implement reads and writes. A resource's
 * full key is the table name joined with the provider's key.
 */
namespace Valvalix.HardwareAPI.Internal.Caching
{
	internal abstract class CacheTable<TResource, TEntry>
	{
		public CacheReader reader { get; }
		public string name { get; }
		public ICacheKeyProvider<TResource> keyProvider { get; }
		public CacheFlags flags { get; }

		public abstract CacheFileType fileType { get; }

		public CacheTable
			(CacheReader reader,
			 string name,
			 ICacheKeyProvider<TResource> keyProvider,
			 CacheFlags flags)
		{
			this.reader = reader;
			this.name = name;
			this.keyProvider = keyProvider;
			this.flags = flags;
		}

		protected string GetFullKey(TResource resource)
		{
			// For example, name endpoints and provider key serial/com3 give endpoints/serial/com3,
			// using the platform path separator.
			return Cache.CombineKeys(name, keyProvider.GetKeyForResource(resource));
		}

		public abstract bool TryGetEntry(TResource resource, out TEntry entry);

		public abstract void SetEntry(TResource resource, TEntry entry);
	}
}
