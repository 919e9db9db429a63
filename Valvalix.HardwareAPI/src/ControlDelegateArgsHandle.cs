/*
 * Holds one struct value behind a ReaderWriterLockSlim that the creator supplies. The public
 * setter writes through Async.SharedWrite only when the new value differs, and internal Read goes
 * through Async.SharedRead. The public getter reads the field without the lock.
 */
using System.Threading;
using Valvalix.HardwareAPI.Internal;

namespace Valvalix.HardwareAPI
{
	public class ControlDelegateArgsHandle<T>
		where T : struct
	{
		public T value
		{
			get { return m_Value; }
			// Equals is checked first, so setting an equal value takes no lock at all.
			set { if ( !value.Equals( m_Value ) ) Async.SharedWrite( in m_Mutex, ref m_Value, in value ); }
		}

		internal ControlDelegateArgsHandle( ReaderWriterLockSlim mutex, T initialValue )
		{
			m_Mutex = mutex;
			m_Value = initialValue;
		}

		internal T Read()
		{
			return Async.SharedRead( in m_Mutex, ref m_Value );
		}

		private readonly ReaderWriterLockSlim m_Mutex;
		private T m_Value;
	}
}
