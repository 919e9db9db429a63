/*
 * Serializes joint torques for motors 1, 2 and 3 in that order. Write(writer) sends the payload
 * held in the data property.
 */
using System.IO;

namespace Valvalix.HardwareAPI.Transport
{
public class JointTorquesPayloadWriter : IMessageWriter<JointTorquesPayload>
{
    public JointTorquesPayload data { get; set; }
    
    public void Write(in BinaryWriter writer, in JointTorquesPayload data)
    {
        writer.Write(data.motor1Torque);
        writer.Write(data.motor2Torque);
        writer.Write(data.motor3Torque);
    }

    public void Write(in BinaryWriter writer) => Write(in writer, data);
}
}
