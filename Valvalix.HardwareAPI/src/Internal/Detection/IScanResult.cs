/*
 * Read access to per-endpoint scan values, either as a list or by endpoint lookup.
 */
using System.Collections.Generic;

namespace Valvalix.HardwareAPI.Internal.Detection
{
	public interface IScanResult<T>
	{
		List<(IEndpoint endpoint, T value)> GetValues();
		bool TryGetValue(IEndpoint endpoint, out T value);
	}
}
