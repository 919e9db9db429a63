/*
 * Delivery options for scan subscriptions: none, all or latest.
 */
namespace Valvalix.HardwareAPI.Internal.Detection
{
	public enum SyncType
	{
		None,
		All,
		Latest,
	}
}
