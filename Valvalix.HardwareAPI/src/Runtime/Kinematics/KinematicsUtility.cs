/*
 * Walks frame chains and solves a planar five-bar pantograph linkage. AccumulateFrameOffset
 * advances a running rotation R and position p by one frame. The caller owns R and p, and calling
 * it once per frame in chain order from the identity matrix and the origin gives the end frame in
 * base coordinates. Solve places both crank tips and then uses the triangle they form with the two
 * linkages to find the shared joint Pee.
 */
using Valvalix.HardwareAPI.Runtime.Mathematics;

using static System.Math;
using static Valvalix.HardwareAPI.Runtime.Mathematics.MathUtility;

namespace Valvalix.HardwareAPI.Runtime.Kinematics
{
    public static class KinematicsUtility
    {
        /// <summary>
        /// Order matters: d moves along the current z before theta turns the frame, and a moves
        /// along x after theta but before alpha. From identity, d=0, theta=90° and a=1 move p to
        /// (0,1,0).
        /// </summary>
        public static void AccumulateFrameOffset(ref Matrix3x3<double> R, ref (double x, double y, double z) p, double d, double theta, double a, double alpha)
        {
            p = AddVectors(p, TransformVector(R, (0, 0, d)));
            R = MultiplyMatrices(R, PopulateRotationMatrix(theta, 0));
            p = AddVectors(p, TransformVector(R, (a, 0, 0)));
            R = MultiplyMatrices(R, PopulateRotationMatrix(0, alpha));
        }
        public static void AccumulateFrameOffset(ref Matrix3x3<double> R, ref (double x, double y, double z) p, in FrameOffsets f) => AccumulateFrameOffset(ref R, ref p, f.d, f.theta, f.a, f.alpha);

        /// <summary>
        /// With l1=l2=ap=L1=L2=1 and both angles 90°: Pa=(0,1), Pb=(1,1), H=(1,0), dotResult=0.5,
        /// h1=(0.5,0), h2=(0,0.866), so Pee=(0.5,1.866).
        /// </summary>
        public static PantographSolution Solve(PantographOffsets p, double theta1, double theta2, double c1, double s1, double c2, double s2)
        {
            PantographSolution solution = default;
            ref var Pa = ref solution.Pa;
            ref var Pb = ref solution.Pb;
            ref var H = ref solution.H;
            ref var h1 = ref solution.h1;
            ref var h2 = ref solution.h2;
            ref var Pee = ref solution.Pee;
            Pa.x = p.l1 * c1;
            Pa.y = p.l1 * s1;
            Pb.x = p.l2 * c2 + p.ap;
            Pb.y = p.l2 * s2;
            H.x = (Pb.x - Pa.x);
            H.y = (Pb.y - Pa.y);
            double hLength2 = H.x * H.x + H.y * H.y;
            double hLength = Sqrt(hLength2);
            // If Pa equals Pb, hLength is zero and these divisions give NaN.
            H.x /= hLength;
            H.y /= hLength;
            double L2Squared = p.L2 * p.L2, L1Squared = p.L1 * p.L1;
            // Law of cosines: the cosine of the angle at Pa between H and link L1, equal to (h² +
            // L1² − L2²) / (2·L1·h).
            double dotResult = -(L2Squared - hLength2 - L1Squared) / (2 * p.L1 * hLength);
            h1.x = p.L1 * dotResult * H.x;
            h1.y = p.L1 * dotResult * H.y;
            // When the links cannot reach across the gap, or fold too short for it, |dotResult|
            // exceeds 1 and this Sqrt returns NaN.
            double crossResult = Sqrt(1 - dotResult * dotResult);
            // h2 is perpendicular to H itself: h1 points against H when the angle at Pa is
            // obtuse, and is zero when it is right.
            h2.x = -p.L1 * crossResult * H.y;
            h2.y = p.L1 * crossResult * H.x;
            // Adding h2, which is H turned 90° counterclockwise, picks the joint on the left of
            // the Pa-to-Pb direction; the mirror solution is not returned.
            Pee = (Pa.x + h1.x + h2.x, Pa.y + h1.y + h2.y);
            return solution;
        }
        public static PantographSolution Solve(PantographOffsets p, double theta1, double theta2)
        {
            double c1 = Cos(theta1), s1 = Sin(theta1);
            double c2 = Cos(theta2), s2 = Sin(theta2);
            return Solve(p, theta1, theta2, c1, s1, c2, s2);
        }
    }
}
