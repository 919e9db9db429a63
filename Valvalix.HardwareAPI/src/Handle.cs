/*
 * Drives a handle device over a connection and keeps its latest orientation, attachment level and
 * user data in lock-guarded sections of a data model. The constructors open or accept a
 * connection, create a message bus suited to the handle type, fetch device info, cache it in the
 * background, and start one long-running outer loop. The outer loop reconnects after any fault and
 * hands control to a wired or wireless inner loop. Each inner cycle copies the state user data
 * into a request, sends it, writes the reply into the status section, then waits out the cycle.
 * Public members read status and write state under the same locks the loops use.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;

using Valvalix.HardwareAPI.Internal;
using Valvalix.HardwareAPI.Internal.Caching;
using Valvalix.HardwareAPI.Runtime.Mathematics;
using Valvalix.HardwareAPI.Transport;

using static Valvalix.HardwareAPI.Internal.Async;

namespace Valvalix.HardwareAPI
{
    public class Handle : Device, IOrientationTrackedDevice
    {
        /// <summary>
        /// Four sections, each an AsyncData holding a value, its own reader-writer lock and a
        /// timestamp. The loops write status and read state and control; public callers do the
        /// reverse, so each section is only touched under its own lock.
        /// </summary>
        internal struct DataModel
        {
            public AsyncData<Calibration> calibration;
            public AsyncData<Status> status;
            public AsyncData<State> state;
            public AsyncData<Control> control;

            internal struct Calibration
            {
                /// <summary>
                /// Set by CalibrateOrientation to the inverse of the status orientation current at
                /// that moment.
                /// </summary>
                public (float x, float y, float z, float w) orientation; 
            }

            internal struct Control
            {
                /// <summary>
                /// Chosen in InitializeState from the device id; it decides both the bus class and
                /// which inner loop runs.
                /// </summary>
                public HandleType type; 
                /// <summary>
                /// Rates are cycles per second: the cycle length is TicksPerSecond / rate, so 50
                /// gives 200,000 ticks, that is 20 ms.
                /// </summary>
                public int wiredIoRate; 
                public int wirelessIoRate;
                /// <summary>
                /// While true, both inner loops skip the exchange and sleep 100 ms per check.
                /// </summary>
                public bool paused;
            }

            internal struct State
            {
                /// <summary>
                /// Bytes sent to the device on every cycle, replaced as a whole by SetStateBytes.
                /// </summary>
                public List<byte> userData;
            }

            internal struct Status
            {
                public (float x, float y, float z, float w) orientation;
                /// <summary>
                /// Any value above zero makes isAttached true.
                /// </summary>
                public byte hallEffectSensorLevel;
                /// <summary>
                /// Refilled from each reply, so it always holds the bytes of a single reply.
                /// </summary>
                public List<byte> userData;
            }
        }

        /// <summary>
        /// Only the defaults are read in this file, when InitializeFields builds the control
        /// section.
        /// </summary>
        public const int DEFAULT_WIRELESS_CONTROL_LOOP_RATE = 50;
        public const int MAX_WIRELESS_CONTROL_LOOP_RATE = 50;
        public const int MIN_WIRELESS_CONTROL_LOOP_RATE = 10;

        public const int DEFAULT_WIRED_CONTROL_LOOP_RATE = 50;
        public const int MAX_WIRED_CONTROL_LOOP_RATE = 50;
        public const int MIN_WIRED_CONTROL_LOOP_RATE = 10;

        /// <summary>
        /// The constructor and the outer loop both replace the bus, so reads and writes of it go
        /// through this lock.
        /// </summary>
        private ReaderWriterLockSlim m_MessageBusMutex;
        private IHandleMessageBus m_MessageBus;
        private DataModel m_DataModel;

        /// <summary>
        /// Filled by the asynchronous bus event and drained by the wireless loop on its own thread.
        /// </summary>
        private ConcurrentQueue<HandleStatusPayload> m_HandleStatusQueue; 

        public IHandleMessageBus messageBus { 
            get => SharedRead(m_MessageBusMutex, ref m_MessageBus); 
            protected internal set => SharedWrite(m_MessageBusMutex, ref m_MessageBus, value); 
        }

        public (float x, float y, float z, float w) orientation { get => SharedRead(m_DataModel.status.mutex, ref m_DataModel.status.value.orientation); }

        public bool isAttached { get => SharedRead(m_DataModel.status.mutex, ref m_DataModel.status.value.hallEffectSensorLevel) > 0; }

        /// <summary>
        /// The index is checked by the list indexer, so an index outside the current user data
        /// throws.
        /// </summary>
        public byte GetStatusByte(int index) => WithReadLock(m_DataModel.status.mutex, () => m_DataModel.status.value.userData[index]);

        /// <summary>
        /// Copies as many bytes as fit after offset but returns the full count, so a caller can
        /// spot truncation: a 10-byte buffer at offset 4 with 8 bytes held copies 6 and returns 8.
        /// </summary>
        public int GetStatusBytes(byte[] buffer, int offset)
        {
            return WithReadLock(m_DataModel.status.mutex, () => {
                var copylength = Math.Min(buffer.Length - offset, m_DataModel.status.value.userData.Count);
                m_DataModel.status.value.userData.CopyTo(0, buffer, offset, copylength);
                return m_DataModel.status.value.userData.Count;
            });
        }

        /// <summary>
        /// Appends every status byte and returns their count; clearing, when asked, happens before
        /// the lock is taken.
        /// </summary>
        public int GetStatusBytes(ICollection<byte> collection, bool clear = true)
        {
            if (clear) collection.Clear();

            return WithReadLock(m_DataModel.status.mutex, () => {
                for (int i = 0; i < m_DataModel.status.value.userData.Count; i++)
                {
                    collection.Add(m_DataModel.status.value.userData[i]);
                }   
                return m_DataModel.status.value.userData.Count;
            });
        }


        public HandleType type => SharedRead(m_DataModel.control.mutex, ref m_DataModel.control.value.type);

        /// <summary>
        /// Fetches device info only if none is set yet, then classifies by id: 0xf001 is Wireless,
        /// 0x0100 is Wired.
        /// </summary>
        private void InitializeState(IHandleMessageBus messageBus)
        {
            if (deviceInfo == default) GetDeviceInfo(messageBus);

            SharedWrite(m_DataModel.control.mutex, ref m_DataModel.control.value.type, deviceInfo.deviceId >= 0xf000 ? HandleType.Wireless : HandleType.Wired);
        }
        private void StartTasks(IConnection connection, IHandleMessageBus messageBus)
        {
            // The token t given by Run is what the outer loop and the inner loops watch for
            // cancellation.
            Run(t => OuterCommunicationLoop(t, connection, messageBus), default, TaskCreationOptions.LongRunning);
        }

        private void InitializeFields()
        {
            // Every lock is created before any other step because the constructors read and write
            // the sections straight after this call.
            m_MessageBusMutex                               = NewLock();
            m_DataModel.calibration.mutex                   = NewLock();
            m_DataModel.status.mutex                        = NewLock();
            m_DataModel.state.mutex                         = NewLock();
            m_DataModel.control.mutex                       = NewLock();

            m_DataModel.state.value                         = new DataModel.State  { userData = new List<byte>(128) };
            m_DataModel.status.value                        = new DataModel.Status { userData = new List<byte>(128) };
            // The handle starts unpaused with both rates at 50 cycles per second.
            m_DataModel.control.value                       = new DataModel.Control { paused = false, wiredIoRate = DEFAULT_WIRED_CONTROL_LOOP_RATE, wirelessIoRate = DEFAULT_WIRELESS_CONTROL_LOOP_RATE };

            m_HandleStatusQueue                             = new ConcurrentQueue<HandleStatusPayload>(); 
        }
        private void OpenConnection(out IConnection connection)
        {
            SetStatus(DeviceStatus.OpeningConnection);
            // Stores the connection on the device as well as returning it to the caller.
            this.connection = connection = endpoint.Connect();
        }
        private void CreateMessageBus(IConnection connection, out IHandleMessageBus messageBus)
        {
            SetStatus(DeviceStatus.InitializingMessageBus);

            (m_MessageBus as AsyncMessageBus)?.DisposeAndWaitAll();

            // In the constructors this runs before InitializeState, so the type is whatever the
            // control section already held; the outer loop recreates the bus if
            // IsMessageBusForHandleType reports a mismatch.
            switch (SharedRead(m_DataModel.control.mutex, ref m_DataModel.control.value.type))
            {
                case HandleType.Wired: messageBus = new HandleMessageBus(connection.stream); break;
                case HandleType.Wireless: messageBus = new AsyncHandleMessageBus(connection.stream); break;
                default: messageBus = new AsyncHandleMessageBus(connection.stream); break;
            }

            SharedWrite(m_MessageBusMutex, ref m_MessageBus, messageBus);
        }
        private void GetDeviceInfo(IHandleMessageBus messageBus)
        {
            SetStatus(DeviceStatus.GettingDeviceInfo);
            // The wakeup request is bounded by Timeout with the device token and the value 100.
            deviceInfo = Timeout(token, messageBus.DeviceWakeupRequest, 100);
        }
        /// <summary>
        /// Setup failures go to Fault instead of the caller, and StartTasks still runs so the outer
        /// loop can retry the connection.
        /// </summary>
        public Handle(IEndpoint endpoint, DeviceCreationArgs args = default) : base(endpoint, args)
        {
            InitializeFields();

            try
            {
                OpenConnection(out var connection);
                CreateMessageBus(connection, out var messageBus);
                InitializeState(messageBus);
                // The cache write runs as a background task and does not delay construction.
                Run(t => CacheAPI.SetEndpointEntry(endpoint, HeaderCode.HANDLE_ID, deviceInfo));
            }
            catch (Exception ex) 
            {
                Fault(ex);
            }

            StartTasks(connection, messageBus);
        }

        /// <summary>
        /// Same setup as the endpoint constructor, except the given connection is used and none is
        /// opened.
        /// </summary>
        public Handle(IConnection connection, DeviceCreationArgs args = default) : base(connection.endpoint, args)
        {
            InitializeFields();

            try
            {
                CreateMessageBus(connection, out var messageBus);
                InitializeState(messageBus);
                Run(t => CacheAPI.SetEndpointEntry(endpoint, HeaderCode.HANDLE_ID, deviceInfo));
            }
            catch (Exception ex) 
            {
                Fault(ex);
            }

            StartTasks(connection, messageBus);
        }

        public Handle(string addressNamespace, string address) : this(ConnectionUtility.GetEndpoint(addressNamespace, address), default) { }
        public Handle(string address) : this(ConnectionUtility.InferAddressNamespace(address), address) { }

        /// <summary>
        /// Both loops read paused at the start of each cycle, so a pause takes effect within one
        /// cycle.
        /// </summary>
        public void PauseControlTasks()  => SharedWrite(m_DataModel.control.mutex, ref m_DataModel.control.value.paused, true); 
        public void ResumeControlTasks() => SharedWrite(m_DataModel.control.mutex, ref m_DataModel.control.value.paused, false); 

        /// <summary>
        /// Any type other than Wired or Wireless throws, which the outer loop's catch passes to
        /// Fault.
        /// </summary>
        private bool IsMessageBusForHandleType(IHandleMessageBus messageBus) => SharedRead(m_DataModel.control.mutex, ref m_DataModel.control.value.type) switch
        {
            HandleType.Wired => messageBus is HandleMessageBus,
            HandleType.Wireless => messageBus is AsyncHandleMessageBus,
            _ => throw new NotSupportedException(),
        };

        /// <summary>
        /// Replies arrive through the bus event, not as return values, so a cycle stores whatever
        /// status arrived since the last drain and not necessarily the reply to its own request.
        /// </summary>
        private void WirelessInnerCommunicationLoop(CancellationToken cancellationToken, AsyncHandleMessageBus messageBus)
        {
            try 
            { 
                messageBus.onReceiveHandleStatusPayload += m_HandleStatusQueue.Enqueue;

                // The snapshot timestamp is what SharedReadDiff later compares against to see
                // whether control changed.
                var (control, controlTimestamp) = SharedRead(m_DataModel.control.mutex, ref m_DataModel.control.value, ref m_DataModel.control.timestamp);
                
                Stopwatch stopwatch = new Stopwatch();

                // At 50 cycles per second this is 20 ms; the next line takes one tick off, giving
                // 199,999 ticks.
                TimeSpan idealCycle = TimeSpan.FromTicks(TimeSpan.TicksPerSecond / control.wirelessIoRate);
                TimeSpan minimumCycle = TimeSpan.FromMilliseconds(1);
                idealCycle -= TimeSpan.FromTicks(1);

                messageBus.DeviceWakeupRequest();

                stopwatch.Start();

                var requestPayload = new HandleStatePayload { deviceId = this.deviceInfo.deviceId };
                
                while (true)
                {
                    if (cancellationToken.IsCancellationRequested)
                    {
                        stopwatch.Stop();
                        return;
                    }

                    // When the control section's timestamp differs from the snapshot, control is
                    // refreshed and the cycle length recomputed from the new rate.
                    if (SharedReadDiff(m_DataModel.control.mutex, ref m_DataModel.control.value, ref m_DataModel.control.timestamp, controlTimestamp, out control))
                        idealCycle = TimeSpan.FromTicks(TimeSpan.TicksPerSecond / control.wirelessIoRate);

                    if (control.paused)
                    {
                        // Waits 100 ms or until cancellation, whichever comes first, then checks
                        // again.
                        cancellationToken.WaitHandle.WaitOne(100);
                        continue;
                    }
                    
                    // ToArray takes a copy under the read lock, so SetStateBytes can change the
                    // list while the request is sent.
                    WithReadLock(m_DataModel.state.mutex, () => requestPayload.userData = m_DataModel.state.value.userData.ToArray());

                    messageBus.SendHandleState(requestPayload);

                    // If no reply came in since the last cycle, status keeps its previous values.
                    if (TryConsumeAll(m_HandleStatusQueue, out var responsePayload))
                        WithWriteLock(m_DataModel.status.mutex, () =>
                        {
                            m_DataModel.status.value.hallEffectSensorLevel = responsePayload.hallEffectSensorLevel;
                            m_DataModel.status.value.orientation = (responsePayload.orientationX, responsePayload.orientationY, responsePayload.orientationZ, responsePayload.orientationW);
                            // Cleared and refilled inside the write lock, so readers never see a
                            // mix of two replies; the section timestamp is updated through the ref
                            // argument.
                            m_DataModel.status.value.userData.Clear();
                            for (int i = 0; i < responsePayload.userData.Length; i++)
                            {
                                m_DataModel.status.value.userData.Add(responsePayload.userData[i]);
                            }
                        }, ref m_DataModel.status.timestamp);
                    
                    // Paces the loop with the stopwatch, idealCycle and minimumCycle before the
                    // next exchange, passing the token so the wait can end early.
                    BalancedWaitRestart(stopwatch, idealCycle, minimumCycle, cancellationToken);
                }
            } 
            finally 
            {
                // Unsubscribing in finally keeps the queue from staying attached to a bus the
                // outer loop is about to drop.
                messageBus.onReceiveHandleStatusPayload -= m_HandleStatusQueue.Enqueue;
            }
        }

        /// <summary>
        /// Each request waits for its own reply, so the status written in a cycle answers that
        /// cycle's state.
        /// </summary>
        private void WiredInnerCommunicationLoop(CancellationToken cancellationToken, HandleMessageBus messageBus)
        {          
            var (control, controlTimestamp) = SharedRead(m_DataModel.control.mutex, ref m_DataModel.control.value, ref m_DataModel.control.timestamp);
                
            Stopwatch stopwatch = new Stopwatch();

            TimeSpan idealCycle = TimeSpan.FromTicks(TimeSpan.TicksPerSecond / control.wiredIoRate);
            TimeSpan minimumCycle = TimeSpan.FromMilliseconds(1);
            idealCycle -= TimeSpan.FromTicks(1);

            messageBus.DeviceWakeupRequest();

            stopwatch.Start();

            // One 255-byte buffer is reused on every cycle instead of building a new array each
            // time.
            var bufferedRequestPayload = new BufferedHandleStatePayload 
            { 
                deviceId = this.deviceInfo.deviceId, 
                userDataBuffer = new byte[byte.MaxValue] 
            };

            while(true)
            {
                if (cancellationToken.IsCancellationRequested) 
                {
                    stopwatch.Stop();
                    return;
                }

                if (SharedReadDiff(m_DataModel.control.mutex, ref m_DataModel.control.value, ref m_DataModel.control.timestamp, controlTimestamp, out control))
                    idealCycle = TimeSpan.FromTicks(TimeSpan.TicksPerSecond / control.wiredIoRate);
            
                if (control.paused)
                {
                    cancellationToken.WaitHandle.WaitOne(100);
                    continue; 
                }

                WithReadLock(m_DataModel.state.mutex, () => {
                    // The request buffer holds byte.MaxValue (255) bytes, and the length is sent
                    // as a single byte, so at most the first 255 bytes are sent.
                    var count = Math.Min(m_DataModel.state.value.userData.Count, bufferedRequestPayload.userDataBuffer.Length - bufferedRequestPayload.userDataOffset);
                    m_DataModel.state.value.userData.CopyTo(0, bufferedRequestPayload.userDataBuffer, bufferedRequestPayload.userDataOffset, count);
                    bufferedRequestPayload.userDataLength = (byte) count;
                });

                BufferedHandleStatusPayload responsePayload;

                try {
                    // On a bus error the loop waits 20 ms, flushes the stream and, on a serial
                    // connection, discards both port buffers so the next exchange starts without
                    // leftover bytes; status is left unchanged.
                    responsePayload = messageBus.HandleStateRequestWithBufferedResponse(bufferedRequestPayload);
                } 
                catch (MessageBus.MessageBusException) {
                    cancellationToken.WaitHandle.WaitOne(20);
                    messageBus.stream.Flush();
                    if(connection is SerialConnection serialConnection)
                    {
                        serialConnection.serialPort.DiscardInBuffer();
                        serialConnection.serialPort.DiscardOutBuffer();
                    }
                    continue;
                }

                WithWriteLock(m_DataModel.status.mutex, () => {
                    m_DataModel.status.value.hallEffectSensorLevel = responsePayload.hallEffectSensorLevel;
                    m_DataModel.status.value.orientation = (responsePayload.orientationX, responsePayload.orientationY, responsePayload.orientationZ, responsePayload.orientationW);
                    m_DataModel.status.value.userData.Clear();
                    // Copies userDataLength bytes starting at userDataOffset in the reply buffer.
                    for (int i = 0; i < responsePayload.userDataLength; i++)
                    {
                        m_DataModel.status.value.userData.Add(responsePayload.userDataBuffer[responsePayload.userDataOffset + i]);
                    }   
                }, ref m_DataModel.status.timestamp);

                BalancedWaitRestart(stopwatch, idealCycle, minimumCycle, cancellationToken);
            }
        }
        /// <summary>
        /// Each pass reopens the connection and bus if missing or mismatched, marks the device
        /// active and runs an inner loop until it returns or throws. The finally disposes the
        /// connection and clears both locals, so every retry starts from a fresh connection. The
        /// loop ends when the device is disposing or disposed, or by throwing on cancellation;
        /// otherwise it waits 200 ms and retries.
        /// </summary>
        private void OuterCommunicationLoop(CancellationToken cancellationToken, IConnection connection, IHandleMessageBus messageBus)
        {
            PerformanceUtility.ElevateThreadPriority();

            while (true)
            {
                cancellationToken.ThrowIfCancellationRequested();

                try
                {
                    if (connection == null) OpenConnection(out connection);
                    if (messageBus == null || !IsMessageBusForHandleType(messageBus)) CreateMessageBus(connection, out messageBus);

                    SetStatus(DeviceStatus.Active);

                    // A type that is neither Wired nor Wireless runs no inner loop; the pass ends
                    // and the connection is dropped and retried.
                    switch(SharedRead(m_DataModel.control.mutex, ref m_DataModel.control.value.type))
                    {
                        case HandleType.Wired: WiredInnerCommunicationLoop(cancellationToken, messageBus as HandleMessageBus); break;
                        case HandleType.Wireless: WirelessInnerCommunicationLoop(cancellationToken, messageBus as AsyncHandleMessageBus); break;
                    }
                }
                catch (Exception ex) 
                {
                    Fault(ex);
                }
                finally
                {
                    connection?.Dispose();
                    connection = null;
                    messageBus = null;
                }

                if (status == DeviceStatus.Disposing || status == DeviceStatus.Disposed) return;
                
                cancellationToken.ThrowIfCancellationRequested();
                cancellationToken.WaitHandle.WaitOne(200);
            }
        }

        /// <summary>
        /// Holds disposedMutex so the write cannot overlap disposal; the new bytes are sent from
        /// the next cycle on, and the wired loop sends only the first 255.
        /// </summary>
        public void SetStateBytes(IList<byte> userData) 
        {
            lock(disposedMutex)
            {
                ThrowIfDisposed();
                
                WithWriteLock(m_DataModel.state.mutex, () => {
                    m_DataModel.state.value.userData.Clear();
                    m_DataModel.state.value.userData.AddRange(userData);
                });
            }
        }

        /// <summary>
        /// Holds the status read lock and the calibration write lock together, so the orientation
        /// cannot change between being read and its inverse being stored; the result is also cached
        /// in the background.
        /// </summary>
        public void CalibrateOrientation()
        {
            lock(disposedMutex)
            {
                ThrowIfDisposed();

                m_DataModel.status.mutex.EnterReadLock();
                m_DataModel.calibration.mutex.EnterWriteLock();

                try {
                    var calibration = MathUtility.InverseQuaternion(m_DataModel.status.value.orientation);

                    m_DataModel.calibration.value.orientation = calibration;

                    Run(t => CacheAPI.SetOrientationCalibrationEntry(deviceInfo, calibration));
                }
                finally 
                {
                    m_DataModel.status.mutex.ExitReadLock();
                    m_DataModel.calibration.mutex.ExitWriteLock();
                }
            }
        }
    }
}
