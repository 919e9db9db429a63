/*
 * Drives a three-joint haptic device through a message bus. A ControlLoop owns one shared State
 * value guarded by stateMutex, and the loop's current controller sends one request per Update
 * (cursor force, cursor position, joint angles or joint torques) and folds the device's reply back
 * into that State. Public Begin and Set methods lock disposedMutex, check disposal, write their
 * targets into State under stateMutex, and then swap which prebuilt controller the loop uses.
 * Queries and configuration calls run against the bus through AwaitQuery or AwaitOperation. The
 * nested Kinematics class converts between joint angles and cursor position and builds the
 * Jacobian used for velocity and torque.
 */
using Valvalix.HardwareAPI.Internal;
using Valvalix.HardwareAPI.Kinematics;
using Valvalix.HardwareAPI.Protocol;
using Valvalix.HardwareAPI.Runtime;
using Valvalix.HardwareAPI.Runtime.Generated;
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;

namespace Valvalix.HardwareAPI.Devices
{
    /// <summary>
    /// Where a method takes both locks, disposedMutex is always taken before stateMutex, and the
    /// loop's controller is swapped only after the new targets are written, so the first Update of
    /// a new mode already sees them.
    /// </summary>
    public class Inverse3 : Device<Inverse3MessageBus>, IOrientationTrackedDevice
    {
        #region Enums/Structs

        /// <summary>
        /// Each value combines one space bit (joint or cursor) with one order bit pattern from the
        /// constants below.
        /// </summary>
        public enum ControlType
        {
            /// <summary>
            /// For example, CursorForce is 0b0010 | 0b1100 = 0b1110 (14) and CursorPosition is
            /// 0b0010 | 0b0100 = 0b0110 (6); the joint values are 13 and 5.
            /// </summary>
            CursorForce = CURSOR_SPACE | THIRD_ORDER,
            CursorPosition = CURSOR_SPACE | FIRST_ORDER,
            JointTorques = JOINT_SPACE | THIRD_ORDER,
            JointAngles = JOINT_SPACE | FIRST_ORDER,
        }

        /// <summary>
        /// A read-only view of one joint's slot in the loop state, built from stateMutex and a
        /// getter that returns a reference to that slot, so each property read goes back to the
        /// live state instead of a copy.
        /// </summary>
        public struct Joint
        {
            private readonly LockedAccessor<State.Joint> m_Slice;

            public float angle => m_Slice.value.encoderAngle;
            public float angularVelocity => m_Slice.value.angularVelocityEstimate;
            /// <summary>
            /// The Motor is built from the same accessor, so the joint and its motor always view
            /// the same State.Joint slot.
            /// </summary>
            public Motor motor { get; }

            internal Joint(LockedAccessor<State.Joint> slice)
            {
                m_Slice = slice;
                motor = new Motor(slice);
            }
        }

        /// <summary>
        /// Exposes only the last motor current stored for a joint; the value changes when the idle
        /// controller polls or QueryMotorCurrents runs.
        /// </summary>
        public struct Motor
        {
            private readonly LockedAccessor<State.Joint> m_Slice;

            public float current => m_Slice.value.motorCurrentReading;

            internal Motor(LockedAccessor<State.Joint> slice)
            {
                m_Slice = slice;
            }
        }

        /// <summary>
        /// Mirrors GravityCompensationPayload field for field; the two implicit conversions let the
        /// get and set calls pass and return this type directly to and from the message bus.
        /// </summary>
        public struct GravityCompensation
        {
            public bool enabled;
            public float gravityScaleFactor;

            /// <summary>
            /// Copies both fields, so converting to the payload and back gives the same enabled
            /// flag and scale factor.
            /// </summary>
            public static implicit operator GravityCompensationPayload(GravityCompensation config)
            {
                return new GravityCompensationPayload()
                {
                    enabled = config.enabled,
                    gravityScaleFactor = config.gravityScaleFactor,
                };
            }

            public static implicit operator GravityCompensation(GravityCompensationPayload payload)
            {
                return new GravityCompensation()
                {
                    enabled = payload.enabled,
                    gravityScaleFactor = payload.gravityScaleFactor,
                };
            }
        }

        /// <summary>
        /// Mirrors TorqueScalingPayload, whose only field is the enabled flag; the implicit
        /// conversions let SetTorqueScaling hand this struct straight to the bus request.
        /// </summary>
        public struct TorqueScaling
        {
            public bool enabled;
            
            public static implicit operator TorqueScalingPayload(TorqueScaling config)
            {
                return new TorqueScalingPayload()
                {
                    enabled = config.enabled,
                };
            }

            public static implicit operator TorqueScaling(TorqueScalingPayload payload)
            {
                return new TorqueScaling()
                {
                    enabled = payload.enabled,
                };
            }
        }

        /// <summary>
        /// The single mutable snapshot held by the control loop; controllers write to it during
        /// Update, and the public members read and write it under stateMutex.
        /// </summary>
        internal struct State
        {
            /// <summary>
            /// force and target are commands read by the cursor force and cursor position
            /// controllers; position and velocity are refreshed from each device response, either
            /// directly or through kinematics.
            /// </summary>
            public (
                (float x, float y, float z) force,
                (float x, float y, float z) target,
                (float x, float y, float z) position,
                (float x, float y, float z) velocity) cursor;
            public Joint joint1;
            public Joint joint2;
            public Joint joint3;
            /// <summary>
            /// Status fields change only when a query or the idle controller asks the device for
            /// them.
            /// </summary>
            public Status status;
            /// <summary>
            /// Holds the orientation offset that the orientation property multiplies onto the raw
            /// device quaternion.
            /// </summary>
            public Calibration calibration;
            public Config config;

            internal struct Calibration
            {
                public CalibrationUtility.OrientationCalibration orientation;
            }

            internal struct Config
            {
                public Handedness handedness;
                public TorqueScaling torqueScaling;
                public GravityCompensation gravityCompensation;
            }

            /// <summary>
            /// torque and targetAngle are commands sent by the joint controllers; encoderAngle,
            /// angularVelocityEstimate and motorCurrentReading are readings written back from
            /// responses.
            /// </summary>
            internal struct Joint
            {
                public float torque;
                public float targetAngle;
                public float encoderAngle;
                public float angularVelocityEstimate;
                public float motorCurrentReading;
            }

            /// <summary>
            /// orientation here is the raw device quaternion as reported, before the calibration
            /// offset is applied.
            /// </summary>
            internal struct Status
            {
                public bool powerReading;
                public float temperatureReading;
                public (float, float, float, float) orientation;
            }
        }

        #endregion
        #region Constants

        /// <summary>
        /// Bit flags composed into ControlType: the low two bits pick joint or cursor space, the
        /// high two bits carry the order.
        /// </summary>
        internal const byte JOINT_SPACE = 0b0001;
        internal const byte CURSOR_SPACE = 0b0010;
        internal const byte FIRST_ORDER = 0b0100;
        internal const byte SECOND_ORDER = 0b1000;
        /// <summary>
        /// 0b1100 sets both the FIRST_ORDER and SECOND_ORDER bits, so a mask test for FIRST_ORDER
        /// alone is also true for third-order values.
        /// </summary>
        internal const byte THIRD_ORDER = 0b1100;
        /// <summary>
        /// Every angle, velocity and torque array in the kinematics must have exactly this many
        /// entries.
        /// </summary>
        internal const int JOINT_COUNT = 3;

        #endregion
        #region Fields

        /// <summary>
        /// Passed to the ControlLoop as its default, minimum and maximum loop rate.
        /// </summary>
        public const int DEFAULT_CONTROL_LOOP_RATE = 1000;
        public const int MAX_CONTROL_LOOP_RATE = 20000;
        public const int MIN_CONTROL_LOOP_RATE = 20;

