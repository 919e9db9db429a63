/*
 * Drives a three-joint haptic device over a message bus and keeps its latest cursor and joint
 * states available to callers. The constructor connects, reads device info and configuration, then
 * starts four long-running loops. The I/O loop sends the command chosen by the current ControlType
 * each cycle and turns the reply into a cursor or joint state. The solver loop converts between
 * the two spaces with the nested Kinematics class, the storage loop publishes queued states, and
 * the monitor loop measures the I/O cycle rate and adjusts its target. Loops and public methods
 * share the DataModel, whose parts each pair a value with its own lock and a timestamp; setters
 * rewrite the control part, and the loops pick up changes through its timestamp.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Valvalix.HardwareAPI.Internal;
using Valvalix.HardwareAPI.Internal.Caching;
using Valvalix.HardwareAPI.Internal.Remote;
using Valvalix.HardwareAPI.Runtime.Kinematics;
using Valvalix.HardwareAPI.Runtime.Mathematics;
using Valvalix.HardwareAPI.Transport;
using Newtonsoft.Json;

using static Valvalix.HardwareAPI.Internal.Async;
using static Valvalix.HardwareAPI.Runtime.Kinematics.KinematicsUtility;
using static Valvalix.HardwareAPI.Runtime.Mathematics.MathUtility;


namespace Valvalix.HardwareAPI
{
    public partial class Inverse3 : Device, IOrientationTrackedDevice
    {

        #region Constant Declarations

        /// <summary>
        /// Flag bits composed into ControlType: the low two bits pick joint or cursor space, the
        /// next two the order, and the higher bits mark delegate, argument, idle, hold and setup
        /// variants.
        /// </summary>
        internal const byte   JOINT_SPACE  = 1;
        internal const byte   CURSOR_SPACE = 2;
        internal const byte   FIRST_ORDER  = 4;
        internal const byte   SECOND_ORDER = 8;
        /// <summary>
        /// THIRD_ORDER is FIRST_ORDER | SECOND_ORDER (4 | 8 = 12), so the order values overlap
        /// instead of being separate bits; testing for the FIRST_ORDER bit alone would also match
        /// force and torque modes.
        /// </summary>
        internal const byte   THIRD_ORDER  = 12;
        internal const byte   DELEGATE     = 16;
        internal const byte   ARGS         = 32;
        internal const byte   IDLE         = 64;
        internal const byte   HOLD         = 128;
        /// <summary>
        /// SETUP needs the ninth bit (256), which does not fit in a byte, hence ushort; ControlType
        /// is int-based so every combination fits.
        /// </summary>
        internal const ushort SETUP        = 256;

        /// <summary>
        /// Rates are cycles per second. targetIoRate clamps any setting to the 500 to 8000 range,
        /// and the default gives an I/O period of 10,000,000 / 8000 = 1250 ticks.
        /// </summary>
        public const int DEFAULT_CONTROL_LOOP_RATE = 8000;
        public const int MAX_CONTROL_LOOP_RATE     = 8000;
        public const int MIN_CONTROL_LOOP_RATE     = 500;

        #endregion

        #region Delegate Declarations

        /// <summary>
        /// Control callback: the I/O loop passes position and velocity in cursor modes, or angles
        /// and angular velocities in joint modes, and sends the returned triple as the force,
        /// position, torque or angle command of the current mode.
        /// </summary>
        public delegate ValueTuple<float, float, float> ControlDelegate(in ValueTuple<float, float, float> arg0, in ValueTuple<float, float, float> arg1);

        /// <summary>
        /// Variant with a caller-supplied struct; the generic Begin...Control methods wrap it in a
        /// plain ControlDelegate that fetches the arguments again on every call.
        /// </summary>
        public delegate ValueTuple<float, float, float> ControlDelegate<TArgs>(in ValueTuple<float, float, float> arg0, in ValueTuple<float, float, float> arg1, in TArgs args) where TArgs: struct;

        #endregion

        #region Subtype Definitions

        /// <summary>
        /// Worked values: CursorForce = 2 | 12 = 14, CursorForceDelegate = 30,
        /// CursorForceDelegateWithArgs = 62; CursorPosition = 6; JointTorques = 13; JointAngles =
        /// 5; IdleHold = 64 | 128 = 192; Setup = 256. InnerCommunicationLoop switches on these
        /// exact values and has no default case, so any other combination sends nothing that cycle.
        /// </summary>
        public enum ControlType : int
        {
            Idle            = IDLE,
            IdleHold        = Idle | HOLD,
            Setup           = SETUP,
            CursorForce     = CURSOR_SPACE | THIRD_ORDER,
            CursorForceDelegate = CursorForce | DELEGATE,
            CursorForceDelegateWithArgs = CursorForceDelegate | ARGS,
            CursorPosition  = CURSOR_SPACE | FIRST_ORDER,
            CursorPositionDelegate = CursorPosition | DELEGATE,
            CursorPositionDelegateWithArgs = CursorPositionDelegate | ARGS,
            JointTorques    = JOINT_SPACE | THIRD_ORDER,
            JointTorquesDelegate = JointTorques | DELEGATE,
            JointTorquesDelegateWithArgs = JointTorquesDelegate | ARGS,
            JointAngles     = JOINT_SPACE | FIRST_ORDER,
            JointAnglesDelegate = JointAngles | DELEGATE,
            JointAnglesDelegateWithArgs = JointAnglesDelegate | ARGS
        }


        /// <summary>
        /// Origin of a stored state: Direct came from a device reply, Solved was computed from the
        /// other space by Kinematics, and FailedToSolve marks an inverse solve that produced NaN,
        /// with NaN in every component.
        /// </summary>
        internal enum StateType : byte
        {
            Solved,
            Direct,
            FailedToSolve,
        }


        /// <summary>
        /// State shared between the public API and the loops; each AsyncData field bundles a value
        /// with its own ReaderWriterLockSlim and a timestamp, so the parts are locked separately.
        /// </summary>
        internal struct DataModel
        {
            #region Subtype Definitions

            #region Inner Types

            /// <summary>
            /// Settings for the monitor loop's rate correction: movingAverageSamples is the
            /// averaging window, tolerance the relative error that is ignored, maxBias caps how far
            /// above ioRate the corrected target may go, and adjustedTarget is that corrected
            /// target.
            /// </summary>
            public struct AdaptiveRate
            {
                public bool enabled;
                public int movingAverageSamples;
                public float tolerance;
                public float maxBias;
                public float adjustmentStrength;
                public int adjustedTarget;
            }


            /// <summary>
            /// Quaternion combined with the raw device orientation by the orientation property;
            /// identity when no cached calibration exists.
            /// </summary>
            internal struct Calibration
            {
                public (float, float, float, float) orientation;
            }


            /// <summary>
            /// Copy of the device-side configuration as read at construction or echoed back by the
            /// last Set call.
            /// </summary>
            internal struct ConfigState
            {
                public Handedness handedness;
                public TorqueScaling torqueScaling;
                public GravityCompensation gravityCompensation;
            }


            /// <summary>
            /// Everything a loop needs for one cycle: the mode and its targets, the pipeline
            /// switches directStore, directSolve and ensureConsistency, the per-loop rates and the
            /// pause flag. Loops keep a local copy and refresh it through SharedReadDiff against
            /// the control timestamp.
            /// </summary>
            public struct Control
            {
                public ControlType controlType;
                public (float, float, float) idleHoldPosition;
                public bool directStore;
                public bool directSolve;
                public bool ensureConsistency;
                public int solveRate;
                public int storeRate;
                public int ioRate;
                public AdaptiveRate adaptiveIoRate;
                public bool paused;
                public CursorControlParams cursorParams;
                public JointControlParams jointParams;
            }


            /// <summary>
            /// Targets for cursor-space modes; each Output field keeps the last value its delegate
            /// returned, stored by InvokeControlDelegate.
            /// </summary>
            public struct CursorControlParams
            {
                public (float, float, float) force;
                public (float, float, float) position;
                public ControlDelegate forceDelegate;
                public ControlDelegate forceDelegateWithArgs;
                public ControlDelegate positionDelegate;
                public ControlDelegate positionDelegateWithArgs;
                public (float, float, float) forceDelegateOutput;
                public (float, float, float) forceDelegateWithArgsOutput;
                public (float, float, float) positionDelegateOutput;
                public (float, float, float) positionDelegateWithArgsOutput;
            }


            /// <summary>
            /// Cursor position in meters and its velocity, either reported by the device or
            /// computed by ForwardKinematics and VelocityCalculation.
            /// </summary>
            internal struct CursorState
            {
                public StateType type;
                public (float, float, float) position;
                public (float, float, float) velocity;
            }


            /// <summary>
            /// Joint-space counterpart of CursorControlParams with the same Output convention.
            /// </summary>
            public struct JointControlParams
            {
                public (float, float, float) torques;
                public (float, float, float) angles;
                public ControlDelegate torquesDelegate;
                public ControlDelegate anglesDelegate;
                public ControlDelegate torquesDelegateWithArgs;
                public ControlDelegate anglesDelegateWithArgs;
                public (float, float, float) torquesDelegateOutput;
                public (float, float, float) torquesDelegateWithArgsOutput;
                public (float, float, float) anglesDelegateOutput;
                public (float, float, float) anglesDelegateWithArgsOutput;
            }


            /// <summary>
            /// Joint angles in degrees, as ForwardKinematics expects them, plus angular velocities;
            /// either from the encoders or from InverseKinematics.
            /// </summary>
            internal struct JointStates
            {
                public StateType type;
                public (float, float, float) angles;
                public (float, float, float) angularVelocities;
            }


            /// <summary>
            /// Latest device readings; written by the Query methods and, for orientation, by every
            /// I/O cycle in Setup mode.
            /// </summary>
            internal struct Status
            {
                public byte powerReading;
                public float temperatureReading;
                public (float, float, float) currentSensorReadings;
                public (float, float, float, float) orientation;
            }

            #endregion

            #endregion

            #region Field Declarations

            /// <summary>
            /// configState, calibration and status change only through constructor reads and public
            /// calls; cursorState and jointStates are written by the loops; control is written
            /// mostly by public calls, with the monitor loop and InvokeControlDelegate writing
            /// parts of it, and read by every loop.
            /// </summary>
            public AsyncData<ConfigState> configState;

            public AsyncData<Calibration> calibration;

            public AsyncData<Status> status;

            public AsyncData<CursorState> cursorState;

            public AsyncData<JointStates> jointStates;
            
            public AsyncData<Control> control;

            /// <summary>
            /// Filled by PerformanceMonitoringLoop each monitor cycle and read through
            /// GetIoLoopPerformanceData.
            /// </summary>
            public AsyncData<PerformanceData> performanceData;

            #endregion
        }


        /// <summary>
        /// loopDurationStatistics covers the I/O loop durations in ticks collected since the
        /// previous monitor cycle; observedRateError stays NaN until the moving-average window
        /// first fills.
        /// </summary>
        public struct PerformanceData
        {
            #region Field Declarations

            public Statistics loopDurationStatistics;
            public int        observedRate;
            public float      observedRateError;
            public int        targetRateAdjustment;
            public int        adjustedTargetRate;

            #endregion
        }


        /// <summary>
        /// Public form of the gravity compensation setting; the two implicit conversions copy both
        /// fields to and from the wire payload so SetGravityCompensation can pass and return this
        /// type directly.
        /// </summary>
        public struct GravityCompensation
        {
            public bool  enabled;
            public float gravityScaleFactor;

            #region Operator Overloads

            public static implicit operator GravityCompensationPayload(GravityCompensation config)
            {
                GravityCompensationPayload payload;
                payload.enabled           = config.enabled;
                payload.gravityScaleFactor = config.gravityScaleFactor;
                return payload;
            }


            public static implicit operator GravityCompensation(GravityCompensationPayload payload)
            {
                GravityCompensation config;
                config.enabled            = payload.enabled;
                config.gravityScaleFactor = payload.gravityScaleFactor;
                return config;
            }

            #endregion
        }


        /// <summary>
        /// Public form of the torque scaling setting, converted to and from its payload field by
        /// field, as GravityCompensation is.
        /// </summary>
        public struct TorqueScaling
        {
            public bool enabled;

            #region Operator Overloads

            public static implicit operator TorqueScalingPayload(TorqueScaling config)
            {
                TorqueScalingPayload payload;
                payload.enabled = config.enabled;
                return payload;
            }


            public static implicit operator TorqueScaling(TorqueScalingPayload payload)
            {
                TorqueScaling config;
                config.enabled = payload.enabled;
                return config;
            }

            #endregion
        }


        /// <summary>
        /// Represents an instance of the Valvalix Kinematics solution for the Inverse3.
        /// </summary>
        public partial class Kinematics : I3DOFKinematics
        {
            #region Subtype Definitions

            /// <summary>
            /// Geometry of the mechanism: the pantograph link lengths and offset, plus three
            /// Denavit-Hartenberg frames (d, theta, a, alpha) chained from the base to the
            /// pantograph plane.
            /// </summary>
            [Serializable]
            internal struct Parameters
            {
                public PantographOffsets pantograph;
                public FrameOffsets      frame0;
                public FrameOffsets      frame1;
                public FrameOffsets      frameP;
            }

            #endregion

            #region Constant Declarations

            /// <summary>
            /// Public angle inputs and outputs are in degrees; all trigonometry runs in radians.
            /// </summary>
            private const double DEG_TO_RAD = Math.PI / 180.0;
            private const double RAD_TO_DEG = 180.0 / Math.PI;
            private const double HALF_PI    = Math.PI / 2.0;

            #endregion

            #region Field Declarations

            /// <summary>
            /// Held by value; the ref properties below expose its parts without copying so they can
            /// be passed by ref to the matrix helpers.
            /// </summary>
            private Parameters m_Parameters;

            #endregion

            #region Internal Methods

            /// <summary>
            /// Geometry used by every Inverse3 instance; lengths are in meters and angles in
            /// radians. ap is 0, which InverseKinematics requires, and l1 equals l2 and L1 equals
            /// L2, which its symmetric solve relies on.
            /// </summary>
            internal static Parameters DefaultParameters()
            {
                Parameters parameters = new Parameters();

                parameters.pantograph.ap = 0.0;
                parameters.pantograph.l1 = 0.14;
                parameters.pantograph.L1 = 0.165;
                parameters.pantograph.l2 = 0.14;
                parameters.pantograph.L2 = 0.165;

                parameters.frame0.a     = 0.0;
                parameters.frame0.d     = 0.18645;
                parameters.frame0.theta = 0.0;
                parameters.frame0.alpha = 0.0;

                parameters.frame1.a     = 0.0;
                parameters.frame1.d     = 0.0;
                parameters.frame1.theta = 0.0;
                parameters.frame1.alpha = HALF_PI;

                parameters.frameP.a     =  0.0;
                parameters.frameP.d     = -0.0223;
                parameters.frameP.theta = -HALF_PI;
                parameters.frameP.alpha =  0.0;

                return parameters;
            }

            #endregion

            #region Property Declarations

            /// <summary>
            /// Returns a reference, so code inside the assembly can change the geometry of this
            /// instance in place.
            /// </summary>
            internal ref Parameters parameters => ref m_Parameters;


            /// <summary>
            /// Short ref aliases so the formulas follow the math; for example ref f0.alpha passes
            /// the stored field itself to PopulateRotationMatrix.
            /// </summary>
            private ref PantographOffsets p => ref m_Parameters.pantograph; 


            private ref FrameOffsets f0 => ref m_Parameters.frame0;


            private ref FrameOffsets f1 => ref m_Parameters.frame1;


            private ref FrameOffsets fP => ref m_Parameters.frameP;

            #endregion

            #region Constructors

            /// <summary>
            /// The struct is copied into m_Parameters, so later changes to the caller's value do
            /// not reach this instance.
            /// </summary>
            internal Kinematics(in Parameters parameters)
            {
                m_Parameters = parameters;
            }

            #endregion

            #region Private Methods

            /// <summary>
            /// Guards array inputs: null gives ArgumentNullException naming the argument, and any
            /// length other than 3 gives NotSupportedException.
            /// </summary>
            private void CheckArrayLength3(in float[] array, in string name)
            {
                if(array == null)
                    throw new ArgumentNullException(name);

                if(array.Length != 3)
                    throw new NotSupportedException($"The length of the {name} array must be exactly 3. Other lengths are not supported.");
            }

            #endregion

            #region Public Methods

            /// <summary>
            /// Solve the forward kinematics problem.
            /// Calculates the cartesian position of the cursor given the angles of all three joints.
            /// </summary>
            /// <param name="angles">
            /// Array of 3 floats representing the angle of joints 1, 2, and 3 respectively.
            /// This should be given in the absolute frame (in degrees).
            /// The length of the Array must be exactly 3.
            /// </param>
            /// <returns>The cartesian position of the cursor in meters.</returns>
            public (float, float, float) ForwardKinematics(in float[] angles)
            {
                CheckArrayLength3(angles, nameof(angles));

                // Degrees to radians, e.g. 90 becomes about 1.5708. Joint 0 turns the whole frame
                // chain about the base; joints 1 and 2 drive the pantograph.
                double angle0 = angles[0] * DEG_TO_RAD,
                       angle1 = angles[1] * DEG_TO_RAD,
                       angle2 = angles[2] * DEG_TO_RAD;

                // Solve pantograph linkage
                PantographSolution pantographSolution = KinematicsUtility.Solve(p, angle1, angle2);
                (double, double, double) pBe_2 = (pantographSolution.Pee.Item1, pantographSolution.Pee.Item2, 0.0);

                // Start from the identity rotation and a zero origin; each AccumulateFrameOffset
                // appends one frame, so the order f0, f1, fP matters.
                Matrix3x3<double> dhParameters = PopulateIdentityMatrix();
                var              pBP            = (0.0, 0.0, 0.0);

                // Joint 0 enters as an extra rotation added to the first frame's theta.
                double theta0 = f0.theta + angle0;

                AccumulateFrameOffset(ref dhParameters, ref pBP, f0.d, theta0,       f0.a, f0.alpha);
                AccumulateFrameOffset(ref dhParameters, ref pBP, f1.d, f1.theta,     f1.a, f1.alpha);
                AccumulateFrameOffset(ref dhParameters, ref pBP, fP.d, fP.theta,     fP.a, fP.alpha);

                // The planar end point, with z = 0 in the pantograph plane, is rotated into base
                // coordinates and added to the plane origin, giving the cursor position in meters.
                var transformed_vec = MathUtility.TransformVector(ref dhParameters, ref pBe_2);
                pBP = MathUtility.AddVectors(ref transformed_vec, ref pBP);

                return ((float)pBP.Item1, (float)pBP.Item2, (float)pBP.Item3);
            }


            /// <summary>
            /// Allocates only when the array is null or the wrong size; a correctly sized array is
            /// reused, so the loops can call the solvers every cycle with the same buffers.
            /// </summary>
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            private void InitializeArray(ref float[] array, int length = 3)
            {
                if(array == null || array.Length != length)
                    array = new float[length];
            }


            /// <summary>
            /// Solve the inverse kinematics problem.
            /// Calculates the angle of all three joints given the cartesian position of the cursor.
            /// </summary>
            /// <param name="vector">Cartesian position of the end effector in meters.</param>
            /// <param name="angles">Passes the calculated angles in degrees.</param>
            public bool InverseKinematics(in (float, float, float) vector, ref float[] angles)
            {
                // The inverse solve needs both proximal links to share one base point; a nonzero
                // ap throws before the output array is touched.
                if(p.ap != 0.0)
                    throw new NotSupportedException($"Solving for non-inline pantograph links is not supported (PantographOffsets.ap != 0). ");

                // Output array is created or reused here, so callers may pass null.
                InitializeArray(ref angles, 3);

                // Horizontal distance from the base axis. asin(fP.d / magnitude) corrects the base
                // angle for frameP's offset: with the default d = -0.0223 and a point 0.2 m out,
                // asin(-0.1115) is about -6.4 degrees. When magnitude is below |d|, including
                // zero, asin gives NaN and the method ends up returning false.
                double magnitude      = Math.Sqrt(vector.Item1 * vector.Item1 + vector.Item2 * vector.Item2);
                double magnitude_comp = Math.Asin(fP.d / magnitude);
                double angle0         = f0.theta + Math.Atan2(vector.Item2, vector.Item1) + magnitude_comp;

                // Rebuild the full base-to-plane rotation at the chosen base angle; its transpose
                // is its inverse and maps base vectors into the pantograph plane frame.
                var      RZ_A     = PopulateRotationMatrix(ref angle0,   ref f0.alpha);
                var      RX_A     = PopulateRotationMatrix(ref f1.theta, ref f1.alpha);
                var      RXZ      = PopulateRotationMatrix(ref fP.theta, ref fP.alpha);
                var      RZ_AX    = MultiplyMatrices(ref RZ_A, ref RX_A);
                var      full_rot = MultiplyMatrices(ref RZ_AX, ref RXZ);
                var transposed = Transpose(ref full_rot);
                MathUtility.Debug.Format("RPB", ref transposed);

                (double, double, double) vectorD = (vector.Item1, vector.Item2, vector.Item3);
                // Target expressed in plane coordinates.
                var R_BE_2 = TransformVector(ref transposed, ref vectorD);
                MathUtility.Debug.Format("R_BE_P", R_BE_2);

                // Plane origin computed with the same frame chain as ForwardKinematics, then
                // mapped into the plane frame so it can be subtracted from the target.
                var dh_parameters = PopulateIdentityMatrix();
                (double, double, double) pBP = (0.0, 0.0, 0.0);
                AccumulateFrameOffset(ref dh_parameters, ref pBP, f0.d, angle0,    f0.a, f0.alpha);
                AccumulateFrameOffset(ref dh_parameters, ref pBP, f1.d, f1.theta,  f1.a, f1.alpha);
                AccumulateFrameOffset(ref dh_parameters, ref pBP, fP.d, fP.theta,  fP.a, fP.alpha);

                var R_BP_P = TransformVector(ref transposed, ref pBP);
                MathUtility.Debug.Format("R_BP_P", R_BP_P);

                // Vector from the plane origin to the target; eta is its direction and becomes the
                // mean of the two joint angles.
                var           R_PE_P   = SubtractVectors(ref R_BE_2, ref R_BP_P);
                MathUtility.Debug.Format("R_PE_P", R_PE_P);

                double eta = Math.Atan2(R_PE_P.Item2,R_PE_P.Item1);
                MathUtility.Debug.Format("ETA", eta);

                // Law of cosines for the triangle l1, L1 and distance r: cos gamma = (r^2 + l1^2 -
                // L1^2) / (2 r l1). With r = 0.2 and the defaults, (0.04 + 0.0196 - 0.027225) /
                // 0.056 is about 0.578, so gamma is about 54.7 degrees. Beyond r = l1 + L1 = 0.305
                // the cosine exceeds 1 and Acos gives NaN.
                double R_PEsq         = R_PE_P.Item1 * R_PE_P.Item1 + R_PE_P.Item2 * R_PE_P.Item2 + R_PE_P.Item3 * R_PE_P.Item3;
                double sqrtValue      = Math.Sqrt(R_PEsq);
                double gamma          = Math.Acos(-(Math.Pow(p.L1, 2) - R_PEsq - Math.Pow(p.l1, 2)) / (2.0 * sqrtValue * p.l1));
                MathUtility.Debug.Format("GAMMA", gamma);

                // The two proximal links are placed at eta plus and minus gamma; only l1 and L1
                // enter, so the second linkage is taken to have the same lengths.
                double theta1 = gamma + eta;
                double theta2 = eta - gamma;

                // Angles are written even when NaN; the return value is the only success signal.
                angles[0] = (float)(RAD_TO_DEG * angle0);
                angles[1] = (float)(RAD_TO_DEG * theta1);
                angles[2] = (float)(RAD_TO_DEG * theta2);

                return !float.IsNaN(angles[0]) && !float.IsNaN(angles[1]) && !float.IsNaN(angles[2]);
            }

            #endregion

            #region ITriAxialKinematics Implementation

            /// <summary>
            /// Solve the Jacobian of the three joints, given their current angles.
            /// Results are given in a 3x3 Matrix, arranged in Row-Major format.
            /// </summary>
            /// <param name="angles">
            /// Array of 3 floats representing the angle of joints 1, 2, and 3 respectively.
            /// This should be given in the absolute frame.
            /// The length of the Array must be exactly 3.
            /// </param>
            /// <returns>
            /// Results are given in a 3x3 Matrix, arranged in Row-Major format.
            /// </returns>
            public Matrix3x3<double> JacobianCalculation(in float[] angles)
            {
                CheckArrayLength3(angles, nameof(angles));

                double angle0 = angles[0] * DEG_TO_RAD,
                       angle1 = angles[1] * DEG_TO_RAD,
                       angle2 = angles[2] * DEG_TO_RAD;

                // Sines and cosines are computed once and handed to the pantograph solver as well.
                double cos0 = Math.Cos(angle0),
                       cos1 = Math.Cos(angle1),
                       cos2 = Math.Cos(angle2),
                       sin0 = Math.Sin(angle0),
                       sin1 = Math.Sin(angle1),
                       sin2 = Math.Sin(angle2);

                PantographSolution ps = KinematicsUtility.Solve(p, angle1, angle2, cos1, sin1, cos2, sin2);

                // Unit vectors along each distal link, from the tip of a proximal link (length l1
                // or l2 at its joint angle) to the pantograph end point; the second subtracts ap
                // from both coordinates.
                double eAp0x = (ps.Pee.Item1 - p.l1 * cos1) / p.L1,
                       eAp0y = (ps.Pee.Item2 - p.l1 * sin1) / p.L1,
                       eAp1x = (ps.Pee.Item1 - p.ap     - p.l2 * cos2) / p.L2,
                       eAp1y = (ps.Pee.Item2 - p.ap     - p.l2 * sin2) / p.L2;

                // Angles of pantograph links
                var theta0 = Math.Atan2(eAp0y, eAp0x);
                // theta0 and theta1 are the absolute directions of the two distal links.
                var theta1 = Math.Atan2(eAp1y, eAp1x);
                var ctheta0 = Math.Cos(theta0);
                var stheta0 = Math.Sin(theta0);
                var ctheta1 = Math.Cos(theta1);
                var stheta1 = Math.Sin(theta1);

                // Jacobian matrix
                var y = p.L1 * (ctheta0 * stheta1 - ctheta1 * stheta0);
                // The bracket in y is sin(theta1 - theta0) expanded, so y = L1 sin(theta1 -
                // theta0); it is zero when the distal links are collinear, and J11 and J13 then
                // divide by zero.
                var J11 = (-p.L1 * ctheta0 * stheta1 + p.L1 * ctheta1 * stheta0 - cos1 * p.l1 * stheta1 + ctheta1 * p.l1 * sin1) / y;
                var J13 = p.l2 * (cos2 * stheta1 - ctheta1 * sin2) / y;
                // These have the form of the x and y rates of l1(cos q1, sin q1) + L1(cos theta0,
                // sin theta0): dldT1 and dldT2 for joint 1 with theta0 turning at J11 + 1 per unit
                // q1, dldT4 and dldT5 for joint 2, where only theta0 turns, at J13.
                double dldT1 = -p.L1 * J11 * stheta0 - p.L1 * stheta0 - p.l1 * sin1;
                double dldT2 =  p.L1 * ctheta0 * J11 +  p.L1 * ctheta0 + cos1 * p.l1;
                double dldT4 = -p.L1 * stheta0 * J13;
                double dldT5 =  p.L1 * ctheta0 * J13;

                // Plane origin again, but with the first frame's d replaced by 0; joint 0 spins
                // about the base z axis, and its column (-y, x, 0) uses only pBO's x and y.
                Matrix3x3<double> RB_O = PopulateIdentityMatrix();
                (double, double, double) pBO = (0.0, 0.0, 0.0);
                const double d0 = 0.0;
                double rot0 = f0.theta + angle0;

                AccumulateFrameOffset(ref RB_O, ref pBO, d0,     rot0,          f0.a, f0.alpha);
                AccumulateFrameOffset(ref RB_O, ref pBO, f1.d, f1.theta,        f1.a, f1.alpha);
                AccumulateFrameOffset(ref RB_O, ref pBO, fP.d, fP.theta,        fP.a, fP.alpha);

                // Full end point in base coordinates, matching ForwardKinematics apart from the
                // dropped first d.
                var pBe_2 = (ps.Pee.Item1, ps.Pee.Item2, 0.0);
                var tempVec = TransformVector(ref RB_O, ref pBe_2);
                pBO = AddVectors(ref tempVec, ref pBO);

                // Rows are x, y, z. Column 0 is joint 0's rate, z cross position. Columns 1 and 2
                // turn the planar rates by joint 0's angle: cos0 and sin0 times the plane's second
                // coordinate horizontally, minus the first coordinate vertically. The 1 and 0
                // factors leave dldT2, dldT5, -dldT1 and -dldT4. Rates are per radian.
                return new Matrix3x3<double> {
                    [0, 0] = -pBO.Item2,
                    [0, 1] = cos0 * (1 * dldT2 + 0 * dldT1),
                    [0, 2] = cos0 * (1 * dldT5 + 0 * dldT4),
                    [1, 0] = pBO.Item1,
                    [1, 1] = sin0 * (1 * dldT2 + 0 * dldT1),
                    [1, 2] = sin0 * (1 * dldT5 + 0 * dldT4),
                    [2, 0] = 0.0,
                    [2, 1] = 0 * dldT2 - 1 * dldT1,
                    [2, 2] = 0 * dldT5 - 1 * dldT4
                };
            }


            /// <summary>
            /// Cartesian velocity = J times the angular velocities, used as given; this overload
            /// does not check the array, so fewer than 3 elements throws IndexOutOfRangeException.
            /// </summary>
            public (float, float, float) VelocityCalculation(in Matrix3x3<double> jacobian, in float[] angularVelocities)
            {
                // The in parameter is copied to a local because TransformVector takes ref, and an
                // in parameter cannot be passed by ref.
                var jcb = jacobian;
                (double, double, double) lenVels;
                var angVels = ((double)angularVelocities[0], (double)angularVelocities[1], (double)angularVelocities[2]);
                lenVels = TransformVector(ref jcb, ref angVels);

                return ((float)lenVels.Item1, (float)lenVels.Item2, (float)lenVels.Item3);
            }

            /// <summary>
            /// JacobianCalculation checks the angles array before the product is taken.
            /// </summary>
            public (float, float, float) VelocityCalculation(in float[] angles, in float[] angularVelocities)
            {
                Matrix3x3<double> jacobian = JacobianCalculation(angles);
                return VelocityCalculation(jacobian, angularVelocities);
            }

            /// <summary>
            /// Same result, also handing back J so the caller can reuse it.
            /// </summary>
            public (float, float, float) VelocityCalculation(in float[] angles, out Matrix3x3<double> jacobian, in float[] angularVelocities)
            {
                jacobian = JacobianCalculation(angles);
                return VelocityCalculation(jacobian, angularVelocities);
            }


            /// <summary>
            /// Inverse of VelocityCalculation: angular velocities = J^-1 times the cursor velocity,
            /// with J built at the given angles and both matrices returned to the caller.
            /// </summary>
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            public void AngularVelocityCalculation(
                in float[] angles, out Matrix3x3<double> jacobian, out Matrix3x3<double> inverseJacobian,
                in (float, float, float) velocity, ref float[] angularVelocities)
            {
                CheckArrayLength3(angles, nameof(angles));
                InitializeArray(ref angularVelocities, 3);

                jacobian = JacobianCalculation(angles);
                inverseJacobian = InvertMatrix(ref jacobian);
                AngularVelocityCalculation(inverseJacobian, velocity, ref angularVelocities);
            }


            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            public void AngularVelocityCalculation(
                in Matrix3x3<double> inverseJacobian,
                in (float, float, float) velocity, ref float[] angularVelocities)
            {
                // Local copy for the same ref-passing reason as in VelocityCalculation.
                var ij = inverseJacobian;
                (double, double, double) vel = (velocity.Item1, velocity.Item2, velocity.Item3);
                var angVel = TransformVector(ref ij, ref vel);
                angularVelocities[0] = (float)angVel.Item1;
                angularVelocities[1] = (float)angVel.Item2;
                angularVelocities[2] = (float)angVel.Item3;
            }


            /// <summary>
            /// Static torque mapping, torques = J^T times force, shared by all three overloads.
            /// </summary>
            public bool TorqueCalculation(in Matrix3x3<double> jacobian, in (float, float, float) force, ref float[] torques)
                => TorqueCalculationInternal(jacobian, force, ref torques);

            public bool TorqueCalculation(in float[] angles, in (float, float, float) force, ref float[] torques)
            {
                Matrix3x3<double> jacobian = JacobianCalculation(angles);
                return TorqueCalculationInternal(jacobian, force, ref torques);
            }

            public bool TorqueCalculation(in float[] angles, out Matrix3x3<double> jacobian, in (float, float, float) force, ref float[] torques)
            {
                jacobian = JacobianCalculation(angles);
                return TorqueCalculationInternal(jacobian, force, ref torques);
            }


            /// <summary>
            /// Worked case: with J the identity, force (1, 0, 2) gives torques (1, 0, 2). A NaN
            /// that reaches any component makes the result false, while the array still holds the
            /// values.
            /// </summary>
            private bool TorqueCalculationInternal(in Matrix3x3<double> jacobian, in (float, float, float) force, ref float[] torques)
            {
                InitializeArray(ref torques, 3);

                var jcb = jacobian;
                var transpose = Transpose(ref jcb);
                (double, double, double) forceD = (force.Item1, force.Item2, force.Item3);
                var results = TransformVector(ref transpose, ref forceD);
                torques[0] = (float)results.Item1;
                torques[1] = (float)results.Item2;
                torques[2] = (float)results.Item3;

                return !float.IsNaN(torques[0]) && !float.IsNaN(torques[1]) && !float.IsNaN(torques[2]);
            }

            #region I3DOFKinematics Implementation

            (float, float, float) I3DOFKinematics.ForwardKinematics(in float[] angles) => ForwardKinematics(angles);


            /// <summary>
            /// The explicit interface members forward to the public methods, so calls through
            /// I3DOFKinematics run the same code.
            /// </summary>
            bool I3DOFKinematics.InverseKinematics(in (float, float, float) vector, ref float[] angles) => InverseKinematics(vector, ref angles);


            Matrix3x3<double> I3DOFKinematics.JacobianCalculation(in float[] angles) => JacobianCalculation(angles);


            (float, float, float) I3DOFKinematics.VelocityCalculation(in Matrix3x3<double> jacobian, in float[] angularVelocities) => VelocityCalculation(jacobian, angularVelocities);


            bool I3DOFKinematics.TorqueCalculation(in Matrix3x3<double> jacobian, in (float, float, float) force, ref float[] torques) => TorqueCalculation(jacobian, force, ref torques);

            #endregion

            #endregion
        }

        #endregion

        #region Field Declarations

        /// <summary>
        /// Guards m_MessageBus only; the outer loop replaces the bus after a reconnect while public
        /// methods may be reading it.
        /// </summary>
        private          ReaderWriterLockSlim m_MessageBusMutex;
        private          Inverse3MessageBus   m_MessageBus;
        /// <summary>
        /// One instance shared by the I/O and solver loops; each copies the reference at start.
        /// </summary>
        private          Kinematics           m_Kinematics;
        /// <summary>
        /// Struct held in a field so its AsyncData parts are updated in place through ref.
        /// </summary>
        private          DataModel            m_DataModel;

        #endregion

        #region Threading Fields

        /// <summary>
        /// Hand-off queues: loop times go from the I/O loop to the monitor loop, store queues feed
        /// DataStorageLoop and solve queues feed StateSolverLoop. Each state entry carries the tick
        /// time of the device reply that produced it, kept through solving so a solved state has
        /// its source's time.
        /// </summary>
        private ConcurrentQueue<TimeSpan>                          m_LoopTimeQueue;
        private ConcurrentQueue<(DataModel.CursorState, long)>     m_CursorDataStoreQueue;
        private ConcurrentQueue<(DataModel.CursorState, long)>     m_CursorDataSolveQueue;
        private ConcurrentQueue<(DataModel.JointStates, long)>     m_JointDataStoreQueue;
        private ConcurrentQueue<(DataModel.JointStates, long)>     m_JointDataSolveQueue;

        #endregion

        #region Protected Member Implementations

        /// <summary>
        /// Reads go through the lock because the reconnect path in OuterCommunicationLoop can
        /// replace the bus while callers use it.
        /// </summary>
        public Inverse3MessageBus messageBus
        {
            get => SharedRead(in m_MessageBusMutex, ref m_MessageBus);
            protected internal set => SharedWrite(in m_MessageBusMutex, ref m_MessageBus, in value);
        }

        #endregion

        #region Constructors

        /// <summary>
        /// Fields and locks must exist before anything touches m_DataModel. A failure while
        /// connecting or querying is passed to Fault instead of escaping, and the loops are started
        /// regardless.
        /// </summary>
        public Inverse3(IEndpoint endpoint, DeviceCreationArgs args = default) : base(endpoint, args)
        {
            PerformanceUtility.ElevateProcessPriority();
            InitializeFields();

            try
            {
                // Order matters: the bus needs the connection, and InitializeState queries through
                // the bus.
                OpenConnection(out var connection);
                CreateMessageBus(connection, out var messageBus);
                InitializeState(messageBus);

                // The device id is cached in the background, so the constructor does not wait for
                // it.
                Run(t => CacheAPI.SetEndpointEntry(endpoint, HeaderCode.DEVICE_ID, deviceInfo));
            }
            catch(Exception exception)
            {
                Fault(exception);
            }

            // The try block's out variables are out of scope here, so connection and messageBus
            // resolve to the members that OpenConnection and CreateMessageBus assigned.
            // OuterCommunicationLoop opens or creates whichever it receives as null.
            StartTasks(connection, messageBus);
        }


        /// <summary>
        /// Variant for an already opened connection: the connect step is skipped and the endpoint
        /// is taken from the connection.
        /// </summary>
        public Inverse3(IConnection connection, DeviceCreationArgs args = default) : base(connection.endpoint, args)
        {
            PerformanceUtility.ElevateProcessPriority();
            InitializeFields();

            try
            {
                CreateMessageBus(connection, out var messageBus);
                InitializeState(messageBus);

                Run(t => CacheAPI.SetEndpointEntry(endpoint, HeaderCode.DEVICE_ID, deviceInfo));
            }
            catch(Exception exception)
            {
                Fault(exception);
            }

            // connection is the parameter here; messageBus is the member assigned by
            // CreateMessageBus.
            StartTasks(connection, messageBus);
        }


        /// <summary>
        /// Resolves an endpoint from a namespace and an address and delegates to the endpoint
        /// constructor.
        /// </summary>
        public Inverse3(string addressNamespace, string address) : this(ConnectionUtility.GetEndpoint(addressNamespace, address))
        {
        }


        /// <summary>
        /// The namespace is inferred from the address text.
        /// </summary>
        public Inverse3(string address) : this(ConnectionUtility.InferAddressNamespace(address), address)
        {
        }

        #endregion

        #region Properties

        #region Threading Receivers

        /// <summary>
        /// Most properties here read one field of one DataModel part through SharedRead and return
        /// a copy of whatever the loops last stored.
        /// </summary>
        public ControlType activeControlType => SharedRead(in m_DataModel.control.mutex, ref m_DataModel.control.value.controlType);


        public Kinematics kinematics => m_Kinematics;


        public (float, float, float) cursorPosition => SharedRead(in m_DataModel.cursorState.mutex, ref m_DataModel.cursorState.value.position);


        public (float, float, float) cursorVelocity => SharedRead(in m_DataModel.cursorState.mutex, ref m_DataModel.cursorState.value.velocity);


        /// <summary>
        /// Clamped before storing: 10000 becomes 8000 and 100 becomes 500. The monitor loop
        /// measures its error against this value, and the I/O loop uses it as its rate when
        /// adaptive rate is off.
        /// </summary>
        public int targetIoRate
        {
            get => SharedRead(in m_DataModel.control.mutex, ref m_DataModel.control.value.ioRate);
            set
            {
                value = Math.Min(value, MAX_CONTROL_LOOP_RATE);
                value = Math.Max(value, MIN_CONTROL_LOOP_RATE);

                SharedWrite(in m_DataModel.control.mutex, ref m_DataModel.control.value.ioRate, in value);
            }
        }


        public float temperature => SharedRead(in m_DataModel.status.mutex, ref m_DataModel.status.value.temperatureReading);


        /// <summary>
        /// Power arrives as a byte; any nonzero value counts as powered. Updated only by
        /// QueryPowerStatus.
        /// </summary>
        public bool isPowered => SharedRead(in m_DataModel.status.mutex, ref m_DataModel.status.value.powerReading) > 0;


        /// <summary>
        /// Raw device quaternion corrected by the stored calibration, calibration times reading.
        /// Right after CalibrateOrientation the calibration is the inverse of that reading, so the
        /// product is the identity for that pose.
        /// </summary>
        public (float, float, float, float) orientation
        {
            get
            {
                var calibration = SharedRead(in m_DataModel.calibration.mutex, ref m_DataModel.calibration.value.orientation);
                var status      = SharedRead(in m_DataModel.status.mutex, ref m_DataModel.status.value.orientation);
                return MathUtility.MultiplyQuaternions(ref calibration, ref status);
            }
        }


        /// <summary>
        /// Each component is read separately, so two properties read in a row can come from
        /// different samples; GetJointStates returns one consistent set with its timestamp.
        /// </summary>
        public float joint1Angle => SharedRead(in m_DataModel.jointStates.mutex, ref m_DataModel.jointStates.value.angles.Item1);


        public float joint1AngularVelocity => SharedRead(in m_DataModel.jointStates.mutex, ref m_DataModel.jointStates.value.angularVelocities.Item1);


        public float joint2Angle => SharedRead(in m_DataModel.jointStates.mutex, ref m_DataModel.jointStates.value.angles.Item2);


        public float joint2AngularVelocity => SharedRead(in m_DataModel.jointStates.mutex, ref m_DataModel.jointStates.value.angularVelocities.Item2);


        public float joint3Angle => SharedRead(in m_DataModel.jointStates.mutex, ref m_DataModel.jointStates.value.angles.Item3);


        public float joint3AngularVelocity => SharedRead(in m_DataModel.jointStates.mutex, ref m_DataModel.jointStates.value.angularVelocities.Item3);

        #endregion

        #region Threading Olds

        /// <summary>
        /// These reflect the configuration as of construction or the last Set call; no loop
        /// refreshes them.
        /// </summary>
        public Handedness handedness => SharedRead(in m_DataModel.configState.mutex, ref m_DataModel.configState.value.handedness);


        public bool gravityCompensationEnabled => SharedRead(in m_DataModel.configState.mutex, ref m_DataModel.configState.value.gravityCompensation.enabled);


        public float gravityCompensationScaleFactor => SharedRead(in m_DataModel.configState.mutex, ref m_DataModel.configState.value.gravityCompensation.gravityScaleFactor);


        public bool torqueScalingEnabled => SharedRead(in m_DataModel.configState.mutex, ref m_DataModel.configState.value.torqueScaling.enabled);

        #endregion

        #endregion

        #region Task Implementations

        /// <summary>
        /// Runs first in every constructor: the locks and queues used by the loops and public
        /// members are created here.
        /// </summary>
        private void InitializeFields()
        {
            m_Kinematics = new Kinematics(Kinematics.DefaultParameters());

            m_MessageBusMutex               = NewLock();

            m_DataModel.configState.mutex = NewLock();
            m_DataModel.calibration.mutex = NewLock();
            m_DataModel.status.mutex = NewLock();
            m_DataModel.cursorState.mutex = NewLock();
            m_DataModel.jointStates.mutex = NewLock();
            m_DataModel.control.mutex = NewLock();
            m_DataModel.performanceData.mutex = NewLock();

            m_LoopTimeQueue               = new ConcurrentQueue<TimeSpan>();
            m_CursorDataStoreQueue        = new ConcurrentQueue<(DataModel.CursorState, long)>();
            m_CursorDataSolveQueue        = new ConcurrentQueue<(DataModel.CursorState, long)>();
            m_JointDataStoreQueue         = new ConcurrentQueue<(DataModel.JointStates, long)>();
            m_JointDataSolveQueue         = new ConcurrentQueue<(DataModel.JointStates, long)>();

            // Default control: idle with zero force, queued storage and solving, I/O at 8000,
            // storage at 8000 / 4 = 2000 and solving at 240 per second, and adaptive rate on with
            // a two-sample window starting at the nominal rate.
            m_DataModel.control.value = new DataModel.Control
            {
                controlType     = ControlType.Idle,
                directStore     = false,
                directSolve     = false,
                ensureConsistency = false,
                storeRate       = DEFAULT_CONTROL_LOOP_RATE / 4,
                solveRate       = 240,
                ioRate          = DEFAULT_CONTROL_LOOP_RATE,
                adaptiveIoRate = new DataModel.AdaptiveRate
                {
                    enabled              = true,
                    maxBias              = 1.1f,
                    tolerance            = 0.001f,
                    adjustmentStrength   = 0.5f,
                    movingAverageSamples = 2,
                    adjustedTarget       = DEFAULT_CONTROL_LOOP_RATE,
                }
            };
        }


        /// <summary>
        /// Stores the new connection on the base class and returns it, so the caller's local and
        /// the member refer to the same object.
        /// </summary>
        private void OpenConnection(out IConnection connection)
        {
            SetStatus(DeviceStatus.OpeningConnection);

            this.connection = connection = endpoint.Connect();
        }


        /// <summary>
        /// Stores the new bus through the locked property and returns it as well.
        /// </summary>
        private void CreateMessageBus(IConnection connection, out Inverse3MessageBus messageBus)
        {
            SetStatus(DeviceStatus.InitializingMessageBus);

            this.messageBus = messageBus = new Inverse3MessageBus(connection.stream);
        }


        /// <summary>
        /// Steps are skipped for data already present (device info, UUIDs, name), while
        /// configuration and calibration are read every time this runs.
        /// </summary>
        private void InitializeState(Inverse3MessageBus messageBus)
        {
            if(this.deviceInfo == default)
                GetDeviceInfo(messageBus);

            if(this.deviceInfo.deviceUuid          == default || 
               this.deviceInfo.firmwareVersionUuid == default)
                GetExtendedDeviceInformation(messageBus);

            if(this.name == null)
                GetDeviceName();

            GetConfigState(messageBus);
            GetOrientationCalibration();
        }


        /// <summary>
        /// Wakes the device and keeps its reply as deviceInfo; Timeout bounds the request and
        /// honours the device token.
        /// </summary>
        private void GetDeviceInfo(Inverse3MessageBus messageBus)
        {
            SetStatus(DeviceStatus.GettingDeviceInfo);

            deviceInfo = Timeout(token, messageBus.DeviceWakeupRequest, 100);
        }


        /// <summary>
        /// Fills only the UUIDs still at default on a local copy and writes it back once at the
        /// end.
        /// </summary>
        private void GetExtendedDeviceInformation(Inverse3MessageBus messageBus)
        {
            SetStatus(DeviceStatus.GettingDeviceInfo);

            var deviceInfo = this.deviceInfo;

            if(deviceInfo.deviceUuid == default)
                deviceInfo.deviceUuid = Timeout(token, messageBus.DeviceIdExtRequest, 10).deviceId;

            if(deviceInfo.firmwareVersionUuid == default)
                deviceInfo.firmwareVersionUuid = Timeout(token, messageBus.FirmwareVersionExtRequest, 10).firmwareVersionId;

            this.deviceInfo = deviceInfo;
        }


        /// <summary>
        /// Cache first, then RestAPI; a failed or faulted lookup is swallowed and leaves name null,
        /// so construction continues without a name. A fetched name is written back to the cache in
        /// the background.
        /// </summary>
        private void GetDeviceName()
        {
            SetStatus(DeviceStatus.GettingDeviceName);

            if(CacheAPI.TryGetDeviceNameEntry(deviceInfo, out var name))
                this.name = name;
            else
            {
                var task = RestAPI.GetDeviceName(deviceInfo.deviceId);

                try
                {
                    task.Wait();

                    if (task.IsCompleted && !task.IsFaulted && !task.IsCanceled)
                    {
                        this.name = task.Result;
                        Run(t => CacheAPI.SetDeviceNameEntry(deviceInfo, this.name));
                    }
                }
                catch(Exception)
                {
                    //ignored
                }
            }
        }


        /// <summary>
        /// Written without taking the configState lock: this runs from the constructor before
        /// StartTasks starts the loops.
        /// </summary>
        private void GetConfigState(Inverse3MessageBus messageBus)
        {
            SetStatus(DeviceStatus.GettingConfigState);

            m_DataModel.configState.value.handedness = Timeout(token, messageBus.GetHandednessRequest, 10).handedness;
            // The replies convert to TorqueScaling and GravityCompensation through the implicit
            // operators defined above.
            m_DataModel.configState.value.torqueScaling = Timeout(token, messageBus.GetTorqueScalingRequest, 10);
            m_DataModel.configState.value.gravityCompensation = Timeout(token, messageBus.GetGravityCompensationRequest, 10);
        }


        /// <summary>
        /// Falls back to the identity quaternion, so orientation then equals the raw reading.
        /// </summary>
        private void GetOrientationCalibration()
        {
            SetStatus(DeviceStatus.GettingOrientationCalibration);

            if(CacheAPI.TryGetOrientationCalibrationEntry(deviceInfo, out var calibration))
                m_DataModel.calibration.value.orientation = calibration;
            else
                m_DataModel.calibration.value.orientation = MathUtility.Identity;
        }


        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private (float, float, float, float) OrientationQuery(in Inverse3MessageBus messageBus)
        {
            // The reply is reordered into an (x, y, z, w) tuple and stored with the current time;
            // called every Setup cycle and by QueryOrientation.
            var deviceOrientation = messageBus.DeviceOrientationRequest();
            var response = (deviceOrientation.orientationX, deviceOrientation.orientationY, deviceOrientation.orientationZ, deviceOrientation.orientationW);

            SharedWrite(in m_DataModel.status.mutex, ref m_DataModel.status.value.orientation, in response, ref m_DataModel.status.timestamp, DateTime.Now);
            return response;
        }


        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private void ForceControl(in Kinematics kinematics, in Inverse3MessageBus messageBus,
                                  in DataModel.Control control,
                                  in (float, float, float) cursorForce, ref float[] angles, ref float[] angularVelocities)
        {
            // One round trip: send the force, receive the end-effector state, stamp it with the
            // tick time of the reply and pass it to PushCursorState. Idle and Setup send a zero
            // force this way.
            EndEffectorForcePayload payload;
            payload.forceX = cursorForce.Item1;
            payload.forceY = cursorForce.Item2;
            payload.forceZ = cursorForce.Item3;
            var endEffectorStates = messageBus.EndEffectorForceRequest(payload);
            long ts = DateTime.Now.Ticks;

            PushCursorState(in kinematics, in control, endEffectorStates, in ts, ref angles, ref angularVelocities);
        }


        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private void PositionControl(in Kinematics kinematics, in Inverse3MessageBus messageBus,
                                     in DataModel.Control control,
                                     in (float, float, float) cursorPosition, ref float[] angles, ref float[] angularVelocities)
        {
            // Same pattern with a position target; the reply is again an end-effector state.
            EndEffectorPositionPayload payload;
            payload.positionX = cursorPosition.Item1;
            payload.positionY = cursorPosition.Item2;
            payload.positionZ = cursorPosition.Item3;
            var endEffectorStates = messageBus.EndEffectorPositionRequest(payload);
            long ts = DateTime.Now.Ticks;

            PushCursorState(in kinematics, in control, endEffectorStates, in ts, ref angles, ref angularVelocities);
        }


        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private void TorqueControl(in Kinematics kinematics, in Inverse3MessageBus messageBus,
                                   in DataModel.Control control,
                                   in (float, float, float) jointTorques, in float[] angles, in float[] angularVelocities)
        {
            // Joint-space round trip; the reply holds joint states instead of a cursor state, so
            // it goes to PushJointStates.
            JointTorquesPayload payload;
            payload.motor1Torque = jointTorques.Item1;
            payload.motor2Torque = jointTorques.Item2;
            payload.motor3Torque = jointTorques.Item3;
            var states = messageBus.JointTorquesRequest(payload);
            long ts = DateTime.Now.Ticks;

            PushJointStates(in kinematics, in control, states, in ts, in angles, in angularVelocities);
        }


        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private void AngleControl( in Kinematics kinematics, in Inverse3MessageBus messageBus,
                                   in DataModel.Control control,
                                   in (float, float, float) jointAngles, in float[] angles, in float[] angularVelocities)
        {
            // Angle targets in joint space; the reply is handled exactly as for torques.
            JointAnglesPayload payload;
            payload.motor1Angle = jointAngles.Item1;
            payload.motor2Angle = jointAngles.Item2;
            payload.motor3Angle = jointAngles.Item3;
            var states = messageBus.JointAnglesRequest(payload);
            long ts = DateTime.Now.Ticks;

            PushJointStates(in kinematics, in control, states, in ts, in angles, in angularVelocities);
        }


        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private void PushCursorState(in Kinematics kinematics, in DataModel.Control control,
                                     in EndEffectorStatePayload state, in long timestamp,
                                     ref float[] angles, ref float[] angularVelocities)
        {
            // Routes a device-reported cursor state by the pipeline flags. With directStore it is
            // published at once and joints are either solved inline (directSolve) or queued for
            // the solver. Otherwise the same sample is queued for both storage and solving and
            // published later by DataStorageLoop.
            var cursorState = new DataModel.CursorState
            {
                type     = StateType.Direct,
                position = (state.positionX, state.positionY, state.positionZ),
                velocity = (state.velocityX, state.velocityY, state.velocityZ)
            };

            if(control.directStore)
            {
                SharedWrite(in m_DataModel.cursorState.mutex, ref m_DataModel.cursorState.value, in cursorState, ref m_DataModel.cursorState.timestamp, in timestamp);

                if(control.directSolve)
                {
                    var jointStates = SolveJointStates(in kinematics, in cursorState, ref angles, ref angularVelocities);
                    SharedWrite(in m_DataModel.jointStates.mutex, ref m_DataModel.jointStates.value, in jointStates, ref m_DataModel.jointStates.timestamp, in timestamp);
                }
                else
                    m_CursorDataSolveQueue.Enqueue((cursorState, timestamp));
            }
            else
            {
                m_CursorDataStoreQueue.Enqueue((cursorState, timestamp));
                m_CursorDataSolveQueue.Enqueue((cursorState, timestamp));
            }
        }


        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private void PushJointStates(in Kinematics kinematics, in DataModel.Control control,
                                     in JointStatesPayload state, in long timestamp,
                                     in float[] angles, in float[] angularVelocities)
        {
            // Mirror of PushCursorState for joint states from the encoders.
            var jointStates = new DataModel.JointStates
            {
                type              = StateType.Direct,
                angles            = (state.encoder1Angle, state.encoder2Angle, state.encoder3Angle),
                angularVelocities = (state.encoder1Velocity, state.encoder2Velocity, state.encoder3Velocity)
            };

            // The reply is also copied into the caller's buffers, overwriting whatever an earlier
            // solve left there.
            angles[0] = state.encoder1Angle;
            angles[1] = state.encoder2Angle;
            angles[2] = state.encoder3Angle;
            angularVelocities[0] = state.encoder1Velocity;
            angularVelocities[1] = state.encoder2Velocity;
            angularVelocities[2] = state.encoder3Velocity;

            if(control.directStore)
            {
                SharedWrite(in m_DataModel.jointStates.mutex, ref m_DataModel.jointStates.value, in jointStates, ref m_DataModel.jointStates.timestamp, in timestamp);

                if(control.directSolve)
                {
                    var cursorState = SolveCursorState(in kinematics, in jointStates, in angles, in angularVelocities);
                    SharedWrite(in m_DataModel.cursorState.mutex, ref m_DataModel.cursorState.value, in cursorState, ref m_DataModel.cursorState.timestamp, in timestamp);
                }
                else
                    m_JointDataSolveQueue.Enqueue((jointStates, timestamp));
            }
            else
            {
                m_JointDataStoreQueue.Enqueue((jointStates, timestamp));
                m_JointDataSolveQueue.Enqueue((jointStates, timestamp));
            }
        }


#region Control Delegate Handling

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private (float, float, float) InvokeControlDelegate(
            in ReaderWriterLockSlim   mutex,     (float, float, float) arg0, (float, float, float) arg1,
            in ControlDelegate        controlDelegate, ref (float, float, float) storedReturnValue,
            in DateTime localControlTimestamp, ref DateTime       sharedControlTimestamp)
        {
            // The user callback runs while the control lock is held in upgradeable-read mode,
            // which excludes writers, so setters that need the write lock wait until it returns; a
            // slow callback also delays mode changes. arg0 and arg1 are copies taken at the call
            // site.
            mutex.EnterUpgradeableReadLock();
            try
            {
                var returnValue = controlDelegate(arg0, arg1);

                // The output is stored only if the control timestamp still equals the one this
                // loop last read, so no mode change happened in between; otherwise the value is
                // still returned and sent but not recorded.
                if(localControlTimestamp == sharedControlTimestamp)
                    SharedWrite(in mutex, ref storedReturnValue, in returnValue, ref sharedControlTimestamp, DateTime.Now);

                return returnValue;
            }
            finally
            {
                mutex.ExitUpgradeableReadLock();
            }
        }

#endregion

        /// <summary>
        /// Sends a wakeup when more than deviceTimeout passed since the previous call. The I/O loop
        /// starts with a default timestamp, so its first call always sends one, and so does the
        /// first cycle after a pause longer than 50 ms.
        /// </summary>
        private static void EnsureActive(in Inverse3MessageBus messageBus, ref DateTime timestamp, in TimeSpan deviceTimeout)
        {
            var now = DateTime.Now;

            if(now - timestamp > deviceTimeout)
                messageBus.DeviceWakeupRequest();

            timestamp = now;
        }


        private void StartTasks(IConnection connection, Inverse3MessageBus messageBus)
        {
            // Four long-running loops started together, each receiving the token t that Run
            // passes; only the communication loop talks to the device, while the others work on
            // queues and shared state.
            Run(t => OuterCommunicationLoop(t, connection, messageBus), default, TaskCreationOptions.LongRunning);
            Run(t => StateSolverLoop(t), default, TaskCreationOptions.LongRunning);
            Run(t => DataStorageLoop(t), default, TaskCreationOptions.LongRunning);
            Run(t => PerformanceMonitoringLoop(t), default, TaskCreationOptions.LongRunning);
        }


        private void PerformanceMonitoringLoop(CancellationToken cancellationToken)
        {
            // Reads the I/O loop's recorded durations once per monitor cycle, publishes their
            // statistics and rate, and moves adaptiveIoRate.adjustedTarget so that the measured
            // rate approaches ioRate.
            var localControlData = SharedRead(in m_DataModel.control.mutex, ref m_DataModel.control.value);
            var performanceBuffer = new Queue<float>();
            var loopDurations = new List<long>();
            float observedRateError = float.NaN;
            int targetRateAdjustment = 0;
            int adjustedIoRate = localControlData.ioRate;

            // The first argument is a rate, as the solver and storage loops show by recomputing
            // their period from it, so this loop aims for about one pass per second.
            var (coolDownTimeSpan, loopStopwatch, loopTimeSpan) = InitLoopTimer(1, 5);
            loopStopwatch.Start();

            while(true)
            {
                if(cancellationToken.IsCancellationRequested)
                {
                    loopStopwatch.Stop();
                    return;
                }

                localControlData = SharedRead(in m_DataModel.control.mutex, ref m_DataModel.control.value);

                if(localControlData.paused)
                    cancellationToken.WaitHandle.WaitOne(100);
                else
                {
                    var diffTimeSpan = BalancedWaitRestart(loopStopwatch, loopTimeSpan, coolDownTimeSpan, cancellationToken);
                    var timestamp = DateTime.Now;

                    // Only the count present now is drained, so entries arriving during the drain
                    // wait for the next cycle.
                    var bufferCount = m_LoopTimeQueue.Count;
                    for(var i = 0; i < bufferCount; i++)
                    {
                        m_LoopTimeQueue.TryDequeue(out TimeSpan ts);
                        loopDurations.Add(ts.Ticks);
                    }

                    var (min, max, average, stdDev) = CalculateStats(loopDurations, bufferCount);
                    loopDurations.Clear();

                    //Bit of a mess but the idea is that sometimes you get a big time spike because
                    //it can't sleep for less than the scheduling quanta.
                    //We should account for that by looking at how the actual number of loops measured over a longer period
                    //and then adjusting the period target in that direction.

                    float observedRate = (float)(bufferCount / diffTimeSpan.TotalSeconds);
                    // Example: 7900 recorded durations over 1.0 s gives 7900 cycles per second.
                    performanceBuffer.Enqueue(observedRate);

                    // Runs once the window reaches movingAverageSamples; one reading is dropped
                    // after each use, so with the default of 2 every cycle averages the current
                    // and the previous reading.
                    if(performanceBuffer.Count == localControlData.adaptiveIoRate.movingAverageSamples)
                    {
                        float newRateReading = 0.0f;
                        foreach(var reading in performanceBuffer)
                            newRateReading += reading;
                        newRateReading /= localControlData.adaptiveIoRate.movingAverageSamples;

                        // Relative error against ioRate, e.g. an average of 7850 against 8000
                        // gives -0.01875.
                        observedRateError = (newRateReading - localControlData.ioRate) / localControlData.ioRate;

                        if(Math.Abs(observedRateError) > localControlData.adaptiveIoRate.tolerance)
                        {
                            // Shrink the error by the tolerance band: -0.01875 + 0.001 = -0.01775.
                            // The adjustment is error times ioRate times -strength = -0.01775 x
                            // 8000 x -0.5 = 71, so a loop running slow raises its target.
                            observedRateError -= Math.Sign(observedRateError) * localControlData.adaptiveIoRate.tolerance;

                            targetRateAdjustment = (int)(observedRateError * localControlData.ioRate *
                                                         -localControlData.adaptiveIoRate.adjustmentStrength);

                            //These bounds might cause instability as minute differences between it
                            //being on one iteration and off/on the next should be halved to put it itself back in bounds,
                            //but it can't tell and continues onto new target which are out of bounds.
                            targetRateAdjustment = Math.Max(localControlData.ioRate - adjustedIoRate, targetRateAdjustment);
                            // Together with the Max above this keeps adjustedIoRate between ioRate
                            // and ioRate x maxBias, for maxBias of at least 1. From 8000 with
                            // maxBias 1.1 the allowed step lies between 0 and 800, so 71 passes
                            // and the target becomes 8071.
                            targetRateAdjustment = Math.Min((int)(localControlData.ioRate * localControlData.adaptiveIoRate.maxBias) - adjustedIoRate, targetRateAdjustment);

                            adjustedIoRate += targetRateAdjustment;

                            // Only the corrected target is written; the I/O loop uses it while
                            // adaptive rate is enabled.
                            SharedWrite(in m_DataModel.control.mutex,
                                        ref m_DataModel.control.value.adaptiveIoRate.adjustedTarget, in adjustedIoRate,
                                        ref m_DataModel.control.timestamp, DateTime.Now);
                        }
                        else
                            targetRateAdjustment = 0;

                        performanceBuffer.Dequeue();
                    }

                    // Published on every monitor cycle, including before the window first fills.
                    var performanceData = new PerformanceData
                    {
                        loopDurationStatistics = new Statistics { min = min, max = max, average = average, standardDeviation = stdDev },
                        observedRate = bufferCount,
                        observedRateError = observedRateError,
                        targetRateAdjustment = targetRateAdjustment,
                        adjustedTargetRate = adjustedIoRate,
                    };

                    // Stamped with the time the cycle's wait ended, before the queue was drained.
                    SharedWrite(in m_DataModel.performanceData.mutex, ref m_DataModel.performanceData.value, in performanceData,
                                ref m_DataModel.performanceData.timestamp, timestamp.Ticks);
                }
            }
        }


        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static DataModel.CursorState SolveCursorState(in Kinematics kinematics, in DataModel.JointStates jointStates,
    in float[] angles, in float[] angularVelocities)
        {
            // The buffers are filled from the joint states; before this they held the solver loop's last inverse solve.
            (angles[0], angles[1], angles[2]) = jointStates.angles;
            (angularVelocities[0], angularVelocities[1], angularVelocities[2]) = jointStates.angularVelocities;
            // Forward direction from angles in degrees; results are marked Solved with no success
            // check, so NaN from the kinematics passes through.
            var position     = kinematics.ForwardKinematics(angles);
            var velocity     = kinematics.VelocityCalculation(angles, angularVelocities);
            return new DataModel.CursorState
            {
                type     = StateType.Solved,
                position = position,
                velocity = velocity
            };
        }


        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static DataModel.JointStates SolveJointStates(in Kinematics kinematics, in DataModel.CursorState cursorState,
            ref float[] angles, ref float[] angularVelocities)
        {
            // Inverse direction: position gives angles, then the inverse Jacobian maps the cursor
            // velocity to angular velocities. A failed solve skips the velocity step and yields
            // FailedToSolve with NaN in every field.
            var solved = kinematics.InverseKinematics(cursorState.position, ref angles);

            if(solved)
            {
                kinematics.AngularVelocityCalculation(in angles, out _, out _, in cursorState.velocity, ref angularVelocities);
                return new DataModel.JointStates
                {
                    type       = StateType.Solved,
                    angles     = (angles[0], angles[1], angles[2]),
                    angularVelocities = (angularVelocities[0], angularVelocities[1], angularVelocities[2])
                };
            }
            else
            {
                return new DataModel.JointStates
                {
                    type       = StateType.FailedToSolve,
                    angles     = (float.NaN, float.NaN, float.NaN),
                    angularVelocities = (float.NaN, float.NaN, float.NaN)
                };
            }
        }


        private void StateSolverLoop(CancellationToken cancellationToken)
        {
            // Converts states between cursor and joint space at solveRate, 240 per second by
            // default; how results are published depends on directStore.
            var (localControlData, localControlTimestamp) = SharedRead(in m_DataModel.control.mutex, ref m_DataModel.control.value, ref m_DataModel.control.timestamp);
            var angles          = new float[3];
            var angularVelocities = new float[3];

            var (coolDownTimeSpan, loopStopwatch, loopTimeSpan) = InitLoopTimer(localControlData.solveRate, 1);
            loopStopwatch.Start();
            // The buffers and kinematics reference belong to this thread and are reused for every
            // solve here.
            var kinematics = m_Kinematics;

            while(true)
            {
                if(cancellationToken.IsCancellationRequested)
                {
                    loopStopwatch.Stop();
                    return;
                }

                // Period recomputed when the control changed: 10,000,000 / 240 = 41,666 ticks,
                // about 4.2 ms.
                if(SharedReadDiff(in m_DataModel.control.mutex, ref m_DataModel.control.value, ref m_DataModel.control.timestamp, in localControlTimestamp, out localControlData))
                    loopTimeSpan = TimeSpan.FromTicks(TimeSpan.TicksPerSecond / localControlData.solveRate);

                if(localControlData.paused)
                    cancellationToken.WaitHandle.WaitOne(100);
                else
                {
                    // With directStore the I/O loop already published the direct state, so only
                    // the solved counterpart is written here, stamped with its source sample's
                    // time.
                    if(localControlData.directStore)
                    {
                        // Only the single item TryConsumeAll yields is solved in this branch.
                        if(TryConsumeAll(m_CursorDataSolveQueue, out var cursorData))
                        {
                            var jointStates = SolveJointStates(in kinematics, in cursorData.Item1, ref angles, ref angularVelocities);
                            SharedWrite(in m_DataModel.jointStates.mutex, ref m_DataModel.jointStates.value, in jointStates, ref m_DataModel.jointStates.timestamp, cursorData.Item2);
                        }

                        if(TryConsumeAll(m_JointDataSolveQueue, out var jointData))
                        {
                            var cursorState = SolveCursorState(in kinematics, in jointData.Item1, in angles, in angularVelocities);
                            SharedWrite(in m_DataModel.cursorState.mutex, ref m_DataModel.cursorState.value, in cursorState, ref m_DataModel.cursorState.timestamp, jointData.Item2);
                        }
                    }
                    else
                    {
                        // Queued mode: every pending sample is solved in order and the result goes
                        // to the opposite store queue, where DataStorageLoop publishes it beside
                        // the direct state.
                        while(m_CursorDataSolveQueue.TryDequeue(out (DataModel.CursorState, long) cursorData))
                        {
                            var jointStates = SolveJointStates(in kinematics, in cursorData.Item1, ref angles, ref angularVelocities);
                            m_JointDataStoreQueue.Enqueue((jointStates, cursorData.Item2));
                        }

                        while(m_JointDataSolveQueue.TryDequeue(out (DataModel.JointStates, long) jointData))
                        {
                            var cursorState = SolveCursorState(in kinematics, in jointData.Item1, in angles, in angularVelocities);
                            m_CursorDataStoreQueue.Enqueue((cursorState, jointData.Item2));
                        }
                    }

                    // The wait follows the work; while paused the 100 ms sleep takes its place.
                    _ = BalancedWaitRestart(loopStopwatch, loopTimeSpan, coolDownTimeSpan, cancellationToken);
                }
            }
        }


        private void DataStorageLoop(CancellationToken cancellationToken)
        {
            // Publishes queued states at storeRate, 2000 per second by default, when directStore
            // is off; with directStore on it only keeps its timing.
            PerformanceUtility.ElevateThreadPriority();

            var (localControlData, localControlTimestamp) = SharedRead(in m_DataModel.control.mutex, ref m_DataModel.control.value, ref m_DataModel.control.timestamp);

            var (coolDownTimeSpan, loopStopwatch, loopTimeSpan) = InitLoopTimer(localControlData.storeRate, 1);
            loopStopwatch.Start();

            while(true)
            {
                if(cancellationToken.IsCancellationRequested)
                {
                    loopStopwatch.Stop();
                    return;
                }

                if(SharedReadDiff(in m_DataModel.control.mutex, ref m_DataModel.control.value, ref m_DataModel.control.timestamp, in localControlTimestamp, out localControlData))
                    loopTimeSpan = TimeSpan.FromTicks(TimeSpan.TicksPerSecond / localControlData.storeRate);

                if(localControlData.paused)
                    cancellationToken.WaitHandle.WaitOne(100);
                else
                {
                    _ = BalancedWaitRestart(loopStopwatch, loopTimeSpan, coolDownTimeSpan, cancellationToken);

                    // Nothing to publish: the I/O and solver loops wrote the states themselves.
                    if(localControlData.directStore)
                    {
                        continue;
                    }
                    else if(localControlData.ensureConsistency)
                    {
                        // Pairs the oldest joint state with the oldest cursor state and writes
                        // both under both locks at once. In a cursor mode the cursor queue holds
                        // device samples and the joint queue their solved results in the same
                        // order, so each pair shares one sample; a pair is taken only when both
                        // queues have an entry.
                        while(m_JointDataStoreQueue.Count > 0 && m_CursorDataStoreQueue.Count > 0)
                        {
                            m_JointDataStoreQueue.TryDequeue(out var jointData);
                            m_CursorDataStoreQueue.TryDequeue(out var cursorData);

                            SharedSimultaneousWrite(in m_DataModel.cursorState.mutex, ref m_DataModel.cursorState.value, in cursorData.Item1, ref m_DataModel.cursorState.timestamp, cursorData.Item2,
                                                    in m_DataModel.jointStates.mutex, ref m_DataModel.jointStates.value, in jointData.Item1, ref m_DataModel.jointStates.timestamp, jointData.Item2);
                        }
                    }
                    else
                    {
                        // The two queues are drained independently here, so the published cursor
                        // and joint states can come from different samples.
                        ConsumeAndWriteLatest(m_CursorDataStoreQueue, m_DataModel.cursorState.mutex, ref m_DataModel.cursorState.value, ref m_DataModel.cursorState.timestamp);
                        ConsumeAndWriteLatest(m_JointDataStoreQueue, m_DataModel.jointStates.mutex, ref m_DataModel.jointStates.value, ref m_DataModel.jointStates.timestamp);
                    }
                }
            }
        }


        private void OuterCommunicationLoop(CancellationToken cancellationToken, IConnection connection, Inverse3MessageBus messageBus)
        {
            // Reconnect loop around InnerCommunicationLoop: opens whatever is missing, runs the
            // inner loop until it returns or throws, then disposes the connection and clears both
            // locals so the next pass starts fresh.
            PerformanceUtility.ElevateThreadPriority();

            while(true)
            {
                // Cancellation ends the task with OperationCanceledException rather than a plain
                // return.
                cancellationToken.ThrowIfCancellationRequested();

                try
                {
                    if(connection == null) 
                        OpenConnection(out connection);

                    if(messageBus == null)
                        CreateMessageBus(connection, out messageBus);

                    SetStatus(DeviceStatus.Active);
                    InnerCommunicationLoop(cancellationToken, messageBus);
                }
                catch(Exception exception)
                {
                    // Errors go to Fault and the loop retries, unless the status has moved to
                    // Disposing or Disposed.
                    Fault(exception);
                }
                finally
                {
                    // Also runs after a normal return, including cancellation of the inner loop,
                    // so the link is closed in every case.
                    connection?.Dispose();
                    connection = null;
                    messageBus = null;
                }

                if(status == DeviceStatus.Disposing || status == DeviceStatus.Disposed)
                    return;

                // Will spam and peg the device unless it has some time to attempt to clear whatever state it has buffered.
                cancellationToken.ThrowIfCancellationRequested();
                cancellationToken.WaitHandle.WaitOne(200);
            }
        }

        #endregion

        #region Public Serial Accessor Methods

        public void BeginIdle()
        {
            lock(disposedMutex)
            {
                ThrowIfDisposed();

                // Switches to zero-force commands; the control timestamp given to WithWriteLock is
                // what the loops compare to notice the change.
                WithWriteLock(in m_DataModel.control.mutex, () =>
                {
                    m_DataModel.control.value.controlType = ControlType.Idle;
                }, ref m_DataModel.control.timestamp);
            }
        }


        public void BeginHold()
        {
            lock(disposedMutex)
            {
                ThrowIfDisposed();

                // Reads the current position by sending a zero force and makes it the position
                // target, so the cursor stays where it is; done inside the control write lock so
                // the target and IdleHold appear together.
                WithWriteLock(in m_DataModel.control.mutex, () =>
                {
                    var endEffectorState = messageBus.EndEffectorForceRequest(default);
                    var position = (endEffectorState.positionX, endEffectorState.positionY, endEffectorState.positionZ);
                    m_DataModel.control.value.idleHoldPosition = position;
                    m_DataModel.control.value.controlType = ControlType.IdleHold;
                }, ref m_DataModel.control.timestamp);
            }
        }


        public void BeginSetup()
        {
            lock(disposedMutex)
            {
                ThrowIfDisposed();

                // Setup also sends zero force but queries orientation every I/O cycle, keeping
                // status.orientation current for CalibrateOrientation.
                WithWriteLock(in m_DataModel.control.mutex, () =>
                {
                    m_DataModel.control.value.controlType = ControlType.Setup;
                }, ref m_DataModel.control.timestamp);
            }
        }
        
        #endregion

        #region Inner Communication Loop

        private void InnerCommunicationLoop(CancellationToken cancellationToken, Inverse3MessageBus messageBus)
        {
            // Hot loop: each period it refreshes the control copy when changed, wakes the device
            // when needed, sends the mode's command and records the cycle's work time.
            var (localConfigData, localConfigTimestamp) = SharedRead(in m_DataModel.control.mutex, ref m_DataModel.control.value, ref m_DataModel.control.timestamp);

            float[] angles = new float[3];
            float[] angularVelocities = new float[3];

            var loopStopwatch = new Stopwatch();

            // First period: 10,000,000 / 8000 = 1250 ticks, minus one tick = 1249.
            var loopTimeSpan = TimeSpan.FromTicks(TimeSpan.TicksPerSecond / localConfigData.ioRate);
            loopTimeSpan -= TimeSpan.FromTicks(1);

            // Wakeup before the first command; EnsureActive sends another on its first call
            // because deviceTimestamp starts at default.
            messageBus.DeviceWakeupRequest();
            loopStopwatch.Start();

            var kinematics = m_Kinematics;

            DateTime deviceTimestamp = default;
            // Gaps between commands longer than 50 ms trigger a new wakeup.
            var deviceTimeout = TimeSpan.FromMilliseconds(50);

            while(true)
            {
                if(cancellationToken.IsCancellationRequested)
                {
                    loopStopwatch.Stop();
                    return;
                }

                // Recomputed on change from adjustedTarget when adaptive rate is on, else from
                // ioRate; 8071 gives 10,000,000 / 8071 = 1239 ticks by integer division.
                if(SharedReadDiff(in m_DataModel.control.mutex, ref m_DataModel.control.value, ref m_DataModel.control.timestamp, in localConfigTimestamp, out localConfigData))
                    loopTimeSpan = TimeSpan.FromTicks( TimeSpan.TicksPerSecond / ( localConfigData.adaptiveIoRate.enabled ? localConfigData.adaptiveIoRate.adjustedTarget : localConfigData.ioRate ) );

                // Paused: no device traffic and no loop time recorded; the check repeats every 100
                // ms or sooner on cancellation.
                if(localConfigData.paused)
                    cancellationToken.WaitHandle.WaitOne(100);
                else
                {
                    EnsureActive(in messageBus, ref deviceTimestamp, in deviceTimeout);

                    switch(localConfigData.controlType)
                    {
                        // Zero force each cycle; the reply still refreshes the cursor state.
                        case ControlType.Idle:
                        {
                            ForceControl(in kinematics, in messageBus, in localConfigData, default, ref angles, ref angularVelocities);
                            break;
                        }
                        // Holds the position captured by BeginHold.
                        case ControlType.IdleHold:
                        {
                            PositionControl(in kinematics, in messageBus, in localConfigData, in localConfigData.idleHoldPosition, ref angles, ref angularVelocities);
                            break;
                        }
                        // Zero force plus an orientation read; two round trips make these cycles
                        // longer.
                        case ControlType.Setup:
                        {
                            ForceControl(in kinematics, in messageBus, in localConfigData, default, ref angles, ref angularVelocities);
                            OrientationQuery(in messageBus);
                            break;
                        }

                        #region Cartesian Space Cases

                        // Constant force set by SetCursorForce.
                        case ControlType.CursorForce:
                        {
                            ForceControl(in kinematics, in messageBus, in localConfigData, localConfigData.cursorParams.force, ref angles, ref angularVelocities);
                            break;
                        }

                        // The callback gets the last stored cursor position and velocity, direct
                        // or solved, and its return value is the force sent this cycle.
                        case ControlType.CursorForceDelegate:
                        {
                            var controlDelegate = InvokeControlDelegate(
                                                                        in m_DataModel.control.mutex, m_DataModel.cursorState.value.position, m_DataModel.cursorState.value.velocity,
                                                                        in localConfigData.cursorParams.forceDelegate, ref m_DataModel.control.value.cursorParams.forceDelegateOutput,
                                                                        in localConfigTimestamp, ref m_DataModel.control.timestamp);

                            ForceControl(in kinematics, in messageBus, in localConfigData, in controlDelegate, ref angles, ref angularVelocities);
                            break;
                        }

                        // Same, through the wrapper built by the generic BeginCursorForceControl,
                        // which reads the current args first.
                        case ControlType.CursorForceDelegateWithArgs:
                        {
                            var controlDelegate = InvokeControlDelegate(
                                                                        in m_DataModel.control.mutex, m_DataModel.cursorState.value.position, m_DataModel.cursorState.value.velocity,
                                                                        in localConfigData.cursorParams.forceDelegateWithArgs, ref m_DataModel.control.value.cursorParams.forceDelegateWithArgsOutput,
                                                                        in localConfigTimestamp, ref m_DataModel.control.timestamp);

                            ForceControl(in kinematics, in messageBus, in localConfigData, in controlDelegate, ref angles, ref angularVelocities);
                            break;
                        }

                        case ControlType.CursorPosition:
                        {
                            PositionControl(in kinematics, in messageBus, in localConfigData, in localConfigData.cursorParams.position, ref angles, ref angularVelocities);
                            break;
                        }

                        // The callback's result becomes the position target for this cycle.
                        case ControlType.CursorPositionDelegate:
                        {
                            var controlDelegate = InvokeControlDelegate(
                                                                        in m_DataModel.control.mutex, m_DataModel.cursorState.value.position, m_DataModel.cursorState.value.velocity,
                                                                        in localConfigData.cursorParams.positionDelegate, ref m_DataModel.control.value.cursorParams.positionDelegateOutput,
                                                                        in localConfigTimestamp, ref m_DataModel.control.timestamp);

                            PositionControl(in kinematics, in messageBus, in localConfigData, in controlDelegate, ref angles, ref angularVelocities);
                            break;
                        }

                        case ControlType.CursorPositionDelegateWithArgs:
                        {
                            var controlDelegate = InvokeControlDelegate(
                                                                        in m_DataModel.control.mutex, m_DataModel.cursorState.value.position, m_DataModel.cursorState.value.velocity,
                                                                        in localConfigData.cursorParams.positionDelegateWithArgs, ref m_DataModel.control.value.cursorParams.positionDelegateWithArgsOutput,
                                                                        in localConfigTimestamp, ref m_DataModel.control.timestamp);

                            PositionControl(in kinematics, in messageBus, in localConfigData, in controlDelegate, ref angles, ref angularVelocities);
                            break;
                        }

                        #endregion

                        #region Joint Space Cases

                        // Joint modes pass the loop's angle buffers, which PushJointStates
                        // overwrites with the reply.
                        case ControlType.JointTorques:
                        {
                            TorqueControl(in kinematics, in messageBus, in localConfigData, in localConfigData.jointParams.torques, in angles, in angularVelocities);
                            break;
                        }

                        // Joint callbacks receive the last stored joint angles and angular
                        // velocities.
                        case ControlType.JointTorquesDelegate:
                        {
                            var controlDelegate = InvokeControlDelegate(
                                                                        in m_DataModel.control.mutex, m_DataModel.jointStates.value.angles, m_DataModel.jointStates.value.angularVelocities,
                                                                        in localConfigData.jointParams.torquesDelegate, ref m_DataModel.control.value.jointParams.torquesDelegateOutput,
                                                                        in localConfigTimestamp, ref m_DataModel.control.timestamp);

                            TorqueControl(in kinematics, in messageBus, in localConfigData, in controlDelegate, angles, angularVelocities);
                            break;
                        }

                        case ControlType.JointTorquesDelegateWithArgs:
                        {
                            var controlDelegate = InvokeControlDelegate(
                                                                        in m_DataModel.control.mutex, m_DataModel.jointStates.value.angles, m_DataModel.jointStates.value.angularVelocities,
                                                                        in localConfigData.jointParams.torquesDelegateWithArgs, ref m_DataModel.control.value.jointParams.torquesDelegateWithArgsOutput,
                                                                        in localConfigTimestamp, ref m_DataModel.control.timestamp);

                            TorqueControl(in kinematics, in messageBus, in localConfigData, in controlDelegate, in angles, in angularVelocities);
                            break;
                        }

                        case ControlType.JointAngles:
                        {
                            AngleControl(in kinematics, in messageBus, in localConfigData, in localConfigData.jointParams.angles, in angles, in angularVelocities);
                            break;
                        }

                        case ControlType.JointAnglesDelegate:
                        {
                            var controlDelegate = InvokeControlDelegate(
                                                                        in m_DataModel.control.mutex, m_DataModel.jointStates.value.angles, m_DataModel.jointStates.value.angularVelocities,
                                                                        in localConfigData.jointParams.anglesDelegate, ref m_DataModel.control.value.jointParams.anglesDelegateOutput,
                                                                        in localConfigTimestamp, ref m_DataModel.control.timestamp);

                            AngleControl(in kinematics, in messageBus, in localConfigData, in controlDelegate, in angles, in angularVelocities);
                            break;
                        }

                        case ControlType.JointAnglesDelegateWithArgs:
                        {
                            var controlDelegate = InvokeControlDelegate(
                                                                        in m_DataModel.control.mutex, m_DataModel.jointStates.value.angles, m_DataModel.jointStates.value.angularVelocities,
                                                                        in localConfigData.jointParams.anglesDelegateWithArgs, ref m_DataModel.control.value.jointParams.anglesDelegateWithArgsOutput,
                                                                        in localConfigTimestamp, ref m_DataModel.control.timestamp);

                            AngleControl(in kinematics, in messageBus, in localConfigData, in controlDelegate, in angles, in angularVelocities);
                            break;
                        }

                        #endregion
                    }

                    // The recorded time is the work part of the cycle, taken before
                    // BusyWaitRestart runs; the monitor counts these entries to get the rate.
                    m_LoopTimeQueue.Enqueue(loopStopwatch.Elapsed);
                    Async.BusyWaitRestart(loopStopwatch, loopTimeSpan);
                    // Restart so the next cycle's measurement begins here.
                    loopStopwatch.Restart();
                }
            }
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Interrupts the internal control tasks while preserving the general connection state.
        /// </summary>
        public void PauseControlTasks()
        {
            // All four loops read this flag on each pass and then idle in 100 ms waits; the
            // connection stays open, but the loops send nothing until ResumeControlTasks.
            SharedWrite(in m_DataModel.control.mutex, ref m_DataModel.control.value.paused, true, ref m_DataModel.control.timestamp, DateTime.Now);
        }


        /// <summary>
        /// Resume the internal control tasks after an intentional interruption.
        /// </summary>
        public void ResumeControlTasks()
        {
            // On the first cycle after resuming, EnsureActive sends a wakeup if the pause lasted
            // longer than 50 ms.
            SharedWrite(in m_DataModel.control.mutex, ref m_DataModel.control.value.paused, false, ref m_DataModel.control.timestamp, DateTime.Now);
        }


        public PerformanceData GetIoLoopPerformanceData()
        {
            return SharedRead(in m_DataModel.performanceData.mutex, ref m_DataModel.performanceData.value);
        }


        public void EnableAdaptiveIoRate()
        {
            // The monitor keeps computing adjustedTarget either way; this flag only decides
            // whether the I/O loop uses it or ioRate.
            SharedWrite(in m_DataModel.control.mutex, ref m_DataModel.control.value.adaptiveIoRate.enabled, true, ref m_DataModel.control.timestamp, DateTime.Now);
        }


        public void DisableAdaptiveIoRate()
        {
            SharedWrite(in m_DataModel.control.mutex, ref m_DataModel.control.value.adaptiveIoRate.enabled, false, ref m_DataModel.control.timestamp, DateTime.Now);
        }


        public ((float, float, float) position, (float, float, float) velocity) GetCursorState(out DateTime timestamp)
        {
            // Position, velocity and timestamp come from one locked read, so they belong to the
            // same stored sample.
            var (localCursorData, localCursorTimestamp) = SharedRead(in m_DataModel.cursorState.mutex, ref m_DataModel.cursorState.value, ref m_DataModel.cursorState.timestamp);
            timestamp = localCursorTimestamp;
            return (localCursorData.position, localCursorData.velocity);
        }


        public ((float, float, float) angles, (float, float, float) angularVelocities) GetJointStates(out DateTime timestamp)
        {
            var (localJointData, localJointTimestamp) = SharedRead(in m_DataModel.jointStates.mutex, ref m_DataModel.jointStates.value, ref m_DataModel.jointStates.timestamp);
            timestamp = localJointTimestamp;
            return (localJointData.angles, localJointData.angularVelocities);
        }


        public (float, float, float, float) GetOrientationCalibration(out DateTime timestamp)
        {
            var (localCalibrationData, localCalibrationTimestamp) = SharedRead(in m_DataModel.calibration.mutex, ref m_DataModel.calibration.value.orientation, ref m_DataModel.calibration.timestamp);
            timestamp = localCalibrationTimestamp;
            return localCalibrationData;
        }


        /// <summary>
        /// Calibrates the devices orientation calculations to equate its current reading as the rest position. 
        /// </summary>
        public void CalibrateOrientation()
        {
            lock(disposedMutex)
            {
                ThrowIfDisposed();

                // Status is read-locked and calibration write-locked for the whole step. The
                // stored inverse makes orientation report identity for the last reading, which is
                // only as fresh as the last QueryOrientation call or Setup cycle.
                m_DataModel.status.mutex.EnterReadLock();
                m_DataModel.calibration.mutex.EnterWriteLock();
                try
                {
                    var calibration = MathUtility.InverseQuaternion(ref m_DataModel.status.value.orientation);
                    m_DataModel.calibration.value.orientation = calibration;

                    // The new calibration is cached in the background for this device.
                    Run(t => CacheAPI.SetOrientationCalibrationEntry(deviceInfo, calibration));
                }
                finally
                {
                    m_DataModel.status.mutex.ExitReadLock();
                    m_DataModel.calibration.mutex.ExitWriteLock();
                }
            }
        }


        /// <summary>
        /// Returns a boolean indicating if the API has detected if the device is powered or not.
        /// Note: Query should be actively executed on a regular cycle to satisfy this functionality. Intended for a service process. 
        /// </summary>
        /// <returns>Power status.</returns>
        public bool QueryPowerStatus()
        {
            lock(disposedMutex)
            {
                ThrowIfDisposed();

                try
                {
                    // On error the exception goes to Fault and false is returned, the same as an
                    // unpowered reading.
                    var response = messageBus.DevicePowerRequest();
                    SharedWrite(in m_DataModel.status.mutex, ref m_DataModel.status.value.powerReading, in response.powerStatus, ref m_DataModel.status.timestamp, DateTime.Now);

                    return response.powerStatus > 0;
                }
                catch(Exception exception)
                {
                    Fault(exception);
                    return false;
                }
            }
        }


        /// <summary>
        /// Returns the device's current onboard temperature in degrees Celsius.
        /// </summary>
        /// <returns>Device temperature in degrees Celsius.</returns>
        public float QueryTemperature()
        {
            lock(disposedMutex)
            {
                ThrowIfDisposed();

                try
                {
                    // On error 0 is returned, which callers cannot tell from a real reading of 0.
                    var response = messageBus.DeviceTemperatureRequest();
                    SharedWrite(in m_DataModel.status.mutex, ref m_DataModel.status.value.temperatureReading, in response.temperature, ref m_DataModel.status.timestamp, DateTime.Now);

                    return response.temperature;
                }
                catch(Exception exception)
                {
                    Fault(exception);
                    return 0;
                }
            }
        }


        /// <summary>
        /// Returns a ValueTuple of floats representing the amperage draw of each motor respectively
        /// </summary>
        /// <returns>Motor amperage draws.</returns>
        public (float, float, float) QueryMotorCurrents()
        {
            lock(disposedMutex)
            {
                ThrowIfDisposed();

                try
                {
                    // (0, 0, 0) is returned on error.
                    var response = messageBus.MotorCurrentsRequest();
                    var currents = (response.motor1Current, response.motor2Current, response.motor3Current);
                    SharedWrite(in m_DataModel.status.mutex, ref m_DataModel.status.value.currentSensorReadings, in currents, ref m_DataModel.status.timestamp, DateTime.Now);

                    return currents;
                }
                catch(Exception exception)
                {
                    Fault(exception);
                    return default;
                }
            }
        }


        /// <summary>
        /// Returns a ValueTuple containing the device's current orientation on its X, Y, and Z axes, in quaternions.
        /// </summary>
        /// <returns>IMU reading for device orientation</returns>
        public (float, float, float, float) QueryOrientation()
        {
            lock(disposedMutex)
            {
                ThrowIfDisposed();

                try
                {
                    // Goes through OrientationQuery, so status.orientation is updated too; the
                    // default tuple is returned on error.
                    return OrientationQuery(messageBus);
                }
                catch(Exception exception)
                {
                    Fault(exception);
                    return default;
                }
            }
        }



        /// <summary>
        /// Sets the device's gravity compensation feature to enabled or disabled.
        /// </summary>
        /// <param name="gravityCompensation">A new configuration structure to be applied to the device.</param>
        /// <returns>Current configuration structure of the device.</returns>
        public GravityCompensation SetGravityCompensation(GravityCompensation gravityCompensation)
        {
            lock(disposedMutex)
            {
                ThrowIfDisposed();

                try
                {
                    // The device's reply, not the requested value, is stored and returned; on
                    // error the default struct is returned and nothing is stored.
                    gravityCompensation = messageBus.SetGravityCompensationRequest(gravityCompensation);

                    SharedWrite(in m_DataModel.configState.mutex, ref m_DataModel.configState.value.gravityCompensation, in gravityCompensation, ref m_DataModel.configState.timestamp, DateTime.Now);
                    return gravityCompensation;
                }
                catch(Exception exception)
                {
                    Fault(exception);
                    return default;
                }
            }
        }


        /// <summary>
        /// Sets the device's mechanical compliance feature to enabled or disabled.
        /// </summary>
        /// <param name="torqueScaling">A new configuration structure to be applied to the device.</param>
        /// <returns>Current configuration structure of the device.</returns>
        public TorqueScaling SetTorqueScaling(TorqueScaling torqueScaling)
        {
            lock(disposedMutex)
            {
                ThrowIfDisposed();

                try
                {
                    // As with gravity compensation, the echoed value is what gets stored and
                    // returned.
                    torqueScaling = messageBus.SetTorqueScalingRequest(torqueScaling);

                    SharedWrite(in m_DataModel.configState.mutex, ref m_DataModel.configState.value.torqueScaling, in torqueScaling, ref m_DataModel.configState.timestamp, DateTime.Now);
                    return torqueScaling;
                }
                catch(Exception exception)
                {
                    Fault(exception);
                    return default;
                }
            }
        }


        /// <summary>
        /// Sets the device's handedness of operation.
        /// </summary>
        /// <param name="handedness">A new Handedness value to be applied to the device.</param>
        /// <returns>Current Handedness value of the device.</returns>
        public Handedness SetHandedness(Handedness handedness)
        {
            lock (disposedMutex)
            {
                ThrowIfDisposed();

                try
                {
                    var payload = new DeviceHandednessPayload
                    {
                        handedness = handedness
                    };
                    // The handedness stored is the one the device reports back.
                    var response = messageBus.SetHandednessRequest(payload);

                    SharedWrite(in m_DataModel.configState.mutex, ref m_DataModel.configState.value.handedness, in response.handedness, ref m_DataModel.configState.timestamp, DateTime.Now);
                    return response.handedness;
                }
                catch (Exception exception)
                {
                    Fault(exception);
                    return default;
                }
            }
        }


        /// <summary>
        /// Writes all changes made to device parameters to non-volatile memory.
        /// </summary>
        /// <returns>The number of parameters updated.</returns>
        public int SaveConfig()
        {
            lock(disposedMutex)
            {
                ThrowIfDisposed();

                try
                {
                    // 0 is returned on error as well as when nothing was updated.
                    return messageBus.SaveConfigRequest().parametersUpdated;
                }
                catch(Exception exception)
                {
                    Fault(exception);
                    return 0;
                }
            }
        }

        #endregion

        #region Control Methods

        /// <summary>
        /// Set end effector force target
        /// </summary>
        public void SetCursorForce(float x, float y, float z)
        {
            lock(disposedMutex)
            {
                ThrowIfDisposed();

                // Target and mode are written together under the control write lock, so the loops
                // cannot read the new mode paired with an old target.
                WithWriteLock(in m_DataModel.control.mutex, () =>
                {
                    m_DataModel.control.value.cursorParams.force = (x, y, z);
                    m_DataModel.control.value.controlType = ControlType.CursorForce;
                }, ref m_DataModel.control.timestamp);
            }
        }


        /// <summary>
        /// Set custom end effector force control callback
        /// </summary>
        public void BeginCursorForceControl(ControlDelegate cursorControlDelegate)
        {
            lock(disposedMutex)
            {
                ThrowIfDisposed();

                // The delegate is then called on the I/O thread once per cycle, at up to the I/O
                // rate, while the control lock is held.
                WithWriteLock(in m_DataModel.control.mutex, () =>
                {
                    m_DataModel.control.value.cursorParams.forceDelegate = cursorControlDelegate;
                    m_DataModel.control.value.controlType = ControlType.CursorForceDelegate;
                }, ref m_DataModel.control.timestamp);
            }
        }



        /// <summary>
        /// Set custom end effector force control callback
        /// </summary>
        public ControlDelegateArgsHandle<TArgs> BeginCursorForceControl<TArgs>(ControlDelegate<TArgs> cursorControlDelegate, TArgs args) where TArgs : struct
        {
            lock(disposedMutex)
            {
                ThrowIfDisposed();

                // The args get their own lock inside the returned handle; the wrapper reads them
                // on every call, so the callback sees whatever the handle holds at that moment.
                var args_handle = new ControlDelegateArgsHandle<TArgs>(NewLock(), args);
                WithWriteLock(in m_DataModel.control.mutex, () =>
                                                           {
                                                               m_DataModel.control.value.cursorParams.forceDelegateWithArgs = (in (float, float, float) p, in (float, float, float) v) =>
                                                               {
                                                                   TArgs currentArgs = args_handle.Read();
                                                                   return cursorControlDelegate(p, v, currentArgs);
                                                               };
                                                               m_DataModel.control.value.controlType = ControlType.CursorForceDelegateWithArgs;
                                                           }, ref m_DataModel.control.timestamp);
                return args_handle;
            }
        }


        /// <summary>
        /// Set end effector position target
        /// </summary>
        public void SetCursorPositionTarget(float x, float y, float z)
        {
            lock(disposedMutex)
            {
                ThrowIfDisposed();

                // Position target and mode written together, as in SetCursorForce.
                WithWriteLock(in m_DataModel.control.mutex, () =>
                {
                    m_DataModel.control.value.cursorParams.position = (x, y, z);
                    m_DataModel.control.value.controlType = ControlType.CursorPosition;
                }, ref m_DataModel.control.timestamp);
            }
        }


        /// <summary>
        /// Set custom end effector position control callback
        /// </summary>
        public void BeginCursorPositionControl(ControlDelegate cursorControlDelegate)
        {
            lock(disposedMutex)
            {
                ThrowIfDisposed();

                // The delegate's output is sent as a position target each cycle.
                WithWriteLock(in m_DataModel.control.mutex, () =>
                {
                    m_DataModel.control.value.cursorParams.positionDelegate = cursorControlDelegate;
                    m_DataModel.control.value.controlType = ControlType.CursorPositionDelegate;
                }, ref m_DataModel.control.timestamp);
            }
        }


        /// <summary>
        /// Set custom end effector position control callback
        /// </summary>
        public ControlDelegateArgsHandle<TArgs> BeginCursorPositionControl<TArgs>(ControlDelegate<TArgs> cursorControlDelegate, TArgs args) where TArgs : struct
        {
            lock(disposedMutex)
            {
                ThrowIfDisposed();

                // Same handle arrangement as the generic BeginCursorForceControl, applied to
                // position control.
                var args_handle = new ControlDelegateArgsHandle<TArgs>(NewLock(), args);
                WithWriteLock(in m_DataModel.control.mutex, () =>
                {
                    m_DataModel.control.value.cursorParams.positionDelegateWithArgs = (in (float, float, float) p, in (float, float, float) v) =>
                    {
                        TArgs currentArgs = args_handle.Read();
                        return cursorControlDelegate(p, v, currentArgs);
                    };
                    m_DataModel.control.value.controlType = ControlType.CursorPositionDelegateWithArgs;
                }, ref m_DataModel.control.timestamp);
                return args_handle;
            }
        }


        /// <summary>
        /// Set joint angle position targets
        /// </summary>
        public void SetJointAngleTargets(float joint1, float joint2, float joint3)
        {
            lock(disposedMutex)
            {
                ThrowIfDisposed();

                // Angle targets in degrees, matching the encoder angles the replies carry.
                WithWriteLock(in m_DataModel.control.mutex, () =>
                {
                    m_DataModel.control.value.jointParams.angles = (joint1, joint2, joint3);
                    m_DataModel.control.value.controlType = ControlType.JointAngles;
                }, ref m_DataModel.control.timestamp);
            }
        }


        /// <summary>
        /// Set custom joint angle control callback
        /// </summary>
        public void BeginJointAngleControl(ControlDelegate jointControlDelegate)
        {
            lock(disposedMutex)
            {
                ThrowIfDisposed();

                // The delegate receives joint angles and angular velocities and returns angle
                // targets.
                WithWriteLock(in m_DataModel.control.mutex, () =>
                {
                    m_DataModel.control.value.jointParams.anglesDelegate = jointControlDelegate;
                    m_DataModel.control.value.controlType = ControlType.JointAnglesDelegate;
                }, ref m_DataModel.control.timestamp);
            }
        }


        /// <summary>
        /// Set custom joint angle control callback
        /// </summary>
        public ControlDelegateArgsHandle<TArgs> BeginJointAngleControl<TArgs>(ControlDelegate<TArgs> jointControlDelegate, TArgs args) where TArgs : struct
        {
            lock(disposedMutex)
            {
                ThrowIfDisposed();

                // Same handle arrangement, applied to joint angle control.
                var args_handle = new ControlDelegateArgsHandle<TArgs>(NewLock(), args);
                WithWriteLock(in m_DataModel.control.mutex, () =>
                {
                    m_DataModel.control.value.jointParams.anglesDelegateWithArgs = (in (float, float, float) p, in (float, float, float) v) =>
                    {
                        TArgs currentArgs = args_handle.Read();
                        return jointControlDelegate(p, v, currentArgs);
                    };
                    m_DataModel.control.value.controlType = ControlType.JointAnglesDelegateWithArgs;
                }, ref m_DataModel.control.timestamp);
                return args_handle;
            }
        }


        /// <summary>
        /// Set joint force target
        /// </summary>
        public void SetJointTorques(float joint1, float joint2, float joint3)
        {
            lock(disposedMutex)
            {
                ThrowIfDisposed();

                // Torque targets and mode written together under the control write lock.
                WithWriteLock(in m_DataModel.control.mutex, () =>
                {
                    m_DataModel.control.value.jointParams.torques = (joint1, joint2, joint3);
                    m_DataModel.control.value.controlType = ControlType.JointTorques;
                }, ref m_DataModel.control.timestamp);
            }
        }


        /// <summary>
        /// Set custom joint force control callback
        /// </summary>
        public void BeginJointTorqueControl(ControlDelegate jointControlDelegate)
        {
            lock(disposedMutex)
            {
                ThrowIfDisposed();

                // The delegate's output is sent as joint torques each cycle.
                WithWriteLock(in m_DataModel.control.mutex, () =>
                {
                    m_DataModel.control.value.jointParams.torquesDelegate = jointControlDelegate;
                    m_DataModel.control.value.controlType = ControlType.JointTorquesDelegate;
                }, ref m_DataModel.control.timestamp);
            }
        }



        /// <summary>
        /// Set custom joint force control callback
        /// </summary>
        public ControlDelegateArgsHandle<TArgs> BeginJointTorqueControl<TArgs>(ControlDelegate<TArgs> jointControlDelegate, TArgs args) where TArgs : struct
        {
            lock(disposedMutex)
            {
                ThrowIfDisposed();

                // Same handle arrangement, applied to joint torque control.
                var args_handle = new ControlDelegateArgsHandle<TArgs>(NewLock(), args);
                WithWriteLock(in m_DataModel.control.mutex, () =>
                {
                    m_DataModel.control.value.jointParams.torquesDelegateWithArgs = (in (float, float, float) p, in (float, float, float) v) =>
                    {
                        TArgs currentArgs = args_handle.Read();
                        return jointControlDelegate(p, v, currentArgs);
                    };
                    m_DataModel.control.value.controlType = ControlType.JointTorquesDelegateWithArgs;
                }, ref m_DataModel.control.timestamp);
                return args_handle;
            }
        }

        #endregion
    }
}
