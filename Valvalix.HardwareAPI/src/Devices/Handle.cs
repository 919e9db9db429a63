/*
 * Drives a handle device through a control loop that owns a State value: on each update an
 * AsyncController copies the newest queued status message into state.status, and the public
 * getters read that state under the loop's stateMutex. The constructor starts the loop's monitor
 * and a background load of the stored orientation calibration. First contact accepts the device
 * only for model 1, hardware 1 and firmware 1 or later. Commands such as SetState and
 * CalibrateOrientation hold disposedMutex and run their work inside the loop through AwaitQuery or
 * AwaitOperation, and their Async variants start them through Run.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;

using Valvalix.HardwareAPI.Internal;
using Valvalix.HardwareAPI.Kinematics;
using Valvalix.HardwareAPI.Runtime;
using Valvalix.HardwareAPI.Runtime.Generated;

namespace Valvalix.HardwareAPI.Devices
{
    public class Handle : Device<HandleMessageBus>, IOrientationTrackedDevice
    {
        /// <summary>
        /// Handed to the control loop as its starting, lowest and highest update rate.
        /// </summary>
        public const int DEFAULT_CONTROL_LOOP_RATE = 60;
        public const int MAX_CONTROL_LOOP_RATE = 240;
        public const int MIN_CONTROL_LOOP_RATE = 10;

        /// <summary>
        /// Owns State; the getters lock its stateMutex, and every write in this class is made by a
        /// delegate or the controller that the loop runs.
        /// </summary>
        private ControlLoop<HandleMessageBus, State> m_ControlLoop;
        private AsyncController m_AsyncController;

        public override ILoop controlLoop => m_ControlLoop;

        public (float x, float y, float z, float w) orientation
        {
            get
            {
                lock (m_ControlLoop.stateMutex)
                {
                    // The stored calibration is converted to a tuple and applied on the left of
                    // the raw sensor quaternion, so the result is calibration times raw; reading
                    // both under one lock keeps them from the same state.
                    var calibration = ((float x, float y, float z, float w))m_ControlLoop.state.calibration.orientation;
                    return OrientationUtility.MultiplyQuaternions(
                        ref calibration, ref m_ControlLoop.state.status.orientation);
                }
            }
        }

        public bool isAttached
        {
            get
            {
                lock (m_ControlLoop.stateMutex)
                {
                    // Any nonzero sensor level counts as attached: level 0 gives false, while
                    // level 1 or 200 gives true.
                    return m_ControlLoop.state.status.hallEffectSensorLevel > 0;
                }
            }
        }

        public ReadOnlyArray<byte> userData
        {
            get
            {
                lock (m_ControlLoop.stateMutex)
                {
                    // Wraps the array of the latest status. The control loop puts a new array in
                    // place for each status rather than writing into this one, so the wrapper
                    // keeps the bytes it was read with.
                    return new ReadOnlyArray<byte>(m_ControlLoop.state.status.userData);
                }
            }
        }

        /// <summary>
        /// Creates the loop and controller, then starts the loop's monitor and the calibration load
        /// as tasks through Run before the controller is attached to the loop.
        /// </summary>
        public Handle(IEndpoint endpoint, DeviceCreationArgs args)
            : base(endpoint, args)
        {
            m_ControlLoop = new ControlLoop<HandleMessageBus, State>(
                DEFAULT_CONTROL_LOOP_RATE, MIN_CONTROL_LOOP_RATE, MAX_CONTROL_LOOP_RATE);
            m_AsyncController = new AsyncController();
            Run(m_ControlLoop.Monitor);
            Run(LoadCalibration);
            m_ControlLoop.controller = m_AsyncController;
        }

        /// <summary>
        /// Resolves the endpoint from namespace and address and passes default creation arguments.
        /// </summary>
        public Handle(string addressNamespace, string address)
            : this(ConnectionUtility.GetEndpoint(addressNamespace, address), default)
        {
        }

        /// <summary>
        /// Infers the namespace from the address, then resolves the endpoint as the two-string
        /// constructor does.
        /// </summary>
        public Handle(string address)
            : this(ConnectionUtility.InferAddressNamespace(address), address)
        {
        }

        /// <summary>
        /// Loads the stored calibration outside the loop, then waits for the loop to run a delegate
        /// that writes it into state, so the write is made by the loop rather than by this task.
        /// </summary>
        private void LoadCalibration(CancellationToken cancellationToken)
        {
            var orientationCalibration =
                CalibrationUtility.LoadOrientation(this);
            m_ControlLoop.AwaitOperation(cancellationToken, (ref State state) =>
            {
                state.calibration.orientation = orientationCalibration;
            });
        }

        /// <summary>
        /// Runs inside the control loop: Update applies only the newest status message queued since
        /// the previous update.
        /// </summary>
        internal class AsyncController : Controller<HandleMessageBus, State>
        {
            public ConcurrentQueue<HandleStatusMessage> statusMessageQueue { get; }

            public AsyncController()
            {
                statusMessageQueue = new ConcurrentQueue<HandleStatusMessage>();
            }

            /// <summary>
            /// Drains the queue and keeps the last item: with A, B, C queued it returns true with C
            /// and leaves the queue empty; an empty queue returns false with value left at default.
            /// </summary>
            bool ReadAll<T>(ConcurrentQueue<T> queue, out T value)
            {
                if (queue.TryDequeue(out value))
                {
                    while (queue.TryDequeue(out var nextValue)) value = nextValue;
                    return true;
                }
                return false;
            }

            /// <summary>
            /// With no queued message the state is left as it was, so the getters keep reporting
            /// the last status.
            /// </summary>
            public override void Update(in HandleMessageBus connection, ref State state)
            {
                if (ReadAll(statusMessageQueue, out var statusMessage))
                {
                    // Any nonzero error byte sets the flag.
                    state.status.errorFlag = statusMessage.errorFlag > 0;
                    state.status.hallEffectSensorLevel = statusMessage.hallEffectSensorLevel;
                    state.status.orientation = (
                        statusMessage.orientationX,
                        statusMessage.orientationY,
                        statusMessage.orientationZ,
                        statusMessage.orientationW);
                    // Copies into a new array of the incoming length, so a userData wrapper
                    // handed out earlier is never written into.
                    state.status.userData = new byte[statusMessage.userData.Length];
                    statusMessage.userData.CopyTo(state.status.userData, 0);
                }
            }
        }

        /// <summary>
        /// status holds what the device last reported, calibration the offset the orientation
        /// getter applies, and userData the bytes last sent by SetState, kept apart from
        /// status.userData.
        /// </summary>
        internal struct State
        {
            public Status status;
            public Error error;
            public Calibration calibration;
            public byte[] userData;

            internal struct Status
            {
                public bool errorFlag;
                public (float x, float y, float z, float w) orientation;
                public byte hallEffectSensorLevel;
                public byte[] userData;
            }

            internal struct Error
            {
                public byte code;
            }

            internal struct Calibration
            {
                public CalibrationUtility.OrientationCalibration orientation;
            }
        }

        /// <summary>
        /// Sends the wakeup request and records its device info whether or not the device is
        /// accepted; idCode is always HANDLE_INFO_RESPONSE.
        /// </summary>
        protected internal override bool TryMakeFirstContact(HandleMessageBus messageBus,
            out object wakeupResponse, out HeaderCode idCode)
        {
            var response = messageBus.SendDeviceWakeupRequest();
            idCode = HeaderCode.HANDLE_INFO_RESPONSE;
            deviceInfo = new DeviceInfo
            {
                id = response.deviceId,
                modelNumber = response.deviceModelNumber,
                hardwareVersion = response.deviceHardwareVersion,
                firmwareVersion = response.deviceFirmwareVersion
            };
            wakeupResponse = response;

            // Firmware 3 with hardware 1 and model 1 returns true, while hardware 2 returns false
            // without asking for extended info.
            if (response.deviceFirmwareVersion >= 1 && response.deviceHardwareVersion == 1 &&
                response.deviceModelNumber == 1)
            {
                // Each extended request gets 1000 ms; a timeout leaves extendedDeviceInfo at its
                // previous value and contact still succeeds, and if the first request times out
                // the second is never sent.
                try
                {
                    extendedDeviceInfo = new ExtendedDeviceInfo
                    {
                        deviceId = Timeout(messageBus.SendDeviceIdExtRequest, 1000).deviceId,
                        firmwareVersionId = Timeout(messageBus.SendFirmwareVersionExtRequest, 1000).firmwareVersionId
                    };
                }
                catch (TaskCanceledException)
                {
                }

                return true;
            }

            return false;
        }

        /// <summary>
        /// Starts the request through Run with its token and waits up to millisecondsTimeout; on
        /// expiry it throws TaskCanceledException carrying the task, and a request that fails in
        /// time surfaces as an AggregateException from Wait.
        /// </summary>
        T Timeout<T>(Func<CancellationToken, T> request, int millisecondsTimeout)
        {
            var task = Run(t => request(t));
            if (!task.Wait(millisecondsTimeout))
                throw new TaskCanceledException(task);

            return task.Result;
        }

        protected internal override void EnterControlLoop(CancellationToken cancellationToken, HandleMessageBus connection)
        {
            m_ControlLoop.Enter(cancellationToken, connection);
        }

        /// <summary>
        /// ThrowIfDisposed and the wait on the loop both run under disposedMutex; the query then
        /// sends a HandleStateMessage over the loop's message bus.
        /// </summary>
        public void SetState(byte[] userData, CancellationToken cancellationToken)
        {
            lock (disposedMutex)
            {
                ThrowIfDisposed();

                m_ControlLoop.AwaitQuery(cancellationToken, (HandleMessageBus messageBus, ref State state) =>
                {
                    // A null argument clears the stored bytes, and the message then carries null.
                    if (userData == null)
                    {
                        state.userData = null;
                    }
                    else
                    {
                        // Reuses the stored array when lengths match: 4 bytes after 4 are copied
                        // in place, while 6 after 4 get a new array.
                        if (state.userData == null || state.userData.Length != userData.Length)
                            state.userData = new byte[userData.Length];
                        userData.CopyTo(state.userData, 0);
                    }

                    // deviceInfo.Value needs first contact to have filled deviceInfo.
                    messageBus.SendHandleStateMessage(new HandleStateMessage
                    {
                        deviceId = this.deviceInfo.Value.id,
                        userData = state.userData
                    });
                });
            }
        }

        /// <summary>
        /// Copies the caller's bytes first, so later changes to their array cannot reach the loop;
        /// unlike SetState, userData must not be null here, since its Length is read.
        /// </summary>
        public Task SetStateAsync(byte[] userData)
        {
            var copy = new byte[userData.Length];
            userData.CopyTo(copy, 0);
            return SetStateAsyncWithoutCopy(copy);
        }

        /// <summary>
        /// Only use this method if you know what you're doing!
        /// Requests state to change based on userData, but does NOT copy the data for thread safety.
        /// This method is useful in cases where you want to control the allocation of the array, e.g.
        /// to make a special pool that releases back to the pool once control loop is finished with it.
        /// However, be aware that you can be introducing multithread bugs in doing so -- you must be sure
        /// that you are not modifying, deleting or adding to the referenced collection while transferring!
        /// </summary>
        public Task SetStateAsyncWithoutCopy(byte[] userData)
        {
            return Run(t => SetState(userData, t));
        }

        public void CalibrateOrientation(CancellationToken cancellationToken)
        {
            lock (disposedMutex)
            {
                ThrowIfDisposed();
                // The calibration is computed from the raw orientation inside the loop, so it
                // matches the latest status; q goes into state, and the returned value is what
                // gets saved.
                m_ControlLoop.AwaitOperation(cancellationToken, (ref State state) =>
                {
                    var quaternion = state.status.orientation;
                    var orientationCalibration = CalibrationUtility.CalibrateOrientation(quaternion, out var q);
                    state.calibration.orientation = q;

                    // Ensuring we don't block on this operation
                    CalibrationUtility.SaveOrientationAsync(this, orientationCalibration);
                });
            }
        }

        /// <summary>
        /// Run supplies the cancellation token that CalibrateOrientation waits with.
        /// </summary>
        public Task CalibrateOrientationAsync()
        {
            return Run(CalibrateOrientation);
        }
    }
}