        /// <summary>
        /// Owns the shared State and stateMutex and holds the controller that is currently in use.
        /// </summary>
        private ControlLoop<Inverse3MessageBus, State>    m_ControlLoop;
        /// <summary>
        /// One instance per mode is built in the constructor and reused, so switching modes only
        /// changes which reference the loop holds, and a delegate controller keeps its last
        /// delegate between switches.
        /// </summary>
        private CursorForceController                      m_CursorForceController;
        private CursorForceDelegateController              m_CursorForceDelegateController;
        private CursorPositionController                   m_CursorPositionController;
        private CursorPositionDelegateController           m_CursorPositionDelegateController;
        private JointAnglesController                      m_JointAnglesController;
        private JointAnglesDelegateController              m_JointAnglesDelegateController;
        private JointTorquesController                     m_JointTorquesController;
        private JointTorquesDelegateController             m_JointTorquesDelegateController;
        /// <summary>
        /// Sends zero force, or holds the cursor target when hold is set, and also polls power,
        /// temperature, motor currents and orientation.
        /// </summary>
        private IdleController                             m_IdleController;

        #endregion
        #region Interface
        
        #region Controllers

        /// <summary>
        /// Receives the latest cursor position and velocity; the returned triple becomes a force or
        /// a position target, depending on which Begin method installed the delegate.
        /// </summary>
        public delegate    (float, float, float) CursorControlDelegate(
            in (float, float, float) position,
            in (float, float, float) velocity);

        /// <summary>
        /// Receives an (angle, angular velocity) pair per joint; the returned triple becomes target
        /// angles or joint torques, depending on which Begin method installed the delegate.
        /// </summary>
        public delegate    (float, float, float) JointControlDelegate(
            in (float, float) joint1,
            in (float, float) joint2,
            in (float, float) joint3);

        /// <summary>
        /// Clearing hold makes the idle controller send zero force on each update instead of
        /// holding a position.
        /// </summary>
        public void BeginIdle()
        {
            lock (disposedMutex)
            {
                ThrowIfDisposed();
                m_IdleController.hold = false;
                m_ControlLoop.controller = m_IdleController;
            }
        }

        /// <summary>
        /// Freezes the device where it currently is by turning the current readings into targets,
        /// then switching to the idle controller in hold mode.
        /// </summary>
        public void BeginIdleHold()
        {
            lock (disposedMutex)
            {
                ThrowIfDisposed();
                lock (m_ControlLoop.stateMutex)
                {
                    // Current encoder angles and cursor position are copied under the state lock,
                    // so all targets come from the same tick; hold mode sends the cursor target.
                    m_ControlLoop.state.joint1.targetAngle = m_ControlLoop.state.joint1.encoderAngle;
                    m_ControlLoop.state.joint2.targetAngle = m_ControlLoop.state.joint2.encoderAngle;
                    m_ControlLoop.state.joint3.targetAngle = m_ControlLoop.state.joint3.encoderAngle;
                    m_ControlLoop.state.cursor.target = m_ControlLoop.state.cursor.position;
                }
                // hold is set after the targets are copied, so the first hold update sends the
                // copied cursor position rather than an older target.
                m_IdleController.hold = true;
                m_ControlLoop.controller = m_IdleController;
            }
        }

        /// <summary>
        /// The delegate's return value becomes the cursor position target on every update of this
        /// mode.
        /// </summary>
        public void BeginCursorPositionControl(CursorControlDelegate controlDelegate)
        {
            lock (disposedMutex)
            {
                ThrowIfDisposed();
                lock (m_ControlLoop.stateMutex)
                {
                    // The delegate is stored before the controller switch; nothing checks it for
                    // null, and the controller calls it on its next update.
                    m_CursorPositionDelegateController.controlDelegate = controlDelegate;
                }
                m_ControlLoop.controller = m_CursorPositionDelegateController;
            }
        }

        /// <summary>
        /// The delegate's return value becomes the cursor force on every update of this mode.
        /// </summary>
        public void BeginCursorForceControl(CursorControlDelegate controlDelegate)
        {
            lock (disposedMutex)
            {
                ThrowIfDisposed();
                lock (m_ControlLoop.stateMutex)
                {
                    m_CursorForceDelegateController.controlDelegate = controlDelegate;
                }
                m_ControlLoop.controller = m_CursorForceDelegateController;
            }
        }

        /// <summary>
        /// The delegate's three return values become the joint target angles on every update of
        /// this mode.
        /// </summary>
        public void BeginJointAngleControl(JointControlDelegate jointControlDelegate)
        {
            lock (disposedMutex)
            {
                ThrowIfDisposed();
                lock (m_ControlLoop.stateMutex)
                {
                    m_JointAnglesDelegateController.jointControlDelegate = jointControlDelegate;
                }
                m_ControlLoop.controller = m_JointAnglesDelegateController;
            }
        }

        /// <summary>
        /// The delegate's three return values become the joint torques on every update of this
        /// mode.
        /// </summary>
        public void BeginJointTorqueControl(JointControlDelegate jointControlDelegate)
        {
            lock (disposedMutex)
            {
                ThrowIfDisposed();
                lock (m_ControlLoop.stateMutex)
                {
                    m_JointTorquesDelegateController.jointControlDelegate = jointControlDelegate;
                }
                m_ControlLoop.controller = m_JointTorquesDelegateController;
            }
        }

        #endregion
        #region Properties

        /// <summary>
        /// Exposes the loop to the base Device class and to callers as the general ILoop interface.
        /// </summary>
        public override    ILoop controlLoop => m_ControlLoop;

        /// <summary>
        /// Returns the last position stored in State without contacting the device; it changes only
        /// when a controller update or query writes it.
        /// </summary>
        public    (float x, float y, float z) cursorPosition
        {
            get
            {
                lock (m_ControlLoop.stateMutex)
                {
                    return m_ControlLoop.state.cursor.position;
                }
            }
        }
        public    (float x, float y, float z) cursorVelocity
        {
            get
            {
                lock (m_ControlLoop.stateMutex)
                {
                    return m_ControlLoop.state.cursor.velocity;
                }
            }
        }
        /// <summary>
        /// Reflects the last temperature stored, which is refreshed only by the idle controller or
        /// QueryTemperature.
        /// </summary>
        public    float temperature
        {
            get
            {
                lock (m_ControlLoop.stateMutex)
                {
                    return m_ControlLoop.state.status.temperatureReading;
                }
            }
        }
        /// <summary>
        /// Reflects the last power reading stored, which is refreshed only by the idle controller
        /// or QueryPowerStatus.
        /// </summary>
        public    bool isPowered
        {
            get
            {
                lock (m_ControlLoop.stateMutex)
                {
                    return m_ControlLoop.state.status.powerReading;
                }
            }
        }
        /// <summary>
        /// Combines the stored calibration offset with the last raw orientation, reading both under
        /// one lock so they come from the same state.
        /// </summary>
        public    (float x, float y, float z, float w) orientation
        {
            get
            {
                lock (m_ControlLoop.stateMutex)
                {
                    (float, float, float, float) offset = m_ControlLoop.state.calibration.orientation;
                    var absolute = m_ControlLoop.state.status.orientation;
                    // The product is offset × absolute; quaternion multiplication does not
                    // commute, so swapping the operands gives a different result.
                    return OrientationUtility.MultiplyQuaternions(in offset, in absolute);
                }
            }
        }
        /// <summary>
        /// Holds three joint views in order joint1, joint2, joint3, each tied to its own State
        /// slot.
        /// </summary>
        public    ReadOnlyArray<Joint> joints { get; }
        /// <summary>
        /// This single instance is shared by every controller, so changing its parameters changes
        /// every later kinematic calculation.
        /// </summary>
        [Obsolete("This property may not be available in subsequent releases.")]
        public    Kinematics kinematics { get; }

        #endregion
        #region Constructors

