/*
 * Serializable shapes for remote records: a device entry, and a generic entry that pairs an id
 * with typed attributes.
 */
using System;

namespace Valvalix.HardwareAPI.Internal.Remote
{
	[Serializable]
	internal struct DeviceEntry
	{
		public int device_id_number;
		public string device_name;
		public string device_uuid;
	}

	[Serializable]
	internal struct Entry<T>
	{
		public int id;
		public T attributes;
	}
}
