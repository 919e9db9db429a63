/*
 * Serializes torque scaling as its enabled flag alone. Write(writer) sends the payload held in the
 * data property.
 */
using System.IO;

namespace Valvalix.HardwareAPI.Transport
{
public class TorqueScalingPayloadWriter : IMessageWriter<TorqueScalingPayload>
{
    public TorqueScalingPayload data { get; set; }
    
    public void Write(in BinaryWriter writer, in TorqueScalingPayload data)
    {
        writer.Write(data.enabled);
    }

    public void Write(in BinaryWriter writer) => Write(in writer, data);
}
}