        /// <summary>
        /// Steps are ordered by dependency: the loop must exist before the joint accessors capture
        /// its state, and the kinematics must exist before the controllers that share it.
        /// </summary>
        public Inverse3(IEndpoint endpoint, DeviceCreationArgs args) : base(endpoint, args)
        {
            // Resume is handed to the loop as the callback that sends a wakeup request.
            m_ControlLoop = new ControlLoop<Inverse3MessageBus, State>(DEFAULT_CONTROL_LOOP_RATE, MIN_CONTROL_LOOP_RATE, MAX_CONTROL_LOOP_RATE, Resume);

            joints = new ReadOnlyArray<Joint>(
                new Joint(new LockedAccessor<State.Joint>(m_ControlLoop.stateMutex, () => ref m_ControlLoop.state.joint1)),
                new Joint(new LockedAccessor<State.Joint>(m_ControlLoop.stateMutex, () => ref m_ControlLoop.state.joint2)),
                new Joint(new LockedAccessor<State.Joint>(m_ControlLoop.stateMutex, () => ref m_ControlLoop.state.joint3)));

            kinematics = new Kinematics(Kinematics.DefaultParameters());
            m_CursorForceController = new CursorForceController(kinematics);
            m_CursorForceDelegateController = new CursorForceDelegateController(kinematics);
            m_CursorPositionController = new CursorPositionController(kinematics);
            m_CursorPositionDelegateController = new CursorPositionDelegateController(kinematics);
            m_JointAnglesController = new JointAnglesController(kinematics);
            m_JointAnglesDelegateController = new JointAnglesDelegateController(kinematics);
            m_JointTorquesController = new JointTorquesController(kinematics);
            m_JointTorquesDelegateController = new JointTorquesDelegateController(kinematics);
            m_IdleController = new IdleController(kinematics);

            // Monitoring and calibration loading are started through the base class's Run, so the
            // constructor returns without waiting for either.
            Run(m_ControlLoop.Monitor);
            Run(LoadCalibration);

            // Cursor force is the starting mode; State.cursor.force is zero until a caller sets
            // it, so the first commands request zero force.
            m_ControlLoop.controller = m_CursorForceController;
        }

        /// <summary>
        /// Resolves the endpoint from a namespace and an address and uses default creation
        /// arguments.
        /// </summary>
        public Inverse3(string addressNamespace, string address)
            : this(ConnectionUtility.GetEndpoint(addressNamespace, address), default)
        {
        }

        /// <summary>
        /// Infers the address namespace from the address alone, then delegates to the two-string
        /// constructor.
        /// </summary>
        public Inverse3(string address)
            : this(ConnectionUtility.InferAddressNamespace(address), address)
        {
        }

        #endregion
        #region Connection

        /// <summary>
        /// Sends a wakeup request and ignores the response.
        /// </summary>
        private void Resume(Inverse3MessageBus messageBus)
        {
            messageBus.DeviceWakeupRequest();
        }

        /// <summary>
        /// Reads the stored orientation calibration first, then writes it into State through
        /// AwaitOperation, so the write goes through the loop rather than touching State directly.
        /// </summary>
        private void LoadCalibration(CancellationToken cancellationToken)
        {
            var orientationCalibration = CalibrationUtility.LoadOrientation(this);
            
            m_ControlLoop.AwaitOperation(cancellationToken, (ref State state) =>
            {
                state.calibration.orientation = orientationCalibration;
            });
        }

        /// <summary>
        /// Runs the request on a separate task and waits up to the given milliseconds; only a
        /// completed task returns its result.
        /// </summary>
        private T Timeout<T>(
            Func<T> request,
            int millisecondsTimeout)
        {
            var task = Run((t) => request());

            // Wait returns false on timeout; if the request itself threw, Wait rethrows that
            // failure as an AggregateException instead.
            if (task.Wait(millisecondsTimeout))
            {
                return task.Result;
            }

            // The task is not cancelled on timeout; its token is ignored by the request. The
            // message formats the limit with a grouping separator, for example 1500 ms as 1,500ms.
            throw new OperationCanceledException($"The device did not respond within the allowed timeout ({millisecondsTimeout:#,##0}ms).");
        }

        /// <summary>
        /// Wakes the device, records its identity, and accepts it only for firmware 1 or later,
        /// hardware version 2 or 6, and model 2 or 4; device info is recorded even when the device
        /// is rejected.
        /// </summary>
        protected internal override bool TryMakeFirstContact(
            Inverse3MessageBus messageBus,
            out object wakeupResponse,
            out HeaderCode idCode)
        {
            // Send initial wakeup request and process response.
            var wakeupResp = messageBus.DeviceWakeupRequest();

            idCode = HeaderCode.Init;
            // These fields come from the wakeup reply before any validation; a rejected device
            // still leaves its values here.
            deviceInfo = new DeviceInfo()
            {
                id = wakeupResp.deviceId,
                modelNumber = wakeupResp.deviceModelNumber,
                hardwareVersion = wakeupResp.deviceHardwareVersion,
                firmwareVersion = wakeupResp.deviceFirmwareVersion,
            };
            wakeupResponse = wakeupResp;

            // Verify that the response has returned valid device info
            if (wakeupResp.deviceFirmwareVersion >= 1
                && (wakeupResp.deviceHardwareVersion == 6 || wakeupResp.deviceHardwareVersion == 2)
                && (wakeupResp.deviceModelNumber == 2 || wakeupResp.deviceModelNumber == 4))
            {
                // Model 4 has extended device info
                if (wakeupResp.deviceModelNumber == 4)
                {
                    // Each extended request gets 100 ms; if either one times out, the whole
                    // assignment is skipped and extendedDeviceInfo keeps its previous value. After
                    // a timeout on the first request, the second is never sent.
                    try
                    {
                        extendedDeviceInfo = new ExtendedDeviceInfo()
                        {
                            deviceId = Timeout(() => messageBus.DeviceIdExtRequest(), 100).deviceId,
                            firmwareVersionId = Timeout(() => messageBus.FirmwareVersionExtRequest(), 100).firmwareVersionId,
                        };
                    }
                    catch (OperationCanceledException)
                    {
                    }
                }

                // Set initial state to zero force
                lock (m_ControlLoop.stateMutex)
                {
                    m_ControlLoop.state.cursor.force = (0.0f, 0.0f, 0.0f);
                    // Calls the force controller once, directly under the state lock, so the
                    // device receives a zero-force command and its first reply fills the cursor
                    // and joint state before the loop starts.
                    m_CursorForceController.Update(in messageBus, ref m_ControlLoop.state);
                }
                return true;
            }

            return false;
        }

        #endregion
        #region Queries

        /// <summary>
        /// Asks the device for its raw orientation, stores it in State, and returns it without the
        /// calibration offset; the orientation property applies the offset.
        /// </summary>
        public    (float x, float y, float z, float w) QueryOrientation(
            CancellationToken cancellationToken)
        {
            lock (disposedMutex)
            {
                ThrowIfDisposed();
                // The lambda is static, so it captures nothing and works only through the bus and
                // state it is given.
                return m_ControlLoop.AwaitQuery(cancellationToken, static (Inverse3MessageBus connection, ref State state) =>
                {
                    var rawOrientation = connection.DeviceOrientationRequest();
                    return state.status.orientation = (rawOrientation.orientationX, rawOrientation.orientationY, rawOrientation.orientationZ, rawOrientation.orientationW);
                });
            }
        }

        /// <summary>
        /// Run supplies the cancellation token passed on to QueryOrientation.
        /// </summary>
        public    Task<(float x, float y, float z, float w)> QueryOrientationAsync()
        {
            return Run(QueryOrientation);
        }

        /// <summary>
        /// Builds a calibration from the raw orientation already stored in State, not from a fresh
        /// device reading, and writes the new offset into State through the out parameter.
        /// </summary>
        public    void CalibrateOrientation(
            CancellationToken cancellationToken)
        {
            lock (disposedMutex)
            {
                ThrowIfDisposed();
                m_ControlLoop.AwaitOperation(cancellationToken, (ref State state) =>
                {
                    var calibration = CalibrationUtility.CalibrateOrientation(in state.status.orientation, out state.calibration.orientation);
                    // The save is started but not awaited, so this method can return before the
                    // calibration is stored.
                    CalibrationUtility.SaveOrientationAsync(this, calibration);
                });
            }
        }

        public    Task CalibrateOrientationAsync()
        {
            return Run(CalibrateOrientation);
        }

        /// <summary>
        /// Any powerStatus above zero counts as powered; the reading is stored so isPowered
        /// reflects it afterwards.
        /// </summary>
        public    bool QueryPowerStatus(
            CancellationToken cancellationToken)
        {
            lock (disposedMutex)
            {
                ThrowIfDisposed();
                return m_ControlLoop.AwaitQuery(cancellationToken, static (Inverse3MessageBus connection, ref State state) =>
                {
                    var response = connection.DevicePowerRequest();
                    state.status.powerReading = response.powerStatus > 0;
                    return state.status.powerReading;
                });
            }
        }

        public    Task<bool> QueryPowerStatusAsync()
        {
            return Run(QueryPowerStatus);
        }

