/*
 * Wrappers for remote responses whose payload sits under a data field: one entry, a list of
 * entries, or a plain value.
 */
using System;
using System.Collections.Generic;

namespace Valvalix.HardwareAPI.Internal.Remote.EntryTypes
{
	[Serializable]
	internal struct FindOneResponse<T>
	{
		public Entry<T> data;
	}
	
	[Serializable]
	internal struct FindResponse<T>
	{
		public List<Entry<T>> data;
	}
	
	[Serializable]
	internal struct GetResponse<T>
	{
		public T data;
	}
}
