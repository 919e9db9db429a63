/*
 * Callback signature for serial pin-change notifications, taking sender and event arguments.
 */
namespace Valvalix.IO.Ports
{
    public delegate void SerialPinChangedEventHandler(object sender, SerialPinChangedEventArgs e);
}