        /// <summary>
        /// Stores the reported temperature so the temperature property returns it afterwards.
        /// </summary>
        public    float QueryTemperature(
            CancellationToken cancellationToken)
        {
            lock (disposedMutex)
            {
                ThrowIfDisposed();
                return m_ControlLoop.AwaitQuery(cancellationToken, static (Inverse3MessageBus connection, ref State state) =>
                {
                    var response = connection.DeviceTemperatureRequest();
                    state.status.temperatureReading = response.temperature;
                    return state.status.temperatureReading;
                });
            }
        }

        public    Task<float> QueryTemperatureAsync()
        {
            return Run(QueryTemperature);
        }

        /// <summary>
        /// This is an iterator: the disposal check, the lock and the device query run only when
        /// enumeration starts, not when the method is called. The lock is held until enumeration
        /// ends or the enumerator is disposed.
        /// </summary>
        public    IEnumerable<float> QueryMotorCurrents(
            CancellationToken cancellationToken)
        {
            lock (disposedMutex)
            {
                ThrowIfDisposed();
                var currents = m_ControlLoop.AwaitQuery(cancellationToken, static (Inverse3MessageBus connection, ref State state) =>
                {
                    var response = connection.MotorCurrentsRequest();
                    return (state.joint1.motorCurrentReading = response.motor1Current, state.joint2.motorCurrentReading = response.motor2Current, state.joint3.motorCurrentReading = response.motor3Current);
                });
                // Values are yielded in joint order 1, 2, 3, and each is also stored in that
                // joint's State slot.
                yield return currents.Item1;
                yield return currents.Item2;
                yield return currents.Item3;
            }
        }

        /// <summary>
        /// Because QueryMotorCurrents is lazy, this task completes with an unenumerated sequence;
        /// the device is queried only when the caller enumerates it.
        /// </summary>
        public    Task<IEnumerable<float>> QueryMotorCurrentsAsync()
        {
            return Run(QueryMotorCurrents);
        }

        /// <summary>
        /// The payload returned by the bus converts implicitly to GravityCompensation; it is stored
        /// in State and returned.
        /// </summary>
        public    GravityCompensation GetGravityCompensation(
            CancellationToken cancellationToken)
        {
            lock (disposedMutex)
            {
                ThrowIfDisposed();
                return m_ControlLoop.AwaitQuery(cancellationToken, static (Inverse3MessageBus connection, ref State state) =>
                {
                    return state.config.gravityCompensation = connection.GetGravityCompensationRequest();
                });
            }
        }

        public    Task<GravityCompensation> GetGravityCompensationAsync()
        {
            return Run(GetGravityCompensation);
        }

        /// <summary>
        /// The argument converts implicitly to the request payload. The stored and returned value
        /// is the device's reply, not the requested value.
        /// </summary>
        public    GravityCompensation SetGravityCompensation(
            GravityCompensation gravityCompensation, 
            CancellationToken   cancellationToken)
        {
            lock (disposedMutex)
            {
                ThrowIfDisposed();
                // Unlike the get queries, this lambda is not static because it captures the
                // argument.
                return m_ControlLoop.AwaitQuery(cancellationToken, (Inverse3MessageBus connection, ref State state) =>
                {
                    return state.config.gravityCompensation = connection.SetGravityCompensationRequest(gravityCompensation);
                });
            }
        }
        
        /// <summary>
        /// Captures the argument and uses the token that Run supplies.
        /// </summary>
        public    Task<GravityCompensation> SetGravityCompensationAsync(
            GravityCompensation gravityCompensation)
        {
            return Run(t =>
            {
                return SetGravityCompensation(gravityCompensation, t);
            });
        }
        
        /// <summary>
        /// Reads the device's torque scaling setting, stores it in State and returns it.
        /// </summary>
        public    TorqueScaling GetTorqueScaling(
            CancellationToken cancellationToken)
        {
            lock (disposedMutex)
            {
                ThrowIfDisposed();
                return m_ControlLoop.AwaitQuery(cancellationToken, static (Inverse3MessageBus connection, ref State state) =>
                {
                    return state.config.torqueScaling = connection.GetTorqueScalingRequest();
                });
            }
        }

        public    Task<TorqueScaling> GetTorqueScalingAsync()
        {
            return Run(GetTorqueScaling);
        }

        /// <summary>
        /// Sends the requested setting and stores and returns the device's reply.
        /// </summary>
        public    TorqueScaling SetTorqueScaling(
            TorqueScaling torqueScaling, 
            CancellationToken cancellationToken)
        {
            lock (disposedMutex)
            {
                ThrowIfDisposed();
                return m_ControlLoop.AwaitQuery(cancellationToken, (Inverse3MessageBus connection, ref State state) =>
                {
                    return state.config.torqueScaling = connection.SetTorqueScalingRequest(torqueScaling);
                });
            }
        }
        public    Task<TorqueScaling> SetTorqueScalingAsync(
            TorqueScaling torqueScaling)
        {
            return Run(t =>
            {
                return SetTorqueScaling(torqueScaling, t);
            });
        }
        
        /// <summary>
        /// Reads the device's handedness, stores it in State and returns it.
        /// </summary>
        public    Handedness GetHandedness(
            CancellationToken cancellationToken)
        {
            lock (disposedMutex)
            {
                ThrowIfDisposed();
                return m_ControlLoop.AwaitQuery(cancellationToken, static (Inverse3MessageBus connection, ref State state) =>
                {
                    return state.config.handedness = connection.GetHandednessRequest().handedness;
                });
            }
        }

        public    Task<Handedness> GetHandednessAsync()
        {
            return Run(GetHandedness);
        }

        /// <summary>
        /// Only the handedness field of the reply is kept; it is stored in State and returned.
        /// </summary>
        public    Handedness SetHandedness(
            Handedness handedness, 
            CancellationToken cancellationToken)
        {
            lock (disposedMutex)
            {
                ThrowIfDisposed();
                return m_ControlLoop.AwaitQuery(cancellationToken, (Inverse3MessageBus connection, ref State state) =>
                {
                    var payload = new DeviceHandednessPayload() { handedness = handedness };
                    return state.config.handedness = connection.SetHandednessRequest(payload).handedness;
                });
            }
        }

        public    Task<Handedness> SetHandednessAsync(
            Handedness handedness)
        {
            return Run(t =>
            {
                return SetHandedness(handedness, t);
            });
        }
        #endregion
        #region Internal Update Loop

        /// <summary>
        /// Called by the base Device class with the connected bus; the loop runs until the token is
        /// cancelled.
        /// </summary>
        protected internal override    void EnterControlLoop(
            CancellationToken cancellationToken,
            Inverse3MessageBus messageBus)
        {
            m_ControlLoop.Enter(cancellationToken, messageBus);
        }

        #endregion
        #region Controller Methods

        /// <summary>
        /// Writes a fixed force that stays in effect until replaced, and switches to the plain
        /// force controller, which ends any active delegate or idle mode.
        /// </summary>
        public    void SetCursorForce(
            float x,
            float y,
            float z)
        {
            lock (disposedMutex)
            {
                ThrowIfDisposed();
                lock (m_ControlLoop.stateMutex)
                {
                    m_ControlLoop.state.cursor.force = (x, y, z);
                }
                m_ControlLoop.controller = m_CursorForceController;
            }
        }

        /// <summary>
        /// Writes a fixed cursor position target and switches to the plain position controller.
        /// </summary>
        public    void SetCursorPositionTarget(
            float x,
            float y,
            float z)
        {
            lock (disposedMutex)
            {
                ThrowIfDisposed();
                lock (m_ControlLoop.stateMutex)
                {
                    m_ControlLoop.state.cursor.target = (x, y, z);
                }
                m_ControlLoop.controller = m_CursorPositionController;
            }
        }

        /// <summary>
        /// Writes all three target angles under one lock, so the controller never sends a mix of
        /// old and new targets.
        /// </summary>
        public    void SetJointAngleTargets(
            float joint1,
            float joint2,
            float joint3)
        {
            lock (disposedMutex)
            {
                ThrowIfDisposed();
                lock (m_ControlLoop.stateMutex)
                {
                    m_ControlLoop.state.joint1.targetAngle = joint1;
                    m_ControlLoop.state.joint2.targetAngle = joint2;
                    m_ControlLoop.state.joint3.targetAngle = joint3;

                }
                m_ControlLoop.controller = m_JointAnglesController;
            }
        }

