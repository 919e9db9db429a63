namespace Valvalix.HardwareAPI
{
    /// <summary>
    /// The orientation is a quaternion given as (x, y, z, w).
    /// </summary>
    public interface IOrientationTrackedDevice
    {
        /// <summary>
        /// Get the orientation (x, y, z, w) of the backing mechanical hardware
        /// </summary>
        (float x, float y, float z, float w) orientation { get; }
        
        /// <summary>
        /// Calibrate the legacy firmware setup to zero. Not required, nor used for Curie Firmware.
        /// </summary>
        void CalibrateOrientation();
    }
    
}
