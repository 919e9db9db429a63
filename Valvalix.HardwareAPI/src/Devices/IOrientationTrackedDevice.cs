/*
 * Contract for a device that reports a four-component orientation tuple and offers blocking and
 * task-based calibration.
 */
using System.Threading;
using System.Threading.Tasks;

namespace Valvalix.HardwareAPI.Devices
{
    public interface IOrientationTrackedDevice
    {
        (float, float, float, float) orientation { get; }

        void CalibrateOrientation(CancellationToken cancellationToken);

        Task CalibrateOrientationAsync();
    }
}
