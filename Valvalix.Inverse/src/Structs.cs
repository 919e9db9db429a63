/*
 * Mirrors the native library's message and state structs so they can be marshalled straight out of
 * the buffers its poll and latest calls fill, or handed to its calls. Poll is the fixed header
 * whose type byte picks the payload struct that follows it. Latest, InverseState, VerseGripState,
 * CursorState and JointsState make up the latest buffer that BufferReader decodes.
 */
using System;
using System.Numerics;
using System.Runtime.InteropServices;

namespace Valvalix.Inverse
{
    // Every struct here is read from or passed to the native library, so each one is sequential
    // with natural alignment, field for field like its native twin. bool is one byte there.

    [StructLayout(LayoutKind.Sequential)]
    public struct Poll
    {
        public PollType type;
        public byte rid;
        /// <summary>
        /// did is aligned to 4, so it sits at offset 4 after two padding bytes, which makes the
        /// header 8 bytes, the size BufferReader steps over to reach the payload.
        /// </summary>
        public uint did;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct Device
    {
        /// <summary>
        /// type takes one byte; ownerCid is aligned to 8, so seven padding bytes follow type and
        /// the struct takes 16 bytes.
        /// </summary>
        public DeviceType type;
        /// <summary>
        /// Id of the client that has the device open, zero when none has.
        /// </summary>
        public ulong ownerCid;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct Latest
    {
        public Device device;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct InverseState
    {
        public OperatingMode operatingMode;
        public HandednessType handedness;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct CursorState
    {
        public Vector3 position;
        public Vector3 velocity;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct JointsState
    {
        public Vector3 angles;
        public Vector3 angularVelocity;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct VerseGripState
    {
        public Quaternion quaternion;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct Orientation
    {
        public Quaternion quaternion;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct CursorForce
    {
        public Vector3 force;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct CursorPosition
    {
        public Vector3 position;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct JointsTorque
    {
        public Vector3 torque;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct JointsAngles
    {
        public Vector3 angles;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct ConfigSave
    {
        public byte parametersUpdated;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct ConfigGravityCompensation
    {
        [MarshalAs(UnmanagedType.U1)]
        public bool enabled;
        /// <summary>
        /// gravityScaleFactor lands at offset 4, behind the one-byte flag and three padding bytes.
        /// </summary>
        public float gravityScaleFactor;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct ConfigTorqueScaling
    {
        [MarshalAs(UnmanagedType.U1)]
        public bool enabled;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct ConfigHandedness
    {
        public HandednessType handedness;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct ExtendedFirmwareVersion
    {
        public Guid firmwareVersionId;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct StatusMotorCurrent
    {
        public float motor1Current;
        public float motor2Current;
        public float motor3Current;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct StatusPowerSupply
    {
        public byte powerStatus;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct DeviceStatusUpdateInverse
    {
        /// <summary>
        /// The float at offset 0 and the byte after it give a size of 8, with three trailing
        /// padding bytes.
        /// </summary>
        public float temperature;
        public byte powerStatus;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct DeviceStatusUpdateVerseGrip
    {
        public byte errorFlag;
        public byte hallEffectSensorLevel;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct StatsService
    {
        public uint clients;
        public uint devices;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct StatsDevice
    {
        public ulong commands;
        public ulong states;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct ServiceListClients
    {
        /// <summary>
        /// Four padding bytes follow count, and cids is inlined as 16 ulongs, so the struct is 136
        /// bytes and marshalling copies all 16 ids whatever count says.
        /// </summary>
        public uint count;
        /// <summary>
        /// Only the first count ids are set.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
        public ulong[] cids;
    }

    /// <summary>
    /// CharSet.Ansi makes desc a 32-byte single-byte character field stored inside the struct, not
    /// a pointer, so the size is 8 + 4 + 32 bytes rounded up to 48 for the ulong alignment.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
    public struct ServiceGetClient
    {
        public ulong cid;
        public uint pid;
        /// <summary>
        /// The desc the client connected with.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
        public string desc;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct Error
    {
        /// <summary>
        /// Ret is an int enum, so code takes the four bytes the native side uses for a result.
        /// </summary>
        public Ret code;
    }
}
