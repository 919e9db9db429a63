/*
 * Decodes gravity compensation settings: a one-byte flag, where any nonzero byte reads as true,
 * then a 4-byte float scale factor. Read(reader) keeps the result in data.
 */
using System.IO;

namespace Valvalix.HardwareAPI.Transport
{
public class GravityCompensationPayloadReader : IMessageReader<GravityCompensationPayload>
{
    GravityCompensationPayload m_Data;
    
    public GravityCompensationPayload data => m_Data;
    
    public void Read(in BinaryReader reader, out GravityCompensationPayload data)
    {
        data.enabled = reader.ReadBoolean();
        data.gravityScaleFactor = reader.ReadSingle();
    }

    public void Read(in BinaryReader reader) => Read(in reader, out m_Data);
}
}
