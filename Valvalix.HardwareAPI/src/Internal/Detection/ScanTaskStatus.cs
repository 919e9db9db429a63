/*
 * Each status group carries its own high bit: Busy is 65 to 71, Rejected is 33, Faulted is 9 to 13
 * and Success is 17 to 18, so a value's group can be read from that bit.
 */
namespace Valvalix.HardwareAPI.Internal.Detection
{
	public enum ScanTaskStatus
	{
		None = 0,
		Busy_Connecting = (1 << 6) | 1,
		Busy_DeviceWakeup,
		Busy_GetHandedness,
		Busy_GetName_Cached,
		Busy_GetName_Remote,
		Busy_Cache_SetName,
		Busy_CreateDevice,
		Rejected_ByFilter = (1 << 5) | 1,
		Faulted_ResponseTimedOut = (1 << 3) | 1,
		Faulted_IOException,
		Faulted_BadResponse,
		Faulted_Cancelled,
		Faulted_ConnectionTimedOut,
		Success_Inverse3 = (1 << 4) | 1,
		Success_Handle,
	}
}
