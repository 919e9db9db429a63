/*
 * Writes handedness as a single byte, the form DeviceHandednessPayloadReader reads back.
 * Write(writer) sends the payload held in data.
 */
using System.IO;

namespace Valvalix.HardwareAPI.Transport
{
public class DeviceHandednessPayloadWriter : IMessageWriter<DeviceHandednessPayload>
{
    public DeviceHandednessPayload data { get; set; }
    
    public void Write(in BinaryWriter writer, in DeviceHandednessPayload data)
    {
        writer.Write((byte)data.handedness);
    }

    public void Write(in BinaryWriter writer) => Write(in writer, data);
}
}
