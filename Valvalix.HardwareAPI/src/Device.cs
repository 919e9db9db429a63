/*
 * Defines the abstract base for a hardware device and an exception that wraps whatever interrupted
 * an operation. Every field of Device is guarded by one non-recursive ReaderWriterLockSlim.
 * Subscribing to onFault or onStatusChanged, and every status change, takes that lock for writing,
 * and the events fire while it is still held. Status moves through three paths: SetStatus for
 * ordinary states, Fault for Faulted, and BeginDispose then PerformDispose for the two disposal
 * states. Timeout runs a request on its own long-running task and gives up waiting after a set
 * time.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Threading;
using System.Threading.Tasks;
using Valvalix.HardwareAPI.Internal;
using Valvalix.HardwareAPI.Runtime;

namespace Valvalix.HardwareAPI
{
	public class OperationInterruptedException : Exception
	{
		public OperationInterruptedException( Exception innerException )
			: base( "This operation was interrupted by an exception.", innerException )
		{}
	}

	public abstract class Device : TaskHost, IFaultable
	{
		public IEndpoint endpoint { get; }

		public event Action<Exception> onFault
		{
			[SuppressMessage("ReSharper", "AssignmentIsFullyDiscarded")]
			add => Async.WithWriteLock( in m_Mutex, () => m_OnFault += value );

			[SuppressMessage("ReSharper", "AssignmentIsFullyDiscarded")]
			remove => Async.WithWriteLock( in m_Mutex, () => m_OnFault -= value );
		}

		public event Action<DeviceStatus> onStatusChanged
		{
			[SuppressMessage("ReSharper", "AssignmentIsFullyDiscarded")]
			add => Async.WithWriteLock( in m_Mutex, () => m_OnStatusChanged += value );

			[SuppressMessage("ReSharper", "AssignmentIsFullyDiscarded")]
			remove => Async.WithWriteLock( in m_Mutex, () => m_OnStatusChanged -= value );
		}

		public DeviceStatus status => m_Status;

		public Exception exception
		{
			get => Async.SharedRead( in m_Mutex, ref m_Exception );
			protected internal set => Async.SharedWrite( in m_Mutex, ref m_Exception, in value );
		}

		public IConnection connection
		{
			get => Async.SharedRead( in m_Mutex, ref m_Connection );
			protected internal set => Async.SharedWrite( in m_Mutex, ref m_Connection, in value );
		}

		public DeviceInfo deviceInfo
		{
			get => Async.SharedRead( in m_Mutex, ref m_DeviceInfo );
			protected internal set => Async.SharedWrite( in m_Mutex, ref m_DeviceInfo, in value );
		}

		public string name
		{
			get => Async.SharedRead( in m_Mutex, ref m_Name );
			protected internal set => Async.SharedWrite( in m_Mutex, ref m_Name, in value );
		}

		/// <summary>
		/// Stores the exception in every case. Status becomes Faulted only while the device is not
		/// Disposing or Disposed. onStatusChanged fires before onFault, and both handlers run
		/// inside the write lock.
		/// </summary>
		void IFaultable.Fault( Exception exception )
		{
			Async.WithWriteLock( in m_Mutex, () =>
			{
				m_Exception = exception;
				if ( status != DeviceStatus.Disposing &&
				     status != DeviceStatus.Disposed )
				{
					m_Status = DeviceStatus.Faulted;
					m_OnStatusChanged?.Invoke( m_Status );
				}
				m_OnFault?.Invoke( exception );
			} );
		}
		protected internal void Fault( Exception exception ) => ( this as IFaultable ).Fault( exception );

		/// <summary>
		/// The guards run before the lock is taken. Disposing, Disposed and Faulted can only be
		/// reached through BeginDispose, PerformDispose or Fault, so those paths stay the only way
		/// in.
		/// </summary>
		protected internal void SetStatus( DeviceStatus status )
		{
			if ( status == DeviceStatus.Disposing ||
			     status == DeviceStatus.Disposed )
			{
				throw new Exception( "Cannot set status once status is Disposing/Disposed." );
			}
			if ( status == DeviceStatus.Faulted )
			{
				throw new Exception( "Use Fault( exception ) to set status to Faulted." );
			}
			Async.WithWriteLock( in m_Mutex, () =>
			{
				m_Status = status;
				m_OnStatusChanged?.Invoke( m_Status );
			} );
		}

		/// <summary>
		/// Runs the request as a task on a thread of its own, so that the time it is given starts
		/// when it does, and waits up to the timeout. If the wait runs out,
		/// OperationCanceledException is thrown and the task is left running. Cancelling the token
		/// throws as well.
		/// </summary>
		protected internal T Timeout<T>( CancellationToken cancellationToken, Func<T> request, int millisecondsTimeout )
		{
			// Run gets a default token, so the caller's token only ends the wait. If the request
			// throws, Wait raises it wrapped in an AggregateException.
			var task = Run( t => request(), default, TaskCreationOptions.LongRunning );
			if ( task.Wait( millisecondsTimeout, cancellationToken ) )
			{
				return task.Result;
			}
			else
			throw new OperationCanceledException( string.Format( "The device did not respond within the allowed timeout ({0:#,##0}ms).", millisecondsTimeout ) );
		}

		/// <summary>
		/// Marks the device Disposing and notifies listeners, so that Fault stops changing the
		/// status from here on.
		/// </summary>
		protected override void BeginDispose()
		{
			Async.WithWriteLock( in m_Mutex, () =>
			{
				m_Status = DeviceStatus.Disposing;
				m_OnStatusChanged?.Invoke( m_Status );
			} );
		}

		protected override void PerformDispose()
		{
			Async.WithWriteLock( in m_Mutex, () =>
			{
				try
				{
					// The finally block makes sure base cleanup runs even if disposing the
					// connection throws. In that case the exception leaves before the status
					// becomes Disposed.
					m_Connection?.Dispose();
				}
				finally
				{
					base.PerformDispose();
				}
				m_Status = DeviceStatus.Disposed;
				m_OnStatusChanged?.Invoke( m_Status );
			} );
		}

		private System.Threading.ReaderWriterLockSlim m_Mutex;
		/// <summary>
		/// Volatile because the status getter reads it without the lock, while every write happens
		/// inside the write lock.
		/// </summary>
		private volatile DeviceStatus m_Status;
		private Exception m_Exception;
		private IConnection m_Connection;
		private DeviceInfo m_DeviceInfo;
		private string m_Name;

		internal Device( IEndpoint endpoint, HardwareAPI.Internal.DeviceCreationArgs args )
		{
			this.endpoint = endpoint;

			m_Mutex = NewLock();

			m_DeviceInfo = args.deviceInfo;
			m_Name = args.name;
		}

		/// <summary>
		/// NoRecursion makes the same thread throw LockRecursionException if it tries to enter the
		/// lock again while already holding it.
		/// </summary>
		internal static System.Threading.ReaderWriterLockSlim NewLock() =>
			new System.Threading.ReaderWriterLockSlim( System.Threading.LockRecursionPolicy.NoRecursion );

		private event Action<Exception> m_OnFault;
		private event Action<DeviceStatus> m_OnStatusChanged;
	}
}
