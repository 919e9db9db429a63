/*
 * Serial handshake modes; value 3 equals XOnXOff plus RequestToSend numerically.
 */
namespace Valvalix.IO.Ports
{
    public enum Handshake
    {
        None = 0,
        XOnXOff = 1,
        RequestToSend = 2,
        RequestToSendXOnXOff = 3
    }
}
