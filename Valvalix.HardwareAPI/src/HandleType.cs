/*
 * Handle link kinds with fixed integer values: none, wired or wireless.
 */
namespace Valvalix.HardwareAPI
{
    public enum HandleType
    {
        None = 0,
        Wired = 1,
        Wireless = 2,
    }
}
