/*
 * Callback signature for serial error notifications, taking sender and event arguments.
 */
namespace Valvalix.IO.Ports
{
    public delegate void SerialErrorReceivedEventHandler(object sender, SerialErrorReceivedEventArgs e);
}
