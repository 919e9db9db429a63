using System;
using System.Runtime.InteropServices;

namespace Valvalix.Inverse
{
    /// <summary>
    /// Decodes the buffers the native poll and latest calls fill.
    /// </summary>
    internal static class BufferReader
    {
        /// <summary>
        /// The native latest buffer: every state is there, and the device type and operating mode
        /// tell which ones count.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct LatestBuffer
        {
            public Device device;
            public InverseState inverse;
            public VerseGripState verseGrip;
            public CursorState cursor;
            public JointsState joints;
        }

        /// <summary>
        /// The payload follows the Poll header, which is 8 bytes, the alignment of the native
        /// payload union. Messages without payload give null.
        /// </summary>
        public static (Poll, object) ReadPoll(IntPtr src)
        {
            var poll = Marshal.PtrToStructure<Poll>(src);
            var data = src + Marshal.SizeOf<Poll>();
            object payload = poll.type switch
            {
                PollType.DeviceAvailable => Marshal.PtrToStructure<Device>(data),
                PollType.DeviceStatusUpdateInverse => Marshal.PtrToStructure<DeviceStatusUpdateInverse>(data),
                PollType.DeviceStatusUpdateVerseGrip => Marshal.PtrToStructure<DeviceStatusUpdateVerseGrip>(data),
                PollType.ExtendedFirmwareVersion => Marshal.PtrToStructure<ExtendedFirmwareVersion>(data),
                PollType.Cursor => Marshal.PtrToStructure<CursorState>(data),
                PollType.Joints => Marshal.PtrToStructure<JointsState>(data),
                PollType.VerseGrip => Marshal.PtrToStructure<VerseGripState>(data),
                PollType.Orientation => Marshal.PtrToStructure<Orientation>(data),
                PollType.ConfigSave => Marshal.PtrToStructure<ConfigSave>(data),
                PollType.ConfigGravityCompensation => Marshal.PtrToStructure<ConfigGravityCompensation>(data),
                PollType.ConfigTorqueScaling => Marshal.PtrToStructure<ConfigTorqueScaling>(data),
                PollType.ConfigHandedness => Marshal.PtrToStructure<ConfigHandedness>(data),
                PollType.StatusMotorCurrent => Marshal.PtrToStructure<StatusMotorCurrent>(data),
                PollType.StatusPowerSupply => Marshal.PtrToStructure<StatusPowerSupply>(data),
                PollType.StatsService => Marshal.PtrToStructure<StatsService>(data),
                PollType.StatsDevice => Marshal.PtrToStructure<StatsDevice>(data),
                PollType.ServiceListClients => Marshal.PtrToStructure<ServiceListClients>(data),
                PollType.ServiceGetClient => Marshal.PtrToStructure<ServiceGetClient>(data),
                PollType.Error => Marshal.PtrToStructure<Error>(data),
                _ => null
            };
            return (poll, payload);
        }

        /// <summary>
        /// Gives the device, its state (InverseState or VerseGripState) and its event (CursorState
        /// or JointsState by operating mode, false for a grip).
        /// </summary>
        public static (Latest, object, object) ReadLatest(IntPtr src)
        {
            var buffer = Marshal.PtrToStructure<LatestBuffer>(src);
            var latest = new Latest { device = buffer.device };
            if (buffer.device.type == DeviceType.VerseGrip)
            {
                return (latest, buffer.verseGrip, false);
            }

            object event_ = buffer.inverse.operatingMode == OperatingMode.Joints ? buffer.joints : buffer.cursor;
            return (latest, buffer.inverse, event_);
        }
    }
}
