/*
 * Two-value byte enum naming a side: Left is 0, Right is 1.
 */
namespace Valvalix.HardwareAPI
{
    public enum Handedness : byte
    {
        Left,
        Right
    }
}
