/*
 * Serializes a handle error payload by writing only its device id to the stream. Write(writer)
 * sends the payload held in data.
 */
using System.IO;

namespace Valvalix.HardwareAPI.Transport
{
public class HandleErrorPayloadWriter : IMessageWriter<HandleErrorPayload>
{
    public HandleErrorPayload data { get; set; }
    
    public void Write(in BinaryWriter writer, in HandleErrorPayload data)
    {
        writer.Write(data.deviceId);
    }

    public void Write(in BinaryWriter writer) => Write(in writer, data);
}
}
