/*
 * Adds a loaded protocol definition to the message bus. It builds two lookup tables that map each
 * header code to a message type, one for host types and one for device types, and raises an event
 * whenever a protocol is loaded.
 */
using Valvalix.HardwareAPI.Protocol;

using System;
using System.Collections.Generic;


namespace Valvalix.HardwareAPI.Runtime
{
  public class ProtocolDefinedConnection
    : MessageBus
  {
    public event Action<ProtocolDefinition>       onLoadProtocol;
    public       ProtocolDefinition protocol { get; private set; }

    private MessageType[] m_ReqTypeTable;
    private MessageType[] m_ResTypeTable;


    public ProtocolDefinedConnection(System.IO.Stream stream, int bufferLength)
      : base(stream, bufferLength) {}

    private MessageType[] BuildMessageTable(IEnumerable<MessageType> messageTypes)
    {
      // Indexed directly by header code, 0 to 255. Codes with no type stay null.
      MessageType[] messageTable = new MessageType[byte.MaxValue + 1];

      foreach (MessageType type in messageTypes)
        messageTable[type.headerType.code] = type;

      return messageTable;
    }

    public void LoadProtocolDefinition(ProtocolDefinition protocol)
    {
      this.protocol  = protocol;
      m_ReqTypeTable = BuildMessageTable(protocol.hostMessageTypes);
      m_ResTypeTable = BuildMessageTable(protocol.deviceMessageTypes);

      // The event fires only after both tables are rebuilt, so handlers see the new protocol and
      // its tables together.
      onLoadProtocol?.Invoke(protocol);
    }
  }
}
