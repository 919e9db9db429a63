/*
 * Serializes an end-effector force as its X, Y and Z components in that order. Write(writer) sends
 * the payload held in the data property.
 */
using System.IO;

namespace Valvalix.HardwareAPI.Transport
{
public class EndEffectorForcePayloadWriter : IMessageWriter<EndEffectorForcePayload>
{
    public EndEffectorForcePayload data { get; set; }
    
    public void Write(in BinaryWriter writer, in EndEffectorForcePayload data)
    {
        writer.Write(data.forceX);
        writer.Write(data.forceY);
        writer.Write(data.forceZ);
    }

    public void Write(in BinaryWriter writer) => Write(in writer, data);
}
}
