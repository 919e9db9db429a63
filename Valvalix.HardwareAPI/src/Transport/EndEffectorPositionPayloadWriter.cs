/*
 * Serializes an end-effector position as its X, Y and Z components in that order. Write(writer)
 * sends the payload held in the data property.
 */
using System.IO;

namespace Valvalix.HardwareAPI.Transport
{
public class EndEffectorPositionPayloadWriter : IMessageWriter<EndEffectorPositionPayload>
{
    public EndEffectorPositionPayload data { get; set; }
    
    public void Write(in BinaryWriter writer, in EndEffectorPositionPayload data)
    {
        writer.Write(data.positionX);
        writer.Write(data.positionY);
        writer.Write(data.positionZ);
    }

    public void Write(in BinaryWriter writer) => Write(in writer, data);
}
}
