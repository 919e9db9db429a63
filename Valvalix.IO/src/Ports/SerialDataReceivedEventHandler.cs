/*
 * Callback signature for serial data-received notifications, taking sender and event arguments.
 */
namespace Valvalix.IO.Ports
{
    public delegate void SerialDataReceivedEventHandler(object sender, SerialDataReceivedEventArgs e);
}