        /// <summary>
        /// Writes all three joint torques under one lock and switches to the plain torque
        /// controller.
        /// </summary>
        public    void SetJointTorques(
            float joint1,
            float joint2,
            float joint3)
        {
            lock (disposedMutex)
            {
                ThrowIfDisposed();
                lock (m_ControlLoop.stateMutex)
                {
                    m_ControlLoop.state.joint1.torque = joint1;
                    m_ControlLoop.state.joint2.torque = joint2;
                    m_ControlLoop.state.joint3.torque = joint3;
                }
                m_ControlLoop.controller = m_JointTorquesController;
            }
        }

        #endregion
        #endregion
        #region Nested Types
        #region Kinematics

        /// <summary>
        /// Maps between joint angles in degrees and cursor position for a base rotation joint
        /// carrying a two-link pantograph, and builds the Jacobian used for velocity and torque.
        /// </summary>
        public class Kinematics : I3DOFKinematics
        {
            /// <summary>
            /// Groups the pantograph link lengths with three per-frame offsets, each given as a, d,
            /// theta and alpha.
            /// </summary>
            [Serializable]
            internal struct Parameters
            {
                public PantographOffsets pantograph;
                public FrameOffsets      frame0;
                public FrameOffsets      frame1;
                public FrameOffsets      frameP;
            }

            private Parameters m_Parameters;

            /// <summary>
            /// ap is left at 0, which InverseKinematics requires; both pantograph arms use the same
            /// link lengths, 0.14 and 0.165.
            /// </summary>
            internal static Parameters DefaultParameters()
            {
                Parameters parameters = default;

                // Pantagraph Offsets
                parameters.pantograph.ap = 0.0;
                parameters.pantograph.l1 = 0.14;
                parameters.pantograph.L1 = 0.165;
                parameters.pantograph.l2 = 0.14;
                parameters.pantograph.L2 = 0.165;

                // Frame Offsets
                parameters.frame0.a = 0.0;
                parameters.frame0.d = 0.186450;
                parameters.frame0.theta = 0.0;
                parameters.frame0.alpha = 0.0;
                parameters.frame1.a = 0.0;
                parameters.frame1.d = 0.0;
                parameters.frame1.theta = 0.0;
                // Frame 1 contributes only a π/2 twist, turning the pantograph plane relative to
                // the base rotation.
                parameters.frame1.alpha = (Math.PI / 2);
                parameters.frameP.a = 0.0;
                parameters.frameP.d = -0.02230;
                parameters.frameP.theta = -(Math.PI / 2);
                parameters.frameP.alpha = 0.0;

                return parameters;
            }

            /// <summary>
            /// Returns a writable reference, so callers change the shared parameters in place
            /// rather than working on a copy.
            /// </summary>
            internal ref Parameters parameters => ref m_Parameters;

            /// <summary>
            /// These shorthands also return references, so the math below always reads the current
            /// values in m_Parameters.
            /// </summary>
            private ref PantographOffsets p => ref m_Parameters.pantograph;
            private ref FrameOffsets f0 => ref m_Parameters.frame0;
            private ref FrameOffsets f1 => ref m_Parameters.frame1;
            private ref FrameOffsets fP => ref m_Parameters.frameP;

            internal Kinematics(in Parameters parameters)
            {
                m_Parameters = parameters;
            }

            /// <summary>
            /// A null array throws ArgumentNullException; any length other than 3, such as 2 or 4,
            /// throws NotSupportedException.
            /// </summary>
            private void CheckArrayLength3(in float[] array, in string name)
            {
                if (array == null)
                {
                    throw new ArgumentNullException(name);
                }
                if (array.Length != JOINT_COUNT)
                {
                    throw new NotSupportedException($"The length of the {name} array must be exactly {JOINT_COUNT}. Other lengths are not supported.");
                }
            }

            /// <summary>
            /// Takes the base angle plus two pantograph angles in degrees and returns the cursor
            /// position.
            /// </summary>
            public (float, float, float) ForwardKinematics(in float[] angles)
            {
                CheckArrayLength3(in angles, nameof(angles));

                // angles[0] turns the whole arm through frame 0; angles[1] and angles[2] drive the
                // two pantograph links.
                var theta1 = angles[0] * MathUtility.DEGREES_TO_RADIANS;
                var theta2 = angles[1] * MathUtility.DEGREES_TO_RADIANS;
                var theta3 = angles[2] * MathUtility.DEGREES_TO_RADIANS;

                // Solves the closed pantograph loop for its end point Pee in the pantograph's own
                // plane.
                var pantograph = MathUtility.Solve(p, theta2, theta3);

                // The planar end point is lifted into 3D with z = 0 before being rotated into the
                // base frame.
                var point1 = (pantograph.Pee.x, pantograph.Pee.y, 0.0);

                var rotation = MathUtility.PopulateIdentityMatrix();
                (double x, double y, double z) offset1 = (0.0, 0.0, 0.0);

                // Determine pose infor for frame 0
                var theta4 = f0.theta + theta1;
                // Frame 0 adds the base angle to its fixed theta, so angles[0] = 90 rotates the
                // chain by π/2 rad.
                MathUtility.AccumulateFrameOffset(
                    ref rotation, 
                    ref offset1, 
                    f0.d, 
                    theta4, 
                    f0.a, 
                    f0.alpha);

                // Determine pose info for frame 1
                MathUtility.AccumulateFrameOffset(
                    ref rotation,
                    ref offset1,
                    f1.d,
                    f1.theta,
                    f1.a,
                    f1.alpha);

                // Determine pose info for frame P
                MathUtility.AccumulateFrameOffset(
                    ref rotation, 
                    ref offset1, 
                    fP.d, 
                    fP.theta, 
                    fP.a, 
                    fP.alpha);

                // The accumulated rotation turns the planar point into base axes; adding the
                // accumulated frame offset then places it in space.
                var point2 = MathUtility.MultiplyVector(ref rotation, ref point1);

                offset1 = MathUtility.AddVectors(ref point2, ref offset1);

                return ((float)offset1.x, (float)offset1.y, (float)offset1.z);
            }

            /// <summary>
            /// Reuses the caller's array when it is already the right length, which avoids
            /// allocating on every update. A null array or one of length 5 is replaced with a new
            /// float[3], and the caller's variable is rebound to it.
            /// </summary>
            private void InitializeArray(ref float[] array, int length = JOINT_COUNT)
            {
                if ((array == null) || (array.Length != length))
                {
                    array = new float[length];
                }
            }

