using System;
using System.IO;
using Valvalix.HardwareAPI;
using Valvalix.HardwareAPI.Devices;
using Valvalix.HardwareAPI.Runtime.Kinematics;
using Valvalix.IO;
using Xunit;

namespace Valvalix.Tests.Core
{
    public class KinematicsTests
    {
        static Inverse3.Kinematics NewKinematics() => new Inverse3.Kinematics(Inverse3.Kinematics.DefaultParameters());

        [Fact]
        public void ForwardThenInverse_GivesBackTheAngles()
        {
            var k = NewKinematics();
            float[] angles = { -20f, 120f, 30f }, solved = null;

            Assert.True(k.InverseKinematics(k.ForwardKinematics(angles), ref solved));
            for (int i = 0; i < 3; i++) Assert.Equal(angles[i], solved[i], 2);
        }

        // tau = J^T F, with J checked column by column against a central difference of
        // ForwardKinematics (degrees in, so the step is converted to radians).
        [Fact]
        public void TorqueCalculation_IsJacobianTransposeTimesForce()
        {
            var k = NewKinematics();
            float[] angles = { 10f, 60f, -20f }, torques = null;
            var force = (1.5f, -2f, 3f);

            Assert.True(k.TorqueCalculation(angles, out var jacobian, force, ref torques));

            const float h = 0.05f;
            for (int j = 0; j < 3; j++)
            {
                var up = (float[])angles.Clone(); up[j] += h;
                var down = (float[])angles.Clone(); down[j] -= h;
                var (ux, uy, uz) = k.ForwardKinematics(up);
                var (dx, dy, dz) = k.ForwardKinematics(down);
                double scale = 1.0 / (2 * h * Math.PI / 180.0);
                double[] column = { (ux - dx) * scale, (uy - dy) * scale, (uz - dz) * scale };
                for (int i = 0; i < 3; i++) Assert.Equal(column[i], jacobian[i, j], 3);
                double expected = column[0] * force.Item1 + column[1] * force.Item2 + column[2] * force.Item3;
                Assert.Equal(expected, torques[j], 3);
            }
        }

        [Fact]
        public void Kinematics_RejectsBadInputAndUnreachableTargets()
        {
            var k = NewKinematics();
            float[] angles = null;

            Assert.Throws<ArgumentNullException>(() => k.ForwardKinematics(null));
            Assert.Throws<NotSupportedException>(() => k.JacobianCalculation(new float[2]));
            // Out of reach: the law of cosines gives NaN and the solver reports failure.
            Assert.False(k.InverseKinematics((1f, 1f, 1f), ref angles));
            Assert.True(float.IsNaN(angles[1]));

            var offset = Inverse3.Kinematics.DefaultParameters();
            offset.pantograph.ap = 0.01;
            Assert.Throws<NotSupportedException>(() => new Inverse3.Kinematics(offset).InverseKinematics((0.2f, 0f, 0.1f), ref angles));
        }

        // Cranks up at (0, 1) and (1, 1); a longer L2 makes the angle at Pa obtuse or right, and
        // Pee stays on the branch to the left of H.
        [Theory]
        [InlineData(1.5, -0.125, 1.992)]
        [InlineData(1.4142135623730951, 0.0, 2.0)]
        public void PantographSolve_ObtuseOrRightAngleAtPa_KeepsTheBranch(double L2, double x, double y)
        {
            var o = new PantographOffsets { l1 = 1, L1 = 1, l2 = 1, L2 = L2, ap = 1 };
            var pee = KinematicsUtility.Solve(o, Math.PI / 2, Math.PI / 2).Pee;
            Assert.Equal((x, y), (Math.Round(pee.x, 3), Math.Round(pee.y, 3)));
        }

        // Written through StreamWriterExtensions.Write(data, path, options) into a new folder.
        [Fact]
        public void ParametersJson_WriteThenRead_GivesBackTheParameters()
        {
            var dir = Path.Combine(Path.GetTempPath(), "valvalix-tests-" + Guid.NewGuid());
            var path = Path.Combine(dir, "sub", "params.json");
            try
            {
                var parameters = Inverse3.Kinematics.DefaultParameters();
                IStreamWriter<Inverse3.Kinematics.Parameters> writer = new Inverse3ParametersJsonWriter();
                writer.Write(parameters, path, OpenFileOptions.DeleteExisting | OpenFileOptions.CreateDirectories);

                using var stream = File.OpenRead(path);
                var read = new Inverse3ParametersJsonReader().Read(stream);
                Assert.Equal(0.18645, read.frame0.d); // fails if a value is narrowed to float
                Assert.Equal(parameters, read);
            }
            finally { Directory.Delete(dir, true); }
        }
    }
}
