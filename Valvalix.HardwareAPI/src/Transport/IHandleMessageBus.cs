/*
 * Declares the four blocking request calls that AsyncHandleMessageBus implements, each returning
 * the decoded reply payload.
 */
namespace Valvalix.HardwareAPI.Transport
{			
	public interface IHandleMessageBus : IMessageBus
	{
		// protocol request interface

		DeviceIdExtPayload DeviceIdExtRequest();
		FirmwareVersionExtPayload FirmwareVersionExtRequest();
		HandleInfoPayload DeviceWakeupRequest();
		HandleErrorPayload HandleErrorRequest(HandleErrorPayload requestData);
	}
}
