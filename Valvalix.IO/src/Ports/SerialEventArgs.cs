/*
 * Event argument types for serial data, error and pin-change events; each holds one enum value set
 * by an internal constructor, so only this assembly creates them, and exposes it read-only through
 * EventType.
 */
using System;
namespace Valvalix.IO.Ports
{


public class SerialDataReceivedEventArgs : EventArgs
{
internal SerialDataReceivedEventArgs(SerialData eventType)
{
	this.eventType = eventType;
}
	public SerialData EventType { get{return(eventType);} }
	private SerialData eventType;
}


public class SerialErrorReceivedEventArgs : EventArgs
{
internal SerialErrorReceivedEventArgs(SerialError eventType)
{
	this.eventType = eventType;
}
	public SerialError EventType { get{return(eventType);} }
	private SerialError eventType;
}


public class SerialPinChangedEventArgs : EventArgs
{
internal SerialPinChangedEventArgs(SerialPinChange eventType)
{
	this.eventType = eventType;
}
	public SerialPinChange EventType { get{return(eventType);} }
	private SerialPinChange eventType;
}


};
