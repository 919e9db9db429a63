/*
 * Four double parameters of one frame step, read by AccumulateFrameOffset.
 */
namespace Valvalix.HardwareAPI.Runtime.Kinematics
{
    [System.Serializable]
    public struct FrameOffsets
    {
        public double d;
        public double a;
        public double theta;
        public double alpha;
    }
}
