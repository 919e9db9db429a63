/*
 * Holds a device's identity: numeric ID, type, major and minor version, and two GUIDs. It converts
 * implicitly from the two transport payload types, compares by value and prints as a labelled
 * property list. InvalidWakeupResponseException keeps a rejected wakeup reply together with its
 * device.
 */
using System;
using Valvalix.HardwareAPI.Transport;
using Formatting = Valvalix.IO.Formatting;

namespace Valvalix.HardwareAPI
{
	[Serializable]
	public struct DeviceInfo
	{
		public ushort deviceId;
		public byte deviceType;
		public byte deviceMajorVersion;
		public byte deviceMinorVersion;
		public Guid deviceUuid;
		public Guid firmwareVersionUuid;

		/// <summary>
		/// deviceIdExt becomes deviceUuid. The payload carries no firmware GUID, so
		/// firmwareVersionUuid stays Guid.Empty.
		/// </summary>
		public static implicit operator DeviceInfo( DeviceInfoPayload deviceInfoPayload )
		{
			return new DeviceInfo
			{
				deviceId            = deviceInfoPayload.deviceId,
				deviceType          = deviceInfoPayload.deviceType,
				deviceMajorVersion  = deviceInfoPayload.deviceMajorVersion,
				deviceMinorVersion  = deviceInfoPayload.deviceMinorVersion,
				deviceUuid          = deviceInfoPayload.deviceIdExt,
				firmwareVersionUuid = default
			};
		}
		/// <summary>
		/// A handle payload gives only the numeric fields, so both GUIDs stay Guid.Empty. A
		/// DeviceInfo built this way compares unequal to one built from a DeviceInfoPayload whose
		/// deviceIdExt is set.
		/// </summary>
		public static implicit operator DeviceInfo( HandleInfoPayload handleInfoPayload )
		{
			return new DeviceInfo
			{
				deviceId            = handleInfoPayload.deviceId,
				deviceType          = handleInfoPayload.deviceType,
				deviceMajorVersion  = handleInfoPayload.deviceMajorVersion,
				deviceMinorVersion  = handleInfoPayload.deviceMinorVersion,
				deviceUuid          = default,
				firmwareVersionUuid = default
			};
		}

		/// <summary>
		/// This uses the struct's default Equals. All its fields are value types, so it compares
		/// field by field.
		/// </summary>
		public static bool operator ==( DeviceInfo a, DeviceInfo b ) => a.Equals( b );
		public static bool operator !=( DeviceInfo a, DeviceInfo b ) => !a.Equals( b );

		/// <summary>
		/// Uses the long labels and hands the layout to PropertyListFormatter. The ID is written as
		/// four hex digits, for example 26 becomes "001A".
		/// </summary>
		public string ToString( string separator = "", Func<(string, object), string> formatter = null, string prefix = "", string suffix = "" ) =>
			Formatting.PropertyListFormatter.Format( separator, formatter, prefix, suffix,
			                                         ( "Device ID", $"{deviceId:X4}".ToUpperInvariant() ),
			                                         ( "Device Type", deviceType ),
			                                         ( "Device Major Version", deviceMajorVersion ),
			                                         ( "Device Minor Version", deviceMinorVersion ),
			                                         ( "Device UUID", deviceUuid ),
			                                         ( "Firmware Version UUID", firmwareVersionUuid ) );

		/// <summary>
		/// Uses the same fields as the overload above, with short labels and the formatter's
		/// default layout.
		/// </summary>
		public override string ToString() =>
			Formatting.PropertyListFormatter.Format(
				                                    ( "ID", $"{deviceId:X4}".ToUpperInvariant() ),
				                                    ( "Type", deviceType ),
				                                    ( "Major Version", deviceMajorVersion ),
				                                    ( "Minor Version", deviceMinorVersion ),
				                                    ( "Device UUID", deviceUuid ),
				                                    ( "Firmware Version UUID", firmwareVersionUuid ) );
	}

	public class InvalidWakeupResponseException : DeviceException
	{
		/// <summary>
		/// Typed as object so that any reply shape can be kept for inspection.
		/// </summary>
		public object wakeupResponse;

		public InvalidWakeupResponseException( Device device, object wakeupResponse )
			: base( device, "Invalid wakeup response." )
		{
			this.wakeupResponse = wakeupResponse;
		}
	}
}
