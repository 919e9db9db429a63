using System.Numerics;

namespace Valvalix.Inverse
{
    /// <summary>
    /// Converts vectors and rotations between the device axes and those of a CoordinateSystem.
    /// </summary>
    internal static class CoordinateConversion
    {
        public static void AxisDeviceToApp(CoordinateSystem coordinateSystem, ref Vector3 v)
        {
            if (coordinateSystem == CoordinateSystem.YUp)
            {
                v = new Vector3(v.X, v.Z, -v.Y);
            }
        }

        public static void AxisAppToDevice(CoordinateSystem coordinateSystem, ref Vector3 v)
        {
            if (coordinateSystem == CoordinateSystem.YUp)
            {
                v = new Vector3(v.X, -v.Z, v.Y);
            }
        }

        /// <summary>
        /// YUp is a rotation of the device axes, so the rotation axis turns like any vector and
        /// the angle stays.
        /// </summary>
        public static void QuaternionDeviceToApp(CoordinateSystem coordinateSystem, ref Quaternion q)
        {
            if (coordinateSystem == CoordinateSystem.YUp)
            {
                q = new Quaternion(q.X, q.Z, -q.Y, q.W);
            }
        }
    }
}
