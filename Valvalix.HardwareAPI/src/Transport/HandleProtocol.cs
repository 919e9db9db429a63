/*
 * Defines the one-byte header codes that identify each message, and the payload structs for the
 * handle messages the bus reads and writes.
 */
using System;

namespace Valvalix.HardwareAPI.Transport
{
	public enum HeaderCode : byte
	{
		DEVICE_WAKEUP =                     10, // 1010, 0x0A
		DEVICE_ID =                         11, // 1011, 0x0B
		DEVICE_ORIENTATION =                12, // 1100, 0x0C
		DEVICE_INFO_EXT =                   13, // 1101, 0x0D
		/// <summary>
		/// Extended codes put the parent code in the high nibble and the sub-item in the low
		/// nibble: DEVICE_INFO_EXT 0x0D gives 0xD1 and 0xD2, and DEVICE_CONFIG 0x0E gives 0xE0 to
		/// 0xE3.
		/// </summary>
		DEVICE_INFO_EXT__DEVICE_ID =      209, // 11010001, 0xD1
		DEVICE_INFO_EXT__FIRMWARE_VERSION =210, // 11010010, 0xD2
		DEVICE_CONFIG =                     14, // 1110, 0x0E
		DEVICE_CONFIG__SAVE =             224, // 11100000, 0xE0
		DEVICE_CONFIG__GRAVITY_COMPENSATION=225,// 11100001, 0xE1
		DEVICE_CONFIG__TORQUE_SCALING =   226, // 11100010, 0xE2
		DEVICE_CONFIG__HANDEDNESS =       227, // 11100011, 0xE3
		/// <summary>
		/// GET and SET, 0 and 1, match no other member, so casting a byte back to HeaderCode gives
		/// only one name.
		/// </summary>
		DEVICE_CONFIG__GET =                 0, //        0, 0x00
		DEVICE_CONFIG__SET =                 1, //        1, 0x01
		STATUS_QUERY_POWER =              172, // 10101100, 0xAC
		STATUS_QUERY_TEMPERATURE =        170, // 10101010, 0xAA
		STATUS_QUERY_MOTOR_CURRENTS =     171, // 10101011, 0xAB
		JOINT_TORQUES =                     26, // 11010,    0x1A
		JOINT_ANGLES =                      28, // 11100,    0x1C
		JOINT_STATES =                      27, // 11011,    0x1B
		END_EFFECTOR_FORCE =                42, // 101010,   0x2A
		END_EFFECTOR_POSITION =             44, // 101100,   0x2C
		END_EFFECTOR_STATE =                43, // 101011,   0x2B
		/// <summary>
		/// HANDLE_ codes share the high nibble 0xD with the DEVICE_INFO_EXT sub-codes, so
		/// ReadMessage tells them apart only by the full byte.
		/// </summary>
		HANDLE_ID =                        208, // 11010000, 0xD0
		HANDLE_STATE =                     219, // 11011011, 0xDB
		HANDLE_STATUS =                    218, // 11011010, 0xDA
		HANDLE_ERROR =                     223, // 11011111, 0xDF
	}

    /// <summary>
    /// User data here is a slice of a larger array: it starts at userDataOffset, and its byte-typed
    /// length caps it at 255 bytes. The unbuffered payloads carry a userData array instead.
    /// </summary>
    [Serializable]
	public struct BufferedHandleStatePayload
	{
		public UInt16 deviceId;
		public byte[] userDataBuffer;
		public int userDataOffset;
		public byte userDataLength;
	}

    [Serializable]
	public struct BufferedHandleStatusPayload
	{
		public UInt16 deviceId;
		public byte errorFlag;
		public byte hallEffectSensorLevel;
		public float orientationW;
		public float orientationX;
		public float orientationY;
		public float orientationZ;
		public byte[] userDataBuffer;
		public int userDataOffset;
		public byte userDataLength;
	}

    /// <summary>
    /// Sent as the HANDLE_ERROR request and decoded again from the reply, so one struct serves both
    /// directions.
    /// </summary>
    [Serializable]
	public struct HandleErrorPayload
	{
		public UInt16 deviceId;
		public byte errorCode;
	}

    /// <summary>
    /// Decoded from HANDLE_ID messages and returned by DeviceWakeupRequest.
    /// </summary>
    [Serializable]
	public struct HandleInfoPayload
	{
		public byte handleDataRemaining;
		public UInt16 deviceId;
		public byte deviceType;
		public byte deviceMajorVersion;
		public byte deviceMinorVersion;
	}

    [Serializable]
	public struct HandleStatePayload
	{
		public UInt16 deviceId;
		public byte[] userData;
	}

    /// <summary>
    /// Decoded from HANDLE_STATUS messages, for ReceiveHandleStatus or for subscribers of the
    /// status event.
    /// </summary>
    [Serializable]
	public struct HandleStatusPayload
	{
		public UInt16 deviceId;
		public byte errorFlag;
		public byte hallEffectSensorLevel;
		public float orientationW;
		public float orientationX;
		public float orientationY;
		public float orientationZ;
		public byte[] userData;
	}
}
