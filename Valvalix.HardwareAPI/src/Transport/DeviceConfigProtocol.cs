/*
 * Serializable payload structs for device configuration: saving parameters, handedness, torque
 * scaling, and gravity compensation with its scale factor.
 */
using System;

namespace Valvalix.HardwareAPI.Transport
{
	[Serializable]
	public struct SaveConfigPayload
	{
		public byte parametersUpdated;
	}

	[Serializable]
	public struct DeviceHandednessPayload
	{
		public Handedness handedness;
	}

	[Serializable]
	public struct TorqueScalingPayload
	{
		public bool enabled;
	}

	[Serializable]
	public struct GravityCompensationPayload
	{
		public bool enabled;
		public float gravityScaleFactor;
	}
}
