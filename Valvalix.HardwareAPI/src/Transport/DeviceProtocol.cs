using System;

namespace Valvalix.HardwareAPI.Transport
{
	[Serializable]
	public struct DeviceIdExtPayload
	{
		/// <summary>
		/// Decoded from the 16-byte Guid that follows the ignored byte of the extended reply.
		/// </summary>
		public Guid deviceId;
	}

	[Serializable]
	public struct DeviceInfoPayload
	{
		public UInt16 deviceId;
		public byte deviceType;
		public byte deviceMajorVersion;
		public byte deviceMinorVersion;
		public Guid deviceIdExt;
	};

	[Serializable]
	public struct DeviceOrientationPayload
	{
		public float orientationW;
		public float orientationX;
		public float orientationY;
		public float orientationZ;
	}

	[Serializable]
	public struct DevicePowerPayload
	{
		public byte powerStatus;
	}

	[Serializable]
	public struct DeviceTemperaturePayload
	{
		public float temperature;
	}

	[Serializable]
	public struct EndEffectorForcePayload
	{
		public float forceX;
		public float forceY;
		public float forceZ;
	}

	[Serializable]
	public struct EndEffectorPositionPayload
	{
		public float positionX;
		public float positionY;
		public float positionZ;
	}

	[Serializable]
	public struct EndEffectorStatePayload
	{
		public float positionX;
		public float positionY;
		public float positionZ;
		public float velocityX;
		public float velocityY;
		public float velocityZ;
	}

	[Serializable]
	public struct FirmwareVersionExtPayload
	{
		/// <summary>
		/// Decoded from the 16-byte Guid that follows the ignored byte of the firmware reply, and
		/// stored as a Guid, not as a version number.
		/// </summary>
		public Guid firmwareVersionId;
	}

	[Serializable]
	public struct JointAnglesPayload
	{
		public float motor1Angle;
		public float motor2Angle;
		public float motor3Angle;
	}

	[Serializable]
	public struct JointStatesPayload
	{
		public float encoder1Angle;
		public float encoder2Angle;
		public float encoder3Angle;
		public float encoder1Velocity;
		public float encoder2Velocity;
		public float encoder3Velocity;
	}

	[Serializable]
	public struct JointTorquesPayload
	{
		public float motor1Torque;
		public float motor2Torque;
		public float motor3Torque;
	}

	[Serializable]
	public struct MotorCurrentsPayload
	{
		public float motor1Current;
		public float motor2Current;
		public float motor3Current;
	}
}
