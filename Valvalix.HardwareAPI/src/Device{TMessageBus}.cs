/*
 * Base class for devices reached through a typed message bus. The constructor hands ConnectionLoop
 * to Run. That loop connects, opens the bus, makes first contact, reports the connection, then
 * runs the subclass's control loop. It repeats this until the status is Disposing or Disposed. A
 * failure anywhere faults the connection and the device, waits, and leads to another attempt. Each
 * attempt disposes and clears the connection and bus.
 */
using System.Threading;
using Valvalix.HardwareAPI.Internal;
using Valvalix.HardwareAPI.Runtime;

namespace Valvalix.HardwareAPI
{
    public abstract class Device<TMessageBus> : Device
        where TMessageBus : class, IMessageBus
    {
        #region Members
        private object m_MessageBusMutex;
        private TMessageBus m_MessageBus;
        #endregion
        #region Delegates
        #endregion
        #region Properties
        [System.Obsolete("This property may not be available in a subsequent release.")]
        public TMessageBus messageBus
        {
            get
            {
                lock (m_MessageBusMutex)
                {
                    return m_MessageBus;
                }
            }
            protected internal set
            {
                lock (m_MessageBusMutex)
                {
                    m_MessageBus = value;
                }
            }
        }
        #endregion
        #region Constructor
        internal Device(IEndpoint endpoint, DeviceCreationArgs args) : base(endpoint, args)
        {
            m_MessageBusMutex = new object();
            Run(ConnectionLoop);
        }
        #endregion
        #region Methods

        #region Abstract
        protected internal abstract bool TryMakeFirstContact(TMessageBus messageBus, out object wakeupResponse, out Runtime.Generated.HeaderCode idCode);
        protected internal abstract void EnterControlLoop(CancellationToken cancellationToken, TMessageBus messageBus);
        #endregion
        #region Lifecycle
        private void ConnectionLoop(CancellationToken cancellationToken)
        {
            do
            {
                cancellationToken.ThrowIfCancellationRequested();
                try
                {
                    SetStatus(Status.Connecting);
                    connection = endpoint.Connect();
                    // The bus is stored in the locked property before use, so messageBus exposes
                    // the live bus while the control loop runs.
                    using (messageBus = connection.GetMessageBus<TMessageBus>())
                    {
                        // A rejected first contact becomes an InvalidWakeupResponseException and
                        // takes the same fault-and-retry path.
                        if (!TryMakeFirstContact(messageBus, out var wakeupResponse, out var id))
                        {
                            throw new InvalidWakeupResponseException(this, wakeupResponse);
                        }
                        SetStatus(Status.Connected);
                        // deviceInfo.Value throws when no device info was supplied, which the
                        // catch below also treats as a fault.
                        OnConnect(id, deviceInfo.Value, extendedDeviceInfo);
                        EnterControlLoop(cancellationToken, messageBus);
                    }
                }
                catch (System.Exception x)
                {
                    if(connection is IFaultable faultable){
                        faultable.Fault(x);
                    }
                    Fault(x);
                    // Pauses through WaitOne(500) before the next attempt, so a failing endpoint
                    // is not retried in a tight loop.
                    WaitOne(500);
                }
                finally
                {
                    connection?.Dispose();
                    messageBus?.Dispose();
                    connection = null;
                    messageBus = default;
                }
            } while (status != Status.Disposing && status != Status.Disposed);
        }
        protected override void PerformDispose()
        {
            try
            {
                // Nested finally blocks make each step run even if an earlier Dispose throws, with
                // the base cleanup last.
                try
                {
                    connection?.Dispose();
                    connection = null;
                }
                finally
                {
                    m_MessageBus?.Dispose();
                    messageBus = null;
                }
            }
            finally
            {
                base.PerformDispose();
            }
        }
        #endregion

        #endregion
    }
}
