/*
 * Static math helpers on plain tuples and Matrix3x3<double>. They cover 3-vector add, subtract and
 * dot; 3x3 identity, rotation, transpose, product, inverse and matrix-vector transform; and
 * quaternion identity, product, rotation and inverse with w stored last. The kinematics code
 * combines PopulateRotationMatrix, MultiplyMatrices and TransformVector to walk frame chains.
 * Nothing holds state, and every method returns a new value. The nested Debug class turns numbers,
 * vectors, arrays and matrices into fixed-width text behind a padded label.
 */
using System;
using System.Linq;
using static System.Math;

namespace Valvalix.HardwareAPI.Runtime.Mathematics
{
    public static class MathUtility
    {
        /// <summary>
        /// Multiply degrees by this to get radians, so 90 * DEGREES_TO_RADIANS ≈ 1.5708;
        /// RADIANS_TO_DEGREES is its reciprocal.
        /// </summary>
        public const double DEGREES_TO_RADIANS = PI / 180.0;
        public const double RADIANS_TO_DEGREES = 180.0 / PI;

        public static (double, double, double) AddVectors(in (double x, double y, double z) a, in (double x, double y, double z) b) => (a.x + b.x, a.y + b.y, a.z + b.z);

        public static (double, double, double) SubtractVectors(in (double x, double y, double z) a, in (double x, double y, double z) b) => (a.x - b.x, a.y - b.y, a.z - b.z);

        /// <summary>
        /// Unlike the double add and subtract helpers, this takes floats; with a equal to b it
        /// gives the squared length.
        /// </summary>
        public static float DotProduct(in (float x, float y, float z) a, in (float x, float y, float z) b) => a.x * b.x + a.y * b.y + a.z * b.z;

        public static Matrix3x3<double> PopulateIdentityMatrix()
        {
            Matrix3x3<double> matrix = new();
            for (int i = 0; i < 3; i++)
                for (int j = 0; j < 3; j++)
                    matrix[i, j] = i == j ? 1 : 0;
            return matrix;
        }

        /// <summary>
        /// Returns Rz(theta)·Rx(alpha), a turn about z by theta followed by a turn about the new x
        /// by alpha, with angles in radians. A zero for one angle leaves a pure turn about the
        /// other axis, which AccumulateFrameOffset relies on; theta = 90° with alpha = 0 maps
        /// (1,0,0) to (0,1,0).
        /// </summary>
        public static Matrix3x3<double> PopulateRotationMatrix(in double theta, in double alpha)
        {
            Matrix3x3<double> matrix = new();
            double cosTheta = Cos(theta);
            double sinTheta = Sin(theta);
            double cosAlpha = Cos(alpha);
            double sinAlpha = Sin(alpha);
            matrix[0, 0] = cosTheta;
            matrix[0, 1] = -sinTheta * cosAlpha;
            matrix[0, 2] = sinTheta * sinAlpha;
            matrix[1, 0] = sinTheta;
            matrix[1, 1] = cosTheta * cosAlpha;
            matrix[1, 2] = -cosTheta * sinAlpha;
            matrix[2, 0] = 0;
            matrix[2, 1] = sinAlpha;
            matrix[2, 2] = cosAlpha;
            return matrix;
        }

        /// <summary>
        /// Works for any element type meeting the constraints; for a rotation matrix the transpose
        /// is also its inverse, so InvertMatrix is not needed there.
        /// </summary>
        public static Matrix3x3<T> Transpose<T>(in Matrix3x3<T> A) where T : struct, IEquatable<T>, IFormattable
        {
            Matrix3x3<T> result = new();
            for (int i = 0; i < 3; i++)
                for (int j = 0; j < 3; j++)
                    result[i, j] = A[j, i];
            return result;
        }

