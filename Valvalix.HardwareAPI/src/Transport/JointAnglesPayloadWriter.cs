/*
 * Serializes joint angles for motors 1, 2 and 3 in that order. Write(writer) sends the payload
 * held in the data property.
 */
using System.IO;

namespace Valvalix.HardwareAPI.Transport
{
public class JointAnglesPayloadWriter : IMessageWriter<JointAnglesPayload>
{
    public JointAnglesPayload data { get; set; }
    
    public void Write(in BinaryWriter writer, in JointAnglesPayload data)
    {
        writer.Write(data.motor1Angle);
        writer.Write(data.motor2Angle);
        writer.Write(data.motor3Angle);
    }

    public void Write(in BinaryWriter writer) => Write(in writer, data);
}
}
