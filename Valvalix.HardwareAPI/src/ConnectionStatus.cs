/*
 * Byte-sized states a connection reports: open, disposed or faulted.
 */
namespace Valvalix.HardwareAPI
{
    public enum ConnectionStatus : byte
    {
        Open,
        Disposed,
        Faulted
    }
}
