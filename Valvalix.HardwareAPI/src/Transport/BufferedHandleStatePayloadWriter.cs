/*
 * Serializes a handle state whose user data is a slice of a caller-owned byte array: device id,
 * length, then that slice. Write(writer) sends the payload held in the data property.
 */
using System.IO;

namespace Valvalix.HardwareAPI.Transport
{
public class BufferedHandleStatePayloadWriter : IMessageWriter<BufferedHandleStatePayload>
{
    public BufferedHandleStatePayload data { get; set; }
    
    public void Write(in BinaryWriter writer, in BufferedHandleStatePayload data)
    {
        writer.Write(data.deviceId);
        writer.Write(data.userDataLength);
        // With a null buffer the length is still written, but no bytes follow it.
        if(data.userDataBuffer != null)
        {
            writer.Write(data.userDataBuffer, data.userDataOffset, data.userDataLength);
        }
    }

    public void Write(in BinaryWriter writer) => Write(in writer, data);
}
}