        /// <summary>
        /// Computes A·B as each row of A times each column of B; order matters, and
        /// TransformVector(A·B, v) equals A applied to B·v.
        /// </summary>
        public static Matrix3x3<double> MultiplyMatrices(in Matrix3x3<double> A, in Matrix3x3<double> B)
        {
            Matrix3x3<double> result = new();
            result[0, 0] = A[0, 0] * B[0, 0] + A[0, 1] * B[1, 0] + A[0, 2] * B[2, 0];
            result[0, 1] = A[0, 0] * B[0, 1] + A[0, 1] * B[1, 1] + A[0, 2] * B[2, 1];
            result[0, 2] = A[0, 0] * B[0, 2] + A[0, 1] * B[1, 2] + A[0, 2] * B[2, 2];
            result[1, 0] = A[1, 0] * B[0, 0] + A[1, 1] * B[1, 0] + A[1, 2] * B[2, 0];
            result[1, 1] = A[1, 0] * B[0, 1] + A[1, 1] * B[1, 1] + A[1, 2] * B[2, 1];
            result[1, 2] = A[1, 0] * B[0, 2] + A[1, 1] * B[1, 2] + A[1, 2] * B[2, 2];
            result[2, 0] = A[2, 0] * B[0, 0] + A[2, 1] * B[1, 0] + A[2, 2] * B[2, 0];
            result[2, 1] = A[2, 0] * B[0, 1] + A[2, 1] * B[1, 1] + A[2, 2] * B[2, 1];
            result[2, 2] = A[2, 0] * B[0, 2] + A[2, 1] * B[1, 2] + A[2, 2] * B[2, 2];
            return result;
        }

        /// <summary>
        /// Inverts by the adjugate: each entry is a signed 2x2 cofactor from the transposed
        /// position, divided by the determinant. For diag(2,4,5), the determinant is 40 and the
        /// result is diag(0.5, 0.25, 0.2).
        /// </summary>
        public static Matrix3x3<double> InvertMatrix(in Matrix3x3<double> A)
        {
            // These six products of top-row entries feed both the determinant and the third-column
            // cofactors, so each is computed once.
            double a = A[0, 1] * A[1, 2];
            double b = A[0, 2] * A[1, 1];
            double c = A[0, 0] * A[1, 2];
            double d = A[0, 2] * A[1, 0];
            double e = A[0, 0] * A[1, 1];
            double f = A[0, 1] * A[1, 0];
            // Cofactor expansion along the first row, rewritten so that each term pairs one of a
            // to f with a bottom-row entry.
            double determinant = e * A[2, 2] - c * A[2, 1] - f * A[2, 2] + a * A[2, 0] + d * A[2, 1] - b * A[2, 0];
            Matrix3x3<double> result = new();
            // Only an exactly zero determinant is caught, and then every entry is NaN so the
            // failure carries into later math; nearly singular input passes and gives very large
            // entries.
            if (determinant == 0)
            {
                result[0, 0] = double.NaN;
                result[0, 1] = double.NaN;
                result[0, 2] = double.NaN;
                result[1, 0] = double.NaN;
                result[1, 1] = double.NaN;
                result[1, 2] = double.NaN;
                result[2, 0] = double.NaN;
                result[2, 1] = double.NaN;
                result[2, 2] = double.NaN;
            }
            else
            {
                result[0, 0] = (A[1, 1] * A[2, 2] - A[1, 2] * A[2, 1]) / determinant;
                result[0, 2] = (a - b) / determinant;
                result[0, 1] = -(A[0, 1] * A[2, 2] - A[0, 2] * A[2, 1]) / determinant;
                result[1, 0] = -(A[1, 0] * A[2, 2] - A[1, 2] * A[2, 0]) / determinant;
                result[1, 1] = (A[0, 0] * A[2, 2] - A[0, 2] * A[2, 0]) / determinant;
                result[1, 2] = -(c - d) / determinant;
                result[2, 0] = (A[1, 0] * A[2, 1] - A[1, 1] * A[2, 0]) / determinant;
                result[2, 2] = (e - f) / determinant;
                result[2, 1] = -(A[0, 0] * A[2, 1] - A[0, 1] * A[2, 0]) / determinant;
            }
            return result;
        }

