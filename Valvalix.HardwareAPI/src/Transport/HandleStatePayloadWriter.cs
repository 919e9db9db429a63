/*
 * Serializes a handle state as device id, a one-byte length, then the user data bytes.
 * Write(writer) sends the payload held in data.
 */
using System.IO;

namespace Valvalix.HardwareAPI.Transport
{
public class HandleStatePayloadWriter : IMessageWriter<HandleStatePayload>
{
    public HandleStatePayload data { get; set; }
    
    public void Write(in BinaryWriter writer, in HandleStatePayload data)
    {
        writer.Write(data.deviceId);
        // Null user data goes out as length 0 with no bytes after it. Since the prefix is one
        // byte, it can express lengths of 0 to 255.
        if(data.userData == null)        
        {
            writer.Write((byte)0);
        }
        else
        {
            writer.Write((byte)data.userData.Length);
            writer.Write(data.userData);
        }
    }

    public void Write(in BinaryWriter writer) => Write(in writer, data);
}
}