            /// <summary>
            /// Solves cursor position to angles in degrees. It returns false when any angle is NaN,
            /// and the array is still overwritten in that case.
            /// </summary>
            public bool InverseKinematics(
                in (float x, float y, float z) vector,
                ref float[] angles)
            {
                // The closed-form step below assumes both pantograph links start at the same
                // point.
                if (p.ap != 0)
                {
                    throw new NotSupportedException("Solving for non-inline pantograph links is not supported (PantographOffsets.ap != 0). ");
                }

                InitializeArray(ref angles);

                // Distance of the target from the base axis in the x–y plane only.
                var vector_length = Math.Sqrt((vector.x * vector.x) + (vector.y * vector.y));
                // Corrects the base angle for frame P's d offset. With d = −0.0223 and a distance
                // of 0.2, beta = asin(−0.1115) ≈ −0.112 rad; a distance shorter than |d|,
                // including 0, makes this NaN.
                var beta = Math.Asin(fP.d / vector_length);
                var theta4 = f0.theta + Math.Atan2(vector.y, vector.x) + beta;

                var rf0 = MathUtility.PopulateRotationMatrix(ref theta4, ref f0.alpha);
                var rf1 = MathUtility.PopulateRotationMatrix(ref f1.theta, ref f1.alpha);
                var rfp = MathUtility.PopulateRotationMatrix(ref fP.theta, ref fP.alpha);
                var r01 = MathUtility.MultiplyMatrices(ref rf0, ref rf1);
                var rB = MathUtility.MultiplyMatrices(ref r01, ref rfp);

                // The transpose undoes the chain rotation, taking base-frame vectors into the
                // pantograph frame.
                var RBE = MathUtility.Transpose(ref rB);
                MathUtility.Debug.Format("RPB", RBE);

                var R_BE_P = MathUtility.MultiplyVector(ref RBE, vector);
                MathUtility.Debug.Format(nameof(R_BE_P), R_BE_P);

                var origin = MathUtility.PopulateIdentityMatrix();
                var offset1 = (0.0, 0.0, 0.0);

                MathUtility.AccumulateFrameOffset(ref origin, ref offset1, f0.d, theta4, f0.a, f0.alpha);
                MathUtility.AccumulateFrameOffset(ref origin, ref offset1, f1.d, f1.theta, f1.a, f1.alpha);
                MathUtility.AccumulateFrameOffset(ref origin, ref offset1, fP.d, fP.theta, fP.a, fP.alpha);
                // The frame origins are accumulated exactly as in ForwardKinematics and then
                // rotated the same way, so the subtraction below gives the target relative to the
                // pantograph origin.
                var R_BP_P = MathUtility.MultiplyVector(ref RBE, offset1);
                MathUtility.Debug.Format(nameof(R_BP_P), R_BP_P);

                var R_PE_P = MathUtility.SubtractVectors(ref R_BE_P, ref R_BP_P);
                MathUtility.Debug.Format(nameof(R_PE_P), R_PE_P);

                // eta is the direction from the pantograph origin to the target; the two driven
                // links sit symmetrically at eta ± gamma.
                var eta = Math.Atan2(R_PE_P.y, R_PE_P.x);
                MathUtility.Debug.Format("ETA", eta);

                var x1 = R_PE_P.x;
                var x2 = R_PE_P.y - 0;
                var x3 = R_PE_P.z - 0;
                var x12 = x1 * x1;
                var x22 = x2 * x2;
                var x32 = x3 * x3;
                // r includes the out-of-plane z component, so a target off the pantograph plane
                // only adds to the distance.
                var r_2 = x12 + x22 + x32;
                var r = Math.Sqrt(r_2);
                var l1_2 = p.l1 * p.l1;
                // This is the law of cosines using l1 and L1 only: r² + l1² − L1². l2 and L2 are
                // not read, so both arms are assumed to match.
                var cosGammaNumerator = -((p.L1 * p.L1) - r_2 - l1_2);
                // With r = 0.2: (0.04 + 0.0196 − 0.027225) / 0.056 ≈ 0.578, so gamma ≈ 54.7°.
                // Reach runs from 0.025 to 0.305; outside that range the cosine leaves [−1, 1] and
                // Acos gives NaN.
                var gamma = Math.Acos(cosGammaNumerator / (2 * r * p.l1));

                MathUtility.Debug.Format("GAMMA", gamma);

                // theta2 and theta3 are the elbow-out solutions mirrored about eta.
                var theta2 = eta + gamma;
                var theta3 = eta - gamma;

                angles[0] = (float)(theta4 * MathUtility.RADIANS_TO_DEGREES);
                angles[1] = (float)(theta2 * MathUtility.RADIANS_TO_DEGREES);
                angles[2] = (float)(theta3 * MathUtility.RADIANS_TO_DEGREES);

                // NaN from asin or acos flows into the angles, so this check is how callers learn
                // the target was unreachable.
                return (
                    (!float.IsNaN(angles[0])) &&
                    (!float.IsNaN(angles[1])) &&
                    (!float.IsNaN(angles[2])));
            }

            /// <summary>
            /// Builds the 3×3 matrix mapping joint rates to cursor velocity: rows are x, y, z, and
            /// columns are the base, link 1 and link 2 angles.
            /// </summary>
            public Matrix3x3<double> JacobianCalculation(in float[] angles)
            {
                CheckArrayLength3(in angles, nameof(angles));

                // Q0 is for motor1
                // Q1 is for motor2
                // Q2 is for motor3  
                var q0 = angles[0] * MathUtility.DEGREES_TO_RADIANS;
                var q1 = angles[1] * MathUtility.DEGREES_TO_RADIANS;
                var q2 = angles[2] * MathUtility.DEGREES_TO_RADIANS;

                var cos_q0 = Math.Cos(q0);
                var cos_q1 = Math.Cos(q1);
                var cos_q2 = Math.Cos(q2);

                var sin_q0 = Math.Sin(q0);
                var sin_q1 = Math.Sin(q1);
                var sin_q2 = Math.Sin(q2);

                // The precomputed sines and cosines are passed in so the solver does not recompute
                // them.
                var pantograph = MathUtility.Solve(p, q1, q2, cos_q1, sin_q1, cos_q2, sin_q2);

                // Calculating intermediate variables
                var XA = (pantograph.Pee.x - p.l1 * cos_q1) / p.L1;
                var YA = (pantograph.Pee.y - p.l1 * sin_q1) / p.L1;
                var XB = (pantograph.Pee.x - p.ap - p.l2 * cos_q2) / p.L2;
                var YB = (pantograph.Pee.y - p.ap - p.l2 * sin_q2) / p.L2;

                // XA, YA and XB, YB are the unit directions of the two distal links, from each
                // elbow to Pee; phi1 and phi2 are their angles.
                var phi1 = Math.Atan2(YA, XA);
                var phi2 = Math.Atan2(YB, XB);
                var cos_phi1 = Math.Cos(phi1);
                var sin_phi1 = Math.Sin(phi1);
                var cos_phi2 = Math.Cos(phi2);
                var sin_phi2 = Math.Sin(phi2);

                // Equals L1·sin(phi2 − phi1), which is zero when both distal links point along the
                // same line; the divisions below then give infinity or NaN.
                var delta = p.L1 * (cos_phi1 * sin_phi2 - cos_phi2 * sin_phi1);

                var dXAdPhi1 = (-p.L1 * cos_phi1 * sin_phi2 + p.L1 * cos_phi2 * sin_phi1 - cos_q1 * p.l1 * sin_phi2 + cos_phi2 * p.l1 * sin_q1) / delta;
                var dXBdPhi2 = p.l2 * (cos_q2 * sin_phi2 - cos_phi2 * sin_q2) / delta;

                // These are the planar end-point derivatives with respect to link 1 (dx suffix)
                // and link 2 (dy suffix), split into the a and b components that are combined
                // below.
                var da1Xdx = -p.L1 * dXAdPhi1 * sin_phi1 - p.L1 * sin_phi1 - p.l1 * sin_q1;
                var db1Xdx = p.L1 * cos_phi1 * dXAdPhi1 + p.L1 * cos_phi1 + cos_q1 * p.l1;
                var da1Xdy = -p.L1 * sin_phi1 * dXBdPhi2;
                var db1Xdy = p.L1 * cos_phi1 * dXBdPhi2;

                // Jacobian
                var jacobian = MathUtility.PopulateIdentityMatrix();

                // The same base angle as in ForwardKinematics, reused so offset1 ends up as the
                // current cursor position expressed in the base frame.
                var theta4 = f0.theta + q0;

                (double x, double y, double z) offset1 = (0.0, 0.0, 0.0);
                MathUtility.AccumulateFrameOffset(
                    ref jacobian, 
                    ref offset1, 
                    0, 
                    theta4, 
                    f0.a, 
                    f0.alpha);

                MathUtility.AccumulateFrameOffset(
                    ref jacobian,
                    ref offset1,
                    f1.d,
                    f1.theta,
                    f1.a,
                    f1.alpha);

                MathUtility.AccumulateFrameOffset(
                    ref jacobian, 
                    ref offset1, 
                    fP.d, 
                    fP.theta, 
                    fP.a, 
                    fP.alpha);

                // The matrix named jacobian is used here only as the accumulated rotation; the
                // returned matrix is j.
                var point1 = (pantograph.Pee.x, pantograph.Pee.y, 0.0);
                var point2 = MathUtility.MultiplyVector(ref jacobian, point1);

                offset1 = MathUtility.AddVectors(ref point2, ref offset1);
           
                // xp = 1 and yp = 0 select the b terms for the x and y rows and the negated a
                // terms for the z row.
                var xp = 1;
                var yp = 0;

                var j = new Matrix3x3<double>();
                // Column 0 is the base rotation: turning a point (x, y, z) about the z axis moves
                // it at (−y, x, 0) per radian.
                j[0, 0] = -offset1.y;
                // The planar derivatives are spread over x and y by the base angle's cosine and
                // sine, which puts them into base axes.
                j[0, 1] = cos_q0 * (xp * db1Xdx + yp * da1Xdx);
                j[0, 2] = cos_q0 * (xp * db1Xdy + yp * da1Xdy);
                j[1, 0] = offset1.x;
                j[1, 1] = sin_q0 * (xp * db1Xdx + yp * da1Xdx);
                j[1, 2] = sin_q0 * (xp * db1Xdy + yp * da1Xdy);
                j[2, 0] = 0;
                j[2, 1] = yp * db1Xdx - xp * da1Xdx;
                j[2, 2] = yp * db1Xdy - xp * da1Xdy;
                return j;
            }

