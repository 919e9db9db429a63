/*
 * Lock helpers wrap each read or write of fields passed by ref in a ReaderWriterLockSlim and
 * release the lock in a finally block, so a throwing action still unlocks. Several writes store a
 * value together with a DateTime timestamp, and SharedReadDiff compares that timestamp to tell a
 * reader whether the value is newer than what it last saw. ConsumeAndWriteLatest drains a queue of
 * (value, ticks) pairs and stores only the newest one. InitLoopTimer, BalancedWaitRestart and
 * BusyWaitRestart pace a fixed-rate loop, and CalculateStats summarises measured values.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Threading;

namespace Valvalix.HardwareAPI.Internal
{
	internal static class Async
	{
		/// <summary>
		/// n must match the number of items in data. With n = 1 the deviation divides by zero. The
		/// data is walked twice, so it has to give the same items both times.
		/// </summary>
		public static (long min, long max, double mean, double dev) CalculateStats( in System.Collections.Generic.IEnumerable<long> data, in int n )
		{
			// min starts at long.MaxValue and max at long.MinValue, so the first item replaces
			// both. With no items they keep these extremes.
			long min = long.MaxValue;
			long max = long.MinValue;
			double sum = 0;
			foreach ( long t in data )
			{
				if ( t < min ) min = t;
				if ( t > max ) max = t;
				sum += t;
			}
			// From here sum holds the mean, which both the second pass and the returned tuple use.
			sum             /= n;

			double dev = 0;
			foreach ( long t in data )
			{
				double diff = (t - sum);
				dev += diff * diff;
			}
			// Sample deviation divides by n - 1. For 2, 4 and 6 the mean is 4 and the deviation is
			// sqrt(8/2) = 2.
			dev    /= n - 1;
			dev =  Math.Sqrt( dev );

			return (min, max, sum, dev);
		}

		[MethodImpl( MethodImplOptions.AggressiveInlining )]
		public static void SharedWrite<T>( in ReaderWriterLockSlim mutex, ref T field, in T value, ref DateTime timestamp, in long ticks )
		{
			mutex.EnterWriteLock();
			try
			{
				field = value;
				// The ticks become a DateTime so that readers can compare this timestamp with the
				// one they last saw.
				timestamp = new DateTime( ticks );
			}
			finally
			{
				mutex.ExitWriteLock();
			}
		}

		[MethodImpl( MethodImplOptions.AggressiveInlining )]
		public static void SharedWrite<T>( in ReaderWriterLockSlim mutex, ref T field, in T value )
		{
			mutex.EnterWriteLock();
			try
			{
				field = value;
			}
			finally
			{
				mutex.ExitWriteLock();
			}
		}

		[MethodImpl( MethodImplOptions.AggressiveInlining )]
		public static void SharedWrite<T>( in ReaderWriterLockSlim mutex, ref T field, in T value, ref DateTime timestamp, in DateTime valueTimestamp )
		{
			mutex.EnterWriteLock();
			try
			{
				field = value;
				timestamp = valueTimestamp;
			}
			finally
			{
				mutex.ExitWriteLock();
			}
		}

		[MethodImpl( MethodImplOptions.AggressiveInlining )]
		public static void SharedSimultaneousWrite<T1, T2>( in ReaderWriterLockSlim mutex1, ref T1 field1, in T1 value1, ref DateTime timestamp1, in long ticks1, in ReaderWriterLockSlim mutex2, ref T2 field2, in T2 value2, ref DateTime timestamp2, in long ticks2 )
		{
			// mutex1 is taken before mutex2 and released after it, so if taking mutex2 throws,
			// mutex1 is still released.
			mutex1.EnterWriteLock();
			try
			{
				mutex2.EnterWriteLock();
				try
				{
					field1 = value1;
					timestamp1 = new DateTime( ticks1 );
					field2 = value2;
					timestamp2 = new DateTime( ticks2 );
				}
				finally
				{
					mutex2.ExitWriteLock();
				}
			}
			finally
			{
				mutex1.ExitWriteLock();
			}
		}

		[MethodImpl( MethodImplOptions.AggressiveInlining )]
		public static T SharedRead<T>( in ReaderWriterLockSlim mutex, ref T field )
		{
			mutex.EnterReadLock();
			try
			{
				return field;
			}
			finally
			{
				mutex.ExitReadLock();
			}
		}

		[MethodImpl( MethodImplOptions.AggressiveInlining )]
		public static bool SharedReadDiff<T>( in ReaderWriterLockSlim mutex, ref T field, ref DateTime timestamp, in DateTime lastTimestamp, out T value )
		{
			mutex.EnterReadLock();
			try
			{
				value = field;
				// This is true only when a write has stored a newer timestamp. For example, a
				// stored 10:00:05 against a lastTimestamp of 10:00:03 gives true.
				bool result = timestamp > lastTimestamp;
				// The stored timestamp is reset to lastTimestamp, so a second call with the same
				// lastTimestamp gives false until another write stores a newer one.
				timestamp = lastTimestamp;
				return result;
			}
			finally
			{
				mutex.ExitReadLock();
			}
		}

		[MethodImpl( MethodImplOptions.AggressiveInlining )]
		public static (T value, DateTime ts) SharedRead<T>( in ReaderWriterLockSlim mutex, ref T field, ref DateTime timestamp )
		{
			mutex.EnterReadLock();
			try
			{
				return (field, timestamp);
			}
			finally
			{
				mutex.ExitReadLock();
			}
		}

		[MethodImpl( MethodImplOptions.AggressiveInlining )]
		public static ((T1 value, DateTime ts) a, (T2 value, DateTime ts) b) SharedSimultaneousRead<T1, T2>( in ReaderWriterLockSlim mutex1, ref T1 field1, ref DateTime timestamp1, in ReaderWriterLockSlim mutex2, ref T2 field2, ref DateTime timestamp2 )
		{
			// Both read locks are held while the two pairs are copied, so the pairs come from the
			// same moment.
			mutex1.EnterReadLock();
			mutex2.EnterReadLock();
			try
			{
				return ((field1, timestamp1), (field2, timestamp2));
			}
			finally
			{
				mutex1.ExitReadLock();
				mutex2.ExitReadLock();
			}
		}

		[MethodImpl( MethodImplOptions.AggressiveInlining )]
		public static TimeSpan BalancedWaitRestart( in Stopwatch stopwatch, in TimeSpan duration, in TimeSpan margin, in CancellationToken token )
		{
			// The wait sleeps on the token's handle until margin before the deadline, then spins
			// the rest for precision. With duration 10 ms, 3 ms elapsed and margin 2 ms, it sleeps
			// 5 ms and spins about 2 ms. Cancelling ends both the sleep and the spin.
			TimeSpan toElapsed = (duration - stopwatch.Elapsed);
			if ( toElapsed > margin )
			{
				token.WaitHandle.WaitOne( toElapsed - margin );
			}
			while ( stopwatch.Elapsed < duration && !token.IsCancellationRequested );
			// The elapsed time is read before the restart, so the caller gets the real length of
			// this pass, overshoot included.
			TimeSpan elapsed = stopwatch.Elapsed;
			stopwatch.Restart();
			return elapsed;
		}

		[MethodImpl( MethodImplOptions.AggressiveInlining )]
		public static void BusyWaitRestart( Stopwatch stopwatch, TimeSpan duration )
		{
			while ( stopwatch.Elapsed < duration );
			// The next period is measured from this restart.
			stopwatch.Restart();
		}

		[MethodImpl( MethodImplOptions.AggressiveInlining )]
		public static bool TryConsumeAll<T>( in ConcurrentQueue<T> queue,
		                                     out T latest )
		{
			// Each later dequeue overwrites latest, so only the last item is kept and the earlier
			// ones are dropped. When the queue is empty, this returns false and latest is default.
			if ( queue.TryDequeue( out latest ) )
			{
				while ( queue.TryDequeue( out T t ) ) latest = t;
				return true;
			}

			return false;
		}

		[MethodImpl( MethodImplOptions.AggressiveInlining )]
		public static void ConsumeAndWriteLatest<T>( in ConcurrentQueue<(T Value, long ticks)> queue, ReaderWriterLockSlim mutex, ref T field, ref DateTime timestamp )
		{
			// With an empty queue nothing is written, and the field and timestamp keep their
			// earlier values.
			if ( TryConsumeAll( in queue, out (T Value, long ticks) latest ) )
			{
				SharedWrite( in mutex, ref field, latest.Value, ref timestamp, latest.ticks );
			}
		}

		/// <summary>
		/// rate is in Hz and must be above zero. At 1000 Hz the period is 10000 - 1 = 9999 ticks.
		/// The one tick taken off allows for the time between the check and the restart.
		/// </summary>
		public static (TimeSpan margin, Stopwatch stopwatch, TimeSpan period) InitLoopTimer( int rate, int msMargin )
		{
			TimeSpan margin = TimeSpan.FromMilliseconds( msMargin );
			// The stopwatch is not started here, so Elapsed stays zero until a Restart in the wait
			// helpers starts it.
			Stopwatch stopwatch = new Stopwatch();
			TimeSpan period = TimeSpan.FromTicks( TimeSpan.TicksPerSecond / rate );
			period -= TimeSpan.FromTicks( 1 );
			return (margin, stopwatch, period);
		}

		[MethodImpl( MethodImplOptions.AggressiveInlining )]
		public static void WithReadLock( in ReaderWriterLockSlim mutex, in Action action )
		{
			mutex.EnterReadLock();
			try
			{
				action();
			}
			finally
			{
				mutex.ExitReadLock();
			}
		}
		[MethodImpl( MethodImplOptions.AggressiveInlining )]
		public static T WithReadLock<T>( in ReaderWriterLockSlim mutex, in Func<T> action )
		{
			mutex.EnterReadLock();
			try
			{
				return action();
			}
			finally
			{
				mutex.ExitReadLock();
			}
		}

		[MethodImpl( MethodImplOptions.AggressiveInlining )]
		public static void WithWriteLock( in ReaderWriterLockSlim mutex, in Action action, ref DateTime timestamp )
		{
			mutex.EnterWriteLock();
			try
			{
				action();
				// The timestamp is updated only after the action returns. If the action throws,
				// the timestamp keeps its old value.
				timestamp = DateTime.Now;
			}
			finally
			{
				mutex.ExitWriteLock();
			}
		}

		[MethodImpl( MethodImplOptions.AggressiveInlining )]
		public static void WithWriteLock( in ReaderWriterLockSlim mutex, in Action action )
		{
			mutex.EnterWriteLock();
			try
			{
				// Device raises its event handlers inside this call. Its lock uses NoRecursion, so
				// a handler that takes the same lock on the same thread gets a
				// LockRecursionException.
				action();
			}
			finally
			{
				mutex.ExitWriteLock();
			}
		}
	}
}
