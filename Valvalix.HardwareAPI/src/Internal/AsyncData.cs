/*
 * Pairs a value with a timestamp and a ReaderWriterLockSlim.
 */
using System;
using System.Threading;

namespace Valvalix.HardwareAPI.Internal
{
	internal struct AsyncData<T>
	{
		public DateTime timestamp;
		public ReaderWriterLockSlim mutex;
		public T value;
	}
}
