/*
 * Serializes gravity compensation as the enabled flag and then the scale factor, the order
 * GravityCompensationPayloadReader reads them in. Write(writer) sends the payload in data.
 */
using System.IO;

namespace Valvalix.HardwareAPI.Transport
{
public class GravityCompensationPayloadWriter : IMessageWriter<GravityCompensationPayload>
{
    public GravityCompensationPayload data { get; set; }
    
    public void Write(in BinaryWriter writer, in GravityCompensationPayload data)
    {
        writer.Write(data.enabled);
        writer.Write(data.gravityScaleFactor);
    }

    public void Write(in BinaryWriter writer) => Write(in writer, data);
}
}
