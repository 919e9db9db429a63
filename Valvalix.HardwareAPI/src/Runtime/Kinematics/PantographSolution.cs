/*
 * Holds every intermediate point and vector of one pantograph solve.
 */
namespace Valvalix.HardwareAPI.Runtime.Kinematics
{
    public struct PantographSolution
    {
        public (double x, double y) Pa, Pb, H, h1, h2, Pee;
    }
}
