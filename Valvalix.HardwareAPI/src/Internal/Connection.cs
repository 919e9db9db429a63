/*
 * Base class for an open link to an endpoint. Construction opens the stream through the subclass,
 * and status is kept under its own lock as Open, Faulted or Disposed.
 */
using System;
using System.IO;
using Valvalix.HardwareAPI.Runtime;

namespace Valvalix.HardwareAPI.Internal
{
	public abstract class Connection : Disposable, IConnection, IFaultable
	{
		public IEndpoint endpoint { get; }
		public Stream stream { get; }

		public ConnectionStatus status
		{
			get { lock ( m_StatusMutex ) { return m_Status; } }
		}
		public System.Exception exception => m_Exception;

		protected internal Connection( IEndpoint endpoint )
		{
			this.endpoint = endpoint;

			m_StatusMutex = new object();
			m_ExceptionMutex = new object();

			try
			{
				// InitializeStream runs inside this base constructor, before any derived
				// constructor body, so it must not depend on fields that body sets. On failure the
				// connection is marked Faulted before the exception is rethrown.
				stream = InitializeStream();
				m_Status = ConnectionStatus.Open;
			}
			catch ( Exception e )
			{
				Fault( e );
				throw e;
			}
		}

		void IFaultable.Fault( System.Exception exception )
		{
			// The status lock is taken before the exception lock. The exception getter reads
			// without either lock.
			lock ( m_StatusMutex )
			{
				lock ( m_ExceptionMutex )
				m_Exception = exception;
				m_Status = ConnectionStatus.Faulted;
			}
		}
		protected internal void Fault( System.Exception exception ) => ( this as IFaultable ).Fault( exception );

		protected override void PerformDispose()
		{
			try
			{
				lock ( m_StatusMutex )
				{
					m_Status = ConnectionStatus.Disposed;
				}
			}
			finally
			{
				base.PerformDispose();
			}
		}

		protected internal abstract Stream InitializeStream();

		private object m_StatusMutex;
		private ConnectionStatus m_Status;
		private object m_ExceptionMutex;
		private System.Exception m_Exception;
	}
}
