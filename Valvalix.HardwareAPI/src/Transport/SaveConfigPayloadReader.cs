/*
 * Decodes the save-config payload as one byte stored in parametersUpdated as a raw number.
 * Read(reader) keeps the result in data.
 */
using System.IO;

namespace Valvalix.HardwareAPI.Transport
{
public class SaveConfigPayloadReader : IMessageReader<SaveConfigPayload>
{
    SaveConfigPayload m_Data;
    
    public SaveConfigPayload data => m_Data;
    
    public void Read(in BinaryReader reader, out SaveConfigPayload data)
    {
        data.parametersUpdated = reader.ReadByte();
    }

    public void Read(in BinaryReader reader) => Read(in reader, out m_Data);
}
}
