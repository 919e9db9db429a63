/*
 * Declares a three-joint kinematics contract over float angle arrays: position from angles, angles
 * from position, a double Jacobian, and two uses of that Jacobian; the bool methods fill caller
 * arrays by ref.
 */
using Valvalix.HardwareAPI.Runtime.Mathematics;

namespace Valvalix.HardwareAPI.Runtime.Kinematics
{
    public interface I3DOFKinematics
    {
        (float x, float y, float z) ForwardKinematics(in float[] angles);
        bool InverseKinematics(in (float, float, float) vector, ref float[] angles);
        Matrix3x3<double> JacobianCalculation(in float[] angles);
        (float, float, float) VelocityCalculation(in Matrix3x3<double> jacobian, in float[] angularVelocities);
        bool TorqueCalculation(in Matrix3x3<double> jacobian, in (float, float, float) force, ref float[] torques);
    }
}
