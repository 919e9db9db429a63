/*
 * Quaternion helpers for multiplying and inverting orientations stored as float tuples.
 */
namespace Valvalix.HardwareAPI.Runtime
{
  public static class OrientationUtility
  {
    /// <summary>
    /// Computes the Hamilton product a times b. The inputs are ordered x, y, z, w but the result is
    /// ordered w, x, y, z, so a result must be reordered before it is passed back in.
    /// </summary>
    public static (float  w,   // Scalar
                   float  x, float  y, float  z)   // Vector
    MultiplyQuaternions
    (
      in (float  x,   float  y,   float  z,   float  w) a,
      in (float  x,   float  y,   float  z,   float  w) b
    )
    => (a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z,
        a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y,
        a.w * b.y - a.x * b.z + a.y * b.w + a.z * b.x,
        a.w * b.z + a.x * b.y - a.y * b.x + a.z * b.w);

    public static (float  w,   // Scalar
                   float  x, float  y, float  z)   // Vector
    InverseQuaternion
    (in (float  w,   float  x,   float  y,   float  z) q)
    {
      (float w,   float x,   float y,   float z) inverse = (q.w, -q.x, -q.y, -q.z);
      // The divisor is the squared norm, so the result is the conjugate divided by it. A unit
      // quaternion (w 0.6, x 0.8) has divisor 1 and inverts to (0.6, -0.8, 0, 0). An all-zero
      // input gives 0/0, which is NaN.
      float                                      divisor = q.w * q.w + q.x * q.x + q.y * q.y + q.z * q.z;

      return (inverse.w / divisor,
              inverse.x / divisor,
              inverse.y / divisor,
              inverse.z / divisor);
    }
  }
}