            /// <summary>
            /// Multiplies the Jacobian by the rates as given; no length check is made, so fewer
            /// than three rates throws when indexed.
            /// </summary>
            public (float x, float y, float z) VelocityCalculation(in Matrix3x3<double> jacobian, in float[] angularVelocities)
            {
                var vector = MathUtility.MultiplyVector(in jacobian, (angularVelocities[0], angularVelocities[1], angularVelocities[2]));
                return ((float)vector.x, (float)vector.y, (float)vector.z);
            }

            /// <summary>
            /// Builds the Jacobian from the angles, checking their length, then multiplies it by
            /// the rates.
            /// </summary>
            public (float x, float y, float z) VelocityCalculation(in float[] angles, in float[] angularVelocities)
            {
                var j = JacobianCalculation(in angles);
                return VelocityCalculation(j, in angularVelocities);
            }

            /// <summary>
            /// Also returns the Jacobian, so a caller can reuse it for TorqueCalculation on the
            /// same angles without rebuilding it.
            /// </summary>
            public (float x, float y, float z) VelocityCalculation(in float[] angles, out Matrix3x3<double> jacobian, in float[] angularVelocities)
            {
                jacobian = JacobianCalculation(in angles);
                return VelocityCalculation(jacobian, in angularVelocities);
            }

            /// <summary>
            /// Converts a cursor force into joint torques using an already computed Jacobian.
            /// </summary>
            public bool TorqueCalculation(
                in Matrix3x3<double> jacobian,
                in (float x, float y, float z) force,
                ref float[] torques)
            {
                return TorqueCalculationInternal(in jacobian, in force, ref torques);
            }

            public bool TorqueCalculation(
                in float[] angles,
                in (float x, float y, float z) force,
                ref float[] torques)
            {
                var j = JacobianCalculation(angles);
                return TorqueCalculationInternal(in j, in force, ref torques);
            }

            /// <summary>
            /// Returns the Jacobian as well as the torques, for reuse with VelocityCalculation.
            /// </summary>
            public bool TorqueCalculation(
                in float[] angles,
                out Matrix3x3<double> jacobian,
                in (float x, float y, float z) force,
                ref float[] torques)
            {
                jacobian = JacobianCalculation(in angles);
                return TorqueCalculationInternal(jacobian, in force, ref torques);
            }

            /// <summary>
            /// Computes torques as Jᵀ·force, filling the caller's array in place when its length is
            /// 3; it returns false if any torque is NaN.
            /// </summary>
            private bool TorqueCalculationInternal(
                in Matrix3x3<double> jacobian,
                in (float x, float y, float z) force,
                ref float[] torques)
            {
                InitializeArray(ref torques);
               
                var jt = MathUtility.Transpose(in jacobian);
                var vector = MathUtility.MultiplyVector(ref jt, (force.x, force.y, force.z));

                torques[0] = (float)vector.x;
                torques[1] = (float)vector.y;
                torques[2] = (float)vector.z;

                return (
                    (!float.IsNaN(torques[0])) &&
                    (!float.IsNaN(torques[1])) &&
                    (!float.IsNaN(torques[2])));
            }

            (float, float, float) I3DOFKinematics.ForwardKinematics(in float[] angles) => ForwardKinematics(in angles);
            /// <summary>
            /// The interface members forward to the public methods, so both call paths give
            /// identical results.
            /// </summary>
            bool I3DOFKinematics.InverseKinematics(in (float, float, float) vector, ref float[] angles) => InverseKinematics(in vector, ref angles);
            Matrix3x3<double> I3DOFKinematics.JacobianCalculation(in float[] angles) => JacobianCalculation(in angles);
            (float, float, float) I3DOFKinematics.VelocityCalculation(in Matrix3x3<double> jacobian, in float[] angularVelocities) => VelocityCalculation(in jacobian, in angularVelocities);
            bool I3DOFKinematics.TorqueCalculation(in Matrix3x3<double> jacobian, in (float, float, float) force, ref float[] torques) => TorqueCalculation(in jacobian, in force, ref torques);
           
        }

        #endregion
        #region Controller

        /// <summary>
        /// Shared by all controllers. Each response fills one side of the state, cursor or joints,
        /// and kinematics derives the other side, so both stay current in every mode.
        /// </summary>
        internal abstract class BaseController : Controller<Inverse3MessageBus, State>
        {
            /// <summary>
            /// The same Kinematics instance that Inverse3 exposes, passed in by the outer
            /// constructor.
            /// </summary>
            public Kinematics kinematics { get; }
            public ControlType controlType { get; }
            /// <summary>
            /// Read only by the delegate subclasses; the Begin methods set them.
            /// </summary>
            public CursorControlDelegate? controlDelegate { get; set; }
            public JointControlDelegate? jointControlDelegate { get; set; }

            public BaseController(Kinematics kinematics, ControlType controlType)
            {
                this.kinematics = kinematics;
                this.controlType = controlType;
            }

            /// <summary>
            /// Scratch arrays reused on every update; their length stays 3, so InitializeArray
            /// never replaces them.
            /// </summary>
            private float[] m_Angles = new float[JOINT_COUNT];
            private float[] m_AngularVelocities = new float[JOINT_COUNT];
            protected (float angle, float velocity)[]? m_JointDelegateStateBuffer = new (float, float)[JOINT_COUNT];
            protected float[]? m_JointDelegateTargetBuffer = new float[JOINT_COUNT];

            /// <summary>
            /// Derives cursor position by forward kinematics and cursor velocity through the
            /// Jacobian from the reported encoder angles and velocities.
            /// </summary>
            private void ResolveEndEffectorState(ref State state)
            {
                m_Angles[0] = state.joint1.encoderAngle;
                m_Angles[1] = state.joint2.encoderAngle;
                m_Angles[2] = state.joint3.encoderAngle;
                m_AngularVelocities[0] = state.joint1.angularVelocityEstimate;
                m_AngularVelocities[1] = state.joint2.angularVelocityEstimate;
                m_AngularVelocities[2] = state.joint3.angularVelocityEstimate;
                state.cursor.position = kinematics.ForwardKinematics(in m_Angles);
                state.cursor.velocity = kinematics.VelocityCalculation(in m_Angles, in m_AngularVelocities);
            }

            /// <summary>
            /// Derives joint angles from the reported cursor position. On failure all three encoder
            /// angles become NaN, so old values are not mistaken for current ones; joint velocities
            /// are not updated on this path.
            /// </summary>
            private bool ResolveJointStates(ref State state)
            {
                if (kinematics.InverseKinematics(in state.cursor.position, ref m_Angles))
                {
                    state.joint1.encoderAngle = m_Angles[0];
                    state.joint2.encoderAngle = m_Angles[1];
                    state.joint3.encoderAngle = m_Angles[2];
                    return true;
                }
                state.joint1.encoderAngle = float.NaN;
                state.joint2.encoderAngle = float.NaN;
                state.joint3.encoderAngle = float.NaN;
                return false;
            }

            /// <summary>
            /// Stores the reported cursor position and velocity, then recomputes the joint angles
            /// from them; the success flag is discarded.
            /// </summary>
            protected void Receive(EndEffectorStateResponse response, ref State state)
            {
                state.cursor.position.x = response.positionX;
                state.cursor.position.y = response.positionY;
                state.cursor.position.z = response.positionZ;
                state.cursor.velocity.x = response.velocityX;
                state.cursor.velocity.y = response.velocityY;
                state.cursor.velocity.z = response.velocityZ;
                ResolveJointStates(ref state);
            }

