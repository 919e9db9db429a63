/*
 * Decodes handle info: the handleDataRemaining byte, a 2-byte little-endian device id, then type,
 * major version and minor version bytes, 6 bytes in all. Read(reader) keeps the result in data.
 */
using System.IO;

namespace Valvalix.HardwareAPI.Transport
{
public class HandleInfoPayloadReader : IMessageReader<HandleInfoPayload>
{
    HandleInfoPayload m_Data;
    
    public HandleInfoPayload data => m_Data;
    
    public void Read(in BinaryReader reader, out HandleInfoPayload data)
    {
        data.handleDataRemaining = reader.ReadByte();
        data.deviceId = reader.ReadUInt16();
        data.deviceType = reader.ReadByte();
        data.deviceMajorVersion = reader.ReadByte();
        data.deviceMinorVersion = reader.ReadByte();
    }

    public void Read(in BinaryReader reader) => Read(in reader, out m_Data);
}
}