        /// <summary>
        /// Returns T·v: each output component is one row of T dotted with v.
        /// </summary>
        public static (double, double, double) TransformVector(in Matrix3x3<double> T, in (double x, double y, double z) vector) => (
            T[0, 0] * vector.x + T[0, 1] * vector.y + T[0, 2] * vector.z,
            T[1, 0] * vector.x + T[1, 1] * vector.y + T[1, 2] * vector.z,
            T[2, 0] * vector.x + T[2, 1] * vector.y + T[2, 2] * vector.z);

        /// <summary>
        /// Quaternions here are (x, y, z, w) with w last, so the no-rotation value has w = 1.
        /// </summary>
        public static (float x, float y, float z, float w) Identity => (0.0f, 0.0f, 0.0f, 1.0f);

        /// <summary>
        /// Hamilton product a·b, which is not commutative: for unit quaternions the result rotates
        /// by b first, then by a. For example, a = (1,0,0,0) and b = (0,1,0,0) give (0,0,1,0), so
        /// i·j = k.
        /// </summary>
        public static (float x, float y, float z, float w) MultiplyQuaternions(in (float x, float y, float z, float w) a, in (float x, float y, float z, float w) b) => new
        (
            (a.w * b.x) + (a.x * b.w) + (a.y * b.z) - (a.z * b.y),
            (a.w * b.y) - (a.x * b.z) + (a.y * b.w) + (a.z * b.x),
            (a.w * b.z) + (a.x * b.y) - (a.y * b.x) + (a.z * b.w),
            (a.w * b.w) - (a.x * b.x) - (a.y * b.y) - (a.z * b.z)
        );

        /// <summary>
        /// Builds the rotation matrix of q term by term and multiplies v by it; the formula assumes
        /// q has unit length, and otherwise the matrix is not a pure rotation. For q = (0, 0,
        /// 0.7071, 0.7071), a 90° turn about z, a3 and wz are 1, so (1,0,0) maps to (0,1,0).
        /// </summary>
        public static (float x, float y, float z) RotateVector((float x, float y, float z) v, (float x, float y, float z, float w) q)
        {
            float
                d1 = 2.0f * q.x,
                d2 = 2.0f * q.y,
                d3 = 2.0f * q.z,
                a1 = q.x * d1,
                a2 = q.y * d2,
                a3 = q.z * d3,
                x12 = q.x * d2,
                x13 = q.x * d3,
                x23 = q.y * d3,
                wx = q.w * d1,
                wy = q.w * d2,
                wz = q.w * d3;
            (float x, float y, float z) result = default;
            result.x =
                ((1 - (a2 + a3)) * v.x) +
                (x12 - wz) * v.y +
                (x13 + wy) * v.z;
            result.y =
                (x12 + wz) * v.x +
                (1 - (a1 + a3)) * v.y +
                (x23 - wx) * v.z;
            result.z =
                (x13 - wy) * v.x +
                (x23 + wx) * v.y +
                (1 - (a1 + a2)) * v.z;
            return result;
        }

        /// <summary>
        /// Negates the vector part and scales by 1/|q|², which gives the inverse of any non-zero
        /// quaternion; for unit quaternions it equals the conjugate.
        /// </summary>
        public static (float x, float y, float z, float w) InverseQuaternion(in (float x, float y, float z, float w) q)
        {
            float length = (float)Sqrt(q.x * q.x + q.y * q.y + q.z * q.z + q.w * q.w);
            // A zero quaternion has no inverse, so it is returned unchanged instead of being
            // divided by zero.
            if (length != 0)
            {
                float inverseLength = 1.0f / (length * length);
                return (q.x * -inverseLength, q.y * -inverseLength, q.z * -inverseLength, q.w * inverseLength);
            }
            else return q;
        }

        /// <summary>
        /// Text helpers for inspecting values: each line is a label padded to a fixed width,
        /// followed by each number padded to precision + 3 characters.
        /// </summary>
        public static class Debug
        {
            public const int DEFAULT_PRECISION = 3;
            public const int DEFAULT_LABEL_WIDTH = 12;

