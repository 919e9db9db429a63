/*
 * Stop-bit settings; OnePointFive is 3, so values are not bit counts.
 */
namespace Valvalix.IO.Ports
{
    public enum StopBits
    {
        None = 0,
        One = 1,
        Two = 2,
        OnePointFive = 3
    }
}
