/*
 * Opens Inverse3 devices on StandIn.Device addresses, each test with its own id, and checks
 * reading, driving, pausing and configuring the arm. Open rebuilds a device whose construction
 * ended in OperationCanceledException, then waits until it is Active and reports a cursor
 * position, so each test starts from a live arm. Motion is judged with Distance and polling rather
 * than exact values, and cursor positions are cross-checked against Inverse3.Kinematics with
 * default parameters. The configuration and calibration tests open a second object on the same
 * address to show their values are read back.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Valvalix.HardwareAPI;
using Xunit;

namespace Valvalix.Tests.Devices
{
    public class Inverse3Tests
    {
        /// <summary>
        /// The constructor gives the device 10 ms for each request after the wakeup, which a
        /// pseudo terminal on a busy machine now and then misses: such a device is opened again.
        /// </summary>
        internal static Inverse3 Open(StandIn standIn)
        {
            var device = new Inverse3(standIn.address);
            // At most three reopens, four constructions in all; the loop stops as soon as the
            // exception is null or of any other type.
            for (var attempt = 0; attempt < 3 && device.exception is OperationCanceledException; attempt++)
            {
                // The failed object is disposed before the next one is built, so two objects are
                // never left on the same address.
                device.Dispose();
                device = new Inverse3(standIn.address);
            }
            Assert.True(StandIn.WaitFor(() => device.status == DeviceStatus.Active), $"{device.status} {device.exception}");
            // A default cursorPosition means no position has arrived yet, so tests wait for a
            // non-default tuple.
            Assert.True(StandIn.WaitFor(() => device.cursorPosition != default));
            return device;
        }

        /// <summary>
        /// For example, (0, 0, 0) to (3, 4, 0) gives 5.
        /// </summary>
        static float Distance((float, float, float) a, (float, float, float) b) =>
            MathF.Sqrt(MathF.Pow(a.Item1 - b.Item1, 2) + MathF.Pow(a.Item2 - b.Item2, 2) + MathF.Pow(a.Item3 - b.Item3, 2));

        [Fact]
        public void OpensByAddressAndReadsTheArm()
        {
            using var standIn = StandIn.Device("inverse3", 0x1234);
            using var device = Open(standIn);

            var info = device.deviceInfo;
            Assert.Equal((0x1234, 1, 1, 2), (info.deviceId, info.deviceType, info.deviceMajorVersion, info.deviceMinorVersion));
            Assert.NotEqual(Guid.Empty, info.deviceUuid);
            Assert.NotEqual(Guid.Empty, info.firmwareVersionUuid);
            Assert.NotEqual(info.deviceUuid, info.firmwareVersionUuid);
            // Opening the device leaves a JSON file under this temp directory, which may appear
            // later, so it is polled.
            var endpoints = Path.Combine(Path.GetTempPath(), "Valvalix", "HardwareAPI", "endpoints");
            Assert.True(StandIn.WaitFor(() => Directory.Exists(endpoints) && Directory.EnumerateFiles(endpoints, "*.json", SearchOption.AllDirectories).Any()));

            // At rest the cursor sits near (0, -0.15, 0.15); the joint states solve to the same point.
            var (position, velocity) = device.GetCursorState(out var cursorTime);
            Assert.True(Distance(position, (0f, -0.15f, 0.15f)) < 0.01f, position.ToString());
            Assert.Equal(position, device.cursorPosition);
            Assert.Equal(0f, Distance(velocity, default), 3);
            Assert.NotEqual(default, cursorTime);
            // Joint angles from GetJointStates must match the three angle properties, and their
            // forward kinematics must land within 0.005 of the cursor.
            var (angles, _) = device.GetJointStates(out _);
            Assert.Equal(angles, (device.joint1Angle, device.joint2Angle, device.joint3Angle));
            var kinematics = new Inverse3.Kinematics(Inverse3.Kinematics.DefaultParameters());
            Assert.True(Distance(kinematics.ForwardKinematics(new[] { angles.Item1, angles.Item2, angles.Item3 }), position) < 0.005f);
        }

        [Fact]
        public void DrivesTheArm()
        {
            using var standIn = StandIn.Device("inverse3", 0x1235);
            using var device = Open(standIn);
            var start = device.cursorPosition;

            // A force of 1 along x switches the control type to CursorForce and should move x by
            // more than 0.01 with positive x velocity.
            device.SetCursorForce(1f, 0f, 0f);
            Assert.Equal(Inverse3.ControlType.CursorForce, device.activeControlType);
            Assert.True(StandIn.WaitFor(() => device.cursorPosition.Item1 > start.Item1 + 0.01f));
            Assert.True(device.cursorVelocity.Item1 > 0f);

            // Holding keeps the cursor within 0.005 of where it was when the hold began, checked
            // again after 200 ms.
            device.BeginHold();
            var held = device.cursorPosition;
            Thread.Sleep(200);
            Assert.True(Distance(device.cursorPosition, held) < 0.005f);

            var target = (0.02f, -0.14f, 0.16f);
            device.SetCursorPositionTarget(target.Item1, target.Item2, target.Item3);
            Assert.True(StandIn.WaitFor(() => Distance(device.cursorPosition, target) < 0.002f));

            var angles = (device.joint1Angle, device.joint2Angle, device.joint3Angle);
            // Adds 10° to joint 1 only; the test accepts 0.5° of error.
            device.SetJointAngleTargets(angles.Item1 + 10f, angles.Item2, angles.Item3);
            Assert.True(StandIn.WaitFor(() => Math.Abs(device.joint1Angle - angles.Item1 - 10f) < 0.5f));
            // Under joint control the cursor is solved from the joint angles the arm reports.
            var kinematics = new Inverse3.Kinematics(Inverse3.Kinematics.DefaultParameters());
            Assert.True(StandIn.WaitFor(() => Distance(kinematics.ForwardKinematics(new[] { device.joint1Angle, device.joint2Angle, device.joint3Angle }), device.cursorPosition) < 0.002f));

            var before = device.joint1Angle;
            // A torque of 0.5 on joint 1 alone must raise its angle by more than 1°.
            device.SetJointTorques(0.5f, 0f, 0f);
            Assert.True(StandIn.WaitFor(() => device.joint1Angle > before + 1f));

            // After idle then setup, the control type is Setup and the orientation property equals
            // what QueryOrientation returns.
            device.BeginIdle();
            device.BeginSetup();
            Assert.Equal(Inverse3.ControlType.Setup, device.activeControlType);
            Assert.Equal(device.QueryOrientation(), device.orientation);
        }

        [Fact]
        public void ControlDelegatesSeeTheStateAndTheirArguments()
        {
            using var standIn = StandIn.Device("inverse3", 0x1236);
            using var device = Open(standIn);

            (float, float, float) seen = default;
            // The delegate gets position and velocity by reference and returns a force; (0, 0, 1)
            // should lift z, and seen keeps the last position it was given.
            device.BeginCursorForceControl((in (float, float, float) position, in (float, float, float) velocity) =>
            {
                seen = position;
                return (0f, 0f, 1f);
            });
            var start = device.cursorPosition;
            Assert.True(StandIn.WaitFor(() => device.cursorPosition.Item3 > start.Item3 + 0.01f));
            Assert.True(Distance(seen, device.cursorPosition) < 0.01f);

            // The arguments handed in, then those set through the handle, reach the delegate.
            var handle = device.BeginCursorPositionControl((in (float, float, float) p, in (float, float, float) v, in (float, float, float) target) => target, (0.03f, -0.15f, 0.15f));
            Assert.True(StandIn.WaitFor(() => Distance(device.cursorPosition, (0.03f, -0.15f, 0.15f)) < 0.002f));
            handle.value = (-0.03f, -0.15f, 0.15f);
            Assert.True(StandIn.WaitFor(() => Distance(device.cursorPosition, (-0.03f, -0.15f, 0.15f)) < 0.002f));

            var angles = (device.joint1Angle, device.joint2Angle, device.joint3Angle);
            device.BeginJointAngleControl((in (float, float, float) a, in (float, float, float) w) => (angles.Item1 - 5f, angles.Item2, angles.Item3));
            Assert.True(StandIn.WaitFor(() => Math.Abs(device.joint1Angle - angles.Item1 + 5f) < 0.5f));

            // The torque delegate gets the handle's float as its third argument and applies it to
            // joint 1; it starts at 0, and -0.5 should lower the angle.
            var torques = device.BeginJointTorqueControl((in (float, float, float) a, in (float, float, float) w, in float torque) => (torque, 0f, 0f), 0f);
            var before = device.joint1Angle;
            torques.value = -0.5f;
            Assert.True(StandIn.WaitFor(() => device.joint1Angle < before - 1f));
        }

        [Fact]
        public void PausesResumesAndReportsItsLoop()
        {
            using var standIn = StandIn.Device("inverse3", 0x1237);
            using var device = Open(standIn);

            // Out-of-range rates are clamped: 100000 reads back as MAX_CONTROL_LOOP_RATE and 1 as
            // MIN_CONTROL_LOOP_RATE.
            device.targetIoRate = 100000;
            Assert.Equal(Inverse3.MAX_CONTROL_LOOP_RATE, device.targetIoRate);
            device.targetIoRate = 1;
            Assert.Equal(Inverse3.MIN_CONTROL_LOOP_RATE, device.targetIoRate);
            // The adaptive rate brings its target within 10 % above the rate asked for.
            Assert.True(StandIn.WaitFor(() => device.GetIoLoopPerformanceData().observedRate > 0));
            // Once a rate has been observed, the adjusted target must settle between
            // MIN_CONTROL_LOOP_RATE and 1.1 times that.
            Assert.True(StandIn.WaitFor(() => device.GetIoLoopPerformanceData().adjustedTargetRate <= Inverse3.MIN_CONTROL_LOOP_RATE * 1.1f));
            Assert.True(device.GetIoLoopPerformanceData().adjustedTargetRate >= Inverse3.MIN_CONTROL_LOOP_RATE);
            device.DisableAdaptiveIoRate();

            // While paused, a force is set but two readings 300 ms apart must match; after
            // resuming, the same force moves the cursor.
            device.PauseControlTasks();
            device.SetCursorForce(1f, 0f, 0f);
            Thread.Sleep(300);
            var paused = device.cursorPosition;
            Thread.Sleep(300);
            Assert.Equal(paused, device.cursorPosition);

            device.ResumeControlTasks();
            Assert.True(StandIn.WaitFor(() => device.cursorPosition.Item1 > paused.Item1 + 0.01f));
        }

        [Fact]
        public void ConfiguresTheDevice()
        {
            using var standIn = StandIn.Device("inverse3", 0x1238);
            using (var device = Open(standIn))
            {
                var gravity = device.SetGravityCompensation(new Inverse3.GravityCompensation { enabled = false, gravityScaleFactor = 0.5f });
                Assert.Equal((false, 0.5f), (gravity.enabled, gravity.gravityScaleFactor));
                Assert.Equal((false, 0.5f), (device.gravityCompensationEnabled, device.gravityCompensationScaleFactor));
                Assert.False(device.SetTorqueScaling(new Inverse3.TorqueScaling { enabled = false }).enabled);
                Assert.False(device.torqueScalingEnabled);
                Assert.Equal(Handedness.Left, device.SetHandedness(Handedness.Left));
                Assert.Equal(Handedness.Left, device.handedness);
                // Saving after the three setters returns 3, and a second save with nothing changed
                // in between returns 0.
                Assert.Equal(3, device.SaveConfig());
                Assert.Equal(0, device.SaveConfig());
            }

            // A new device object reads the configuration back from the device.
            using var again = Open(standIn);
            Assert.Equal((false, 0.5f, false, Handedness.Left), (again.gravityCompensationEnabled, again.gravityCompensationScaleFactor, again.torqueScalingEnabled, again.handedness));
        }

        [Fact]
        public void QueriesStatusAndKeepsTheOrientationCalibration()
        {
            using var standIn = StandIn.Device("inverse3", 0x1239);
            using (var device = Open(standIn))
            {
                Assert.True(device.QueryPowerStatus());
                Assert.True(device.isPowered);
                // The temperature is reported as 31.5, and the query also updates the temperature
                // property.
                Assert.Equal(31.5f, device.QueryTemperature());
                Assert.Equal(31.5f, device.temperature);
                device.SetJointTorques(0.4f, 0f, 0f);
                // Motor current on joint 1 must become positive once a torque is applied to it.
                Assert.True(StandIn.WaitFor(() => device.QueryMotorCurrents().Item1 > 0f));

                var orientation = device.QueryOrientation();
                Assert.NotEqual((0f, 0f, 0f, 1f), orientation);
                // The orientation is not the identity (0, 0, 0, 1), while the calibration starts
                // out as the identity.
                Assert.Equal((0f, 0f, 0f, 1f), device.GetOrientationCalibration(out _));
                device.CalibrateOrientation();
                // Calibrated, the device's orientation reads as the rest pose.
                var rest = device.orientation;
                // A quaternion with |w| = 1 is no rotation, whatever its sign.
                Assert.Equal(1f, Math.Abs(rest.Item4), 4);
                // The calibration reaches the cache in the background.
                var file = Path.Combine(Path.GetTempPath(), "Valvalix", "HardwareAPI", "calibration", "orientation", $"{device.deviceInfo.deviceType}", $"{device.deviceInfo.deviceUuid}.json");
                Assert.True(StandIn.WaitFor(() => File.Exists(file)));
            }

            using var again = Open(standIn);
            var calibration = again.GetOrientationCalibration(out _);
            // The new object loads a non-identity calibration, and its queried orientation again
            // reads as the rest pose.
            Assert.NotEqual((0f, 0f, 0f, 1f), calibration);
            again.QueryOrientation();
            Assert.Equal(1f, Math.Abs(again.orientation.Item4), 4);
        }

        [Fact]
        public void FaultsOnAnAddressWithNothingBehindIt()
        {
            // A string that is not a port path is rejected by the constructor.
            Assert.Throws<ArgumentException>(() => new Inverse3("not-a-port"));

            // A path inside a folder named none is accepted by the constructor, but the device
            // must end up Faulted with its exception set.
            using var device = new Inverse3(Path.Combine(Path.GetTempPath(), "none", "COM9"));
            // The loop retries at once, so the status passes through OpeningConnection.
            Assert.True(StandIn.WaitFor(() => device.status == DeviceStatus.Faulted));
            Assert.NotNull(device.exception);
        }
    }
}
