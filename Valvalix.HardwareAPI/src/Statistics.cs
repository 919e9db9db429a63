using System.Runtime.InteropServices;

namespace Valvalix.HardwareAPI
{
    /// <summary>
    /// An optimized struct containing common statistics.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct Statistics
    {
        /// <summary>
        /// min and max are whole numbers; average and standardDeviation are fractional.
        /// </summary>
        public long min;
        public long max;
        public double average;
        public double standardDeviation;
    }
}
