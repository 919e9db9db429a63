namespace Valvalix.Inverse
{
    /// <summary>
    /// Result of every native call, an int on the native side.
    /// </summary>
    public enum Ret
    {
        Ok = 0,
        ErrUnknown = 1,
        ErrTimeout = 2,
    }

    /// <summary>
    /// Kind of a polled message, one byte on the native side. The numbers are shared with it.
    /// </summary>
    public enum PollType : byte
    {
        Nil = 0,
        Pong,
        Disconnected,
        DeviceAvailable,
        DeviceRemoved,
        DeviceOpened,
        DeviceClosed,
        DeviceStatusUpdateInverse,
        DeviceStatusUpdateVerseGrip,
        ExtendedFirmwareVersion,
        Cursor,
        Joints,
        VerseGrip,
        Orientation,
        ConfigSave,
        ConfigGravityCompensation,
        ConfigTorqueScaling,
        ConfigHandedness,
        StatusMotorCurrent,
        StatusPowerSupply,
        StatsService,
        StatsDevice,
        ServiceListClients,
        ServiceGetClient,
        Error,
    }

    public enum DeviceType : byte
    {
        Nil = 0,
        Inverse3,
        VerseGrip,
    }

    /// <summary>
    /// Stored in one byte. Nil means no handedness, for example no filter in DeviceOpenFirst.
    /// </summary>
    public enum HandednessType : byte
    {
        Nil = 0,
        Left,
        Right,
    }

    /// <summary>
    /// Which state an Inverse3 reports: the cursor (set by force or position) or the joints (set
    /// by torque or angles).
    /// </summary>
    public enum OperatingMode : byte
    {
        Cursor = 0,
        Joints,
    }

    /// <summary>
    /// Axes of the application. Device: the device's own right-handed axes with z up, unchanged.
    /// YUp: right-handed with y up, so a device (x, y, z) is (x, z, -y) in the application.
    /// </summary>
    public enum CoordinateSystem
    {
        Device = 0,
        YUp,
    }
}
