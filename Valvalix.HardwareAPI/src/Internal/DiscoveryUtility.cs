/*
 * Turns a wakeup reply into a header code and DeviceInfo. The reply tuple carries a header code
 * and two optional payloads, and the header code picks which payload is read. DEVICE_INFO_RESPONSE
 * reads the second item and HANDLE_INFO_RESPONSE the third; both copy the same four fields: id,
 * model number, hardware version and firmware version.
 */
using System;

using Valvalix.HardwareAPI.Runtime.Generated;

namespace Valvalix.HardwareAPI.Internal
{
    static class DiscoveryUtility
    {
        public static void IngestDeviceWakeupResponse(
            (HeaderCode headerCode, DeviceInfoResponse?, HandleInfoResponse?) response,
            out HeaderCode responseHeaderCode, out DeviceInfo deviceInfo)
        {
            const string missingInfoErrorMsg = "Missing device info response payload.";
            const string unexpectedResponseErrorMsg = "Unexpected response header code.";

            // Any other header code, or an empty chosen payload, throws, so both out values are
            // set on every normal return.
            switch (response.headerCode)
            {
                case HeaderCode.DEVICE_INFO_RESPONSE:
                    // Only the payload named by the header is checked; the other item is ignored.
                    if (!response.Item2.HasValue)
                        throw new Exception(missingInfoErrorMsg);

                    var deviceInfoResponse = response.Item2.Value;
                    responseHeaderCode = HeaderCode.DEVICE_INFO_RESPONSE;
                    deviceInfo.id = deviceInfoResponse.deviceId;
                    deviceInfo.modelNumber = deviceInfoResponse.deviceModelNumber;
                    deviceInfo.hardwareVersion = deviceInfoResponse.deviceHardwareVersion;
                    deviceInfo.firmwareVersion = deviceInfoResponse.deviceFirmwareVersion;
                    break;

                case HeaderCode.HANDLE_INFO_RESPONSE:
                    if (!response.Item3.HasValue)
                        throw new Exception(missingInfoErrorMsg);

                    var handleInfoResponse = response.Item3.Value;
                    responseHeaderCode = HeaderCode.HANDLE_INFO_RESPONSE;
                    deviceInfo.id = handleInfoResponse.deviceId;
                    deviceInfo.modelNumber = handleInfoResponse.deviceModelNumber;
                    deviceInfo.hardwareVersion = handleInfoResponse.deviceHardwareVersion;
                    deviceInfo.firmwareVersion = handleInfoResponse.deviceFirmwareVersion;
                    break;

                default:
                    throw new Exception(unexpectedResponseErrorMsg);
            }
        }
    }
}
