/*
 * Byte-sized device states, from uninitialized through the named setup steps to active, faulted,
 * disposing and disposed.
 */
namespace Valvalix.HardwareAPI
{
    public enum DeviceStatus : byte
    {
        Uninitialized,
        OpeningConnection,
        InitializingMessageBus,
        GettingDeviceInfo,
        GettingDeviceName,
        GettingConfigState,
        GettingOrientationCalibration,
        Active,
        Faulted,
        Disposing,
        Disposed
    }
}
