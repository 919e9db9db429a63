namespace Valvalix.HardwareAPI.Runtime.Kinematics
{
    /// <summary>
    /// Link lengths of the five-bar linkage, in one consistent unit.
    /// </summary>
    [System.Serializable]
    public struct PantographOffsets
    {
        public double l1; // proximal crank
        public double L1; // proximal linkage
        public double l2; // distal crank
        public double L2; // distal linkage
        /// <summary>
        /// The distal crank pivot sits at (ap, 0); the proximal pivot is at the origin.
        /// </summary>
        public double ap; // pair offset
    }
}
