/*
 * Bit flags for cache tables; SessionOnly limits reads to files written since the system started.
 */
using System;

namespace Valvalix.HardwareAPI.Internal.Caching
{
	[Flags]
	public enum CacheFlags
	{
		None = 0,
		SessionOnly = 1 << 0,
	}
}
