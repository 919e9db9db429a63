/*
 * Kinds of scan event a subscriber can receive.
 */
namespace Valvalix.HardwareAPI.Internal.Detection
{
	public enum ScanEventType
	{
		Status,
		ResponseHeaderCode,
		Response,
		Name,
		Handedness,
		Device,
	}
}
