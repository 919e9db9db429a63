/*
 * Decodes an extended firmware version id as a Guid. Read(reader) keeps the result in data.
 */
using System;
using System.IO;

namespace Valvalix.HardwareAPI.Transport
{
public class FirmwareVersionExtPayloadReader : IMessageReader<FirmwareVersionExtPayload>
{
    FirmwareVersionExtPayload m_Data;
    
    public FirmwareVersionExtPayload data => m_Data;
    
    public void Read(in BinaryReader reader, out FirmwareVersionExtPayload data)
    {
        // A leading byte is read and discarded so that the 16 Guid bytes are taken from the right
        // position.
        reader.ReadByte();
        data.firmwareVersionId = new Guid(reader.ReadBytes(16));
    }

    public void Read(in BinaryReader reader) => Read(in reader, out m_Data);
}
}