            /// <summary>
            /// PadRight never truncates, so a label longer than labelWidth widens the line and
            /// breaks alignment; with width 12, "Angles" becomes "Angles: " plus four spaces.
            /// </summary>
            public static string Label(string label, int labelWidth = DEFAULT_LABEL_WIDTH) => (label + ": ").PadRight(labelWidth, ' ');
            public static string Format(double n, int precision)
            {
                // With precision 3 the format is "0.000" and the minimum width is 5, padded to 6,
                // so 1.5 prints as " 1.500". Negative values and values of 10 and up fill the width
                // with no gap; those of -10 and below or of 100 and up are wider and lose alignment.
                string format = "0." + new string('0', precision);
                return n.ToString(format).PadLeft(precision + 3, ' ');
            }
            /// <summary>
            /// Same layout as the double overload; ToString with a format string uses the current
            /// culture, so the decimal separator can differ by locale.
            /// </summary>
            public static string Format(float n, int precision)
            {
                string format = "0." + new string('0', precision);
                return n.ToString(format).PadLeft(precision + 3, ' ');
            }

            public static string Format(string label, double n, int precision = DEFAULT_PRECISION, int labelWidth = DEFAULT_LABEL_WIDTH) => Label(label, labelWidth) + Format(n, precision);
            public static string Format(string label, float n, int precision = DEFAULT_PRECISION, int labelWidth = DEFAULT_LABEL_WIDTH) => Label(label, labelWidth) + Format(n, precision);

            /// <summary>
            /// Each component gets its own padded field, so (1, -2, 0.5) at precision 3 prints "
            /// 1.000-2.000 0.500" after the label.
            /// </summary>
            public static string Format(string label, (double x, double y, double z) v, int precision = DEFAULT_PRECISION, int labelWidth = DEFAULT_LABEL_WIDTH) => Label(label, labelWidth) + Format(v.x, precision) + Format(v.y, precision) + Format(v.z, precision);
            public static string Format(string label, (float x, float y, float z) v, int precision = DEFAULT_PRECISION, int labelWidth = DEFAULT_LABEL_WIDTH) => Label(label, labelWidth) + Format(v.x, precision) + Format(v.y, precision) + Format(v.z, precision);

            /// <summary>
            /// Fields are joined with no separator; an empty array yields only the label, and a
            /// null array throws from Select.
            /// </summary>
            public static string Format(string label, double[] a, int precision = DEFAULT_PRECISION, int labelWidth = DEFAULT_LABEL_WIDTH) => Label(label, labelWidth) + string.Join("", a.Select(x => Format(x, precision)));
            public static string Format(string label, float[] a, int precision = DEFAULT_PRECISION, int labelWidth = DEFAULT_LABEL_WIDTH) => Label(label, labelWidth) + string.Join("", a.Select(x => Format(x, precision)));

            /// <summary>
            /// Three rows are joined by \n with no trailing newline; rows two and three start with
            /// as many spaces as the padded label, so their columns sit under the first row.
            /// </summary>
            public static string Format(string label, in Matrix3x3<double> M, int precision = DEFAULT_PRECISION, int labelWidth = DEFAULT_LABEL_WIDTH)
            {
                label = Label(label, labelWidth);
                string space = new(' ', label.Length);
                return
                    label + Format(M[0, 0], precision) + Format(M[0, 1], precision) + Format(M[0, 2], precision) + "\n" +
                    space + Format(M[1, 0], precision) + Format(M[1, 1], precision) + Format(M[1, 2], precision) + "\n" +
                    space + Format(M[2, 0], precision) + Format(M[2, 1], precision) + Format(M[2, 2], precision);
            }
            /// <summary>
            /// Same layout for float matrices, built with the float Format.
            /// </summary>
            public static string Format(string label, in Matrix3x3<float> M, int precision = DEFAULT_PRECISION, int labelWidth = DEFAULT_LABEL_WIDTH)
            {
                label = Label(label, labelWidth);
                string space = new(' ', label.Length);
                return
                    label + Format(M[0, 0], precision) + Format(M[0, 1], precision) + Format(M[0, 2], precision) + "\n" +
                    space + Format(M[1, 0], precision) + Format(M[1, 1], precision) + Format(M[1, 2], precision) + "\n" +
                    space + Format(M[2, 0], precision) + Format(M[2, 1], precision) + Format(M[2, 2], precision);
            }
        }
    }
}