            /// <summary>
            /// Stores the reported encoder angles and velocities, then recomputes cursor position
            /// and velocity from them.
            /// </summary>
            protected void Receive(JointStatesResponse response, ref State state)
            {
                state.joint1.encoderAngle = response.encoder1Angle;
                state.joint2.encoderAngle = response.encoder2Angle;
                state.joint3.encoderAngle = response.encoder3Angle;
                state.joint1.angularVelocityEstimate = response.encoder1Velocity;
                state.joint2.angularVelocityEstimate = response.encoder2Velocity;
                state.joint3.angularVelocityEstimate = response.encoder3Velocity;
                ResolveEndEffectorState(ref state);
            }

            /// <summary>
            /// Passes the position and velocity from the previous response, so the delegate's
            /// output is always based on the last update's readings.
            /// </summary>
            protected (float x, float y, float z) InvokeControlDelegate(in State state)
            {
                return controlDelegate.Invoke(in state.cursor.position, in state.cursor.velocity);
            }

            /// <summary>
            /// Packs each joint's encoder angle and velocity estimate into the pair the delegate
            /// expects.
            /// </summary>
            protected (float x, float y, float z) InvokeJointControlDelegate(in State state)
            {
                return jointControlDelegate.Invoke(
                    (state.joint1.encoderAngle, state.joint1.angularVelocityEstimate),
                    (state.joint2.encoderAngle, state.joint2.angularVelocityEstimate),
                    (state.joint3.encoderAngle, state.joint3.angularVelocityEstimate));
            }
        }

        /// <summary>
        /// Reports ControlType.CursorForce as its control type in both its zero-force and hold
        /// behaviours.
        /// </summary>
        internal class IdleController : BaseController
        {
            /// <summary>
            /// Written by BeginIdle and BeginIdleHold outside the state lock and read at the start
            /// of each update.
            /// </summary>
            public bool hold = false;
            public IdleController(Kinematics kinematics) : base(kinematics, ControlType.CursorForce) { }

            public override void Update(in Inverse3MessageBus messageBus, ref State state)
            {
                // Hold resends the target captured by BeginIdleHold on every update, keeping the
                // cursor where it was frozen.
                if(hold)
                {
                    EndEffectorPositionRequest request;
                    request.positionX = state.cursor.target.x;
                    request.positionY = state.cursor.target.y;
                    request.positionZ = state.cursor.target.z;
                    Receive(messageBus.EndEffectorPositionRequest(request), ref state);
                }
                else
                {
                    // Zero force in all three axes lets the device move freely.
                    EndEffectorForceRequest request;
                    request.forceX = 0;
                    request.forceY = 0;
                    request.forceZ = 0;
                    Receive(messageBus.EndEffectorForceRequest(request), ref state);
                }
                
                // Pull Unique Data That Would Not Otherwise Be Updated
                state.status.powerReading = messageBus.DevicePowerRequest().powerStatus > 0;
                // Among the controllers here, only this one polls power, temperature, motor
                // currents and orientation, which costs four more requests per update; in other
                // modes those values change only through explicit queries.
                state.status.temperatureReading = messageBus.DeviceTemperatureRequest().temperature;
                var motorCurrents = messageBus.MotorCurrentsRequest();
                state.joint1.motorCurrentReading = motorCurrents.motor1Current;
                state.joint2.motorCurrentReading = motorCurrents.motor2Current;
                state.joint3.motorCurrentReading = motorCurrents.motor3Current;
                var orientation = messageBus.DeviceOrientationRequest();
                state.status.orientation.Item1 = orientation.orientationX;
                state.status.orientation.Item2 = orientation.orientationY;
                state.status.orientation.Item3 = orientation.orientationZ;
                state.status.orientation.Item4 = orientation.orientationW;
            }
        }

        /// <summary>
        /// Sends State.cursor.force unchanged on every update until something overwrites it.
        /// </summary>
        internal class CursorForceController : BaseController
        {
            public CursorForceController(Kinematics kinematics) : base(kinematics, ControlType.CursorForce) { }

            public override void Update(in Inverse3MessageBus messageBus, ref State state)
            {
                EndEffectorForceRequest request;
                request.forceX = state.cursor.force.x;
                request.forceY = state.cursor.force.y;
                request.forceZ = state.cursor.force.z;
                Receive(messageBus.EndEffectorForceRequest(request), ref state);
            }
        }

        /// <summary>
        /// Sends State.cursor.target on every update; the response refreshes the cursor position,
        /// and the joint angles are derived from it.
        /// </summary>
        internal class CursorPositionController : BaseController
        {
            public CursorPositionController(Kinematics kinematics) : base(kinematics, ControlType.CursorPosition) { }

            public override void Update(in Inverse3MessageBus messageBus, ref State state)
            {
                EndEffectorPositionRequest request;
                request.positionX = state.cursor.target.x;
                request.positionY = state.cursor.target.y;
                request.positionZ = state.cursor.target.z;
                Receive(messageBus.EndEffectorPositionRequest(request), ref state);
            }
        }

        /// <summary>
        /// Replaces the target with the delegate's output first, then lets the position controller
        /// send it in the same update.
        /// </summary>
        internal class CursorPositionDelegateController : CursorPositionController
        {
            public CursorPositionDelegateController(Kinematics kinematics) : base(kinematics) { }
            public override void Update(in Inverse3MessageBus messageBus, ref State state)
            {
                // Get New Target From Delegate
                state.cursor.target = InvokeControlDelegate(in state);
                
                // Process Updated State
                base.Update(in messageBus, ref state);
            }
        }

        /// <summary>
        /// Calls the delegate directly with the last cursor position and velocity; its output
        /// becomes the force sent in the same update.
        /// </summary>
        internal class CursorForceDelegateController : CursorForceController
        {
            public CursorForceDelegateController(Kinematics kinematics) : base(kinematics) { }
            public override void Update(in Inverse3MessageBus messageBus, ref State state)
            {
                // Get New Target From Delegate
                state.cursor.force = base.controlDelegate.Invoke(state.cursor.position, state.cursor.velocity);

                // Process Updated State
                base.Update(in messageBus, ref state);
            }
        }

        /// <summary>
        /// Sends the three stored target angles; the response refreshes the joints, and the cursor
        /// state is derived from them.
        /// </summary>
        internal class JointAnglesController : BaseController
        {
            public JointAnglesController(Kinematics kinematics) : base(kinematics, ControlType.JointAngles) { }

            public override void Update(in Inverse3MessageBus messageBus, ref State state)
            {
                JointAnglesRequest request;
                request.motor1Angle = state.joint1.targetAngle;
                request.motor2Angle = state.joint2.targetAngle;
                request.motor3Angle = state.joint3.targetAngle;
                Receive(messageBus.JointAnglesRequest(request), ref state);
            }
        }

        /// <summary>
        /// Deconstructs the delegate's triple into the three target angles, then sends them through
        /// the base update.
        /// </summary>
        internal class JointAnglesDelegateController : JointAnglesController
        {
            public JointAnglesDelegateController(Kinematics kinematics) : base(kinematics) { }

            public override void Update(in Inverse3MessageBus messageBus, ref State state)
            {
                (state.joint1.targetAngle, state.joint2.targetAngle, state.joint3.targetAngle) = InvokeJointControlDelegate(in state);
                // Process Updated State
                base.Update(in messageBus, ref state);
            }
        }

        /// <summary>
        /// Sends the three stored joint torques unchanged on every update.
        /// </summary>
        internal class JointTorquesController : BaseController
        {
            public JointTorquesController(Kinematics kinematics) : base(kinematics, ControlType.JointTorques) { }

            public override void Update(in Inverse3MessageBus messageBus, ref State state)
            {
                JointTorquesRequest request;
                request.motor1Torque = state.joint1.torque;
                request.motor2Torque = state.joint2.torque;
                request.motor3Torque = state.joint3.torque;
                Receive(messageBus.JointTorquesRequest(request), ref state);
            }
        }

        /// <summary>
        /// Deconstructs the delegate's triple into the three joint torques, then sends them through
        /// the base update.
        /// </summary>
        internal class JointTorquesDelegateController : JointTorquesController
        {
            public JointTorquesDelegateController(Kinematics kinematics) : base(kinematics) { }

            public override void Update(in Inverse3MessageBus messageBus, ref State state)
            {
                (state.joint1.torque, state.joint2.torque, state.joint3.torque ) = InvokeJointControlDelegate(in state);

                // Process Updated State
                base.Update(in messageBus, ref state);
            }
        }

        #endregion
        #endregion
    }
}
