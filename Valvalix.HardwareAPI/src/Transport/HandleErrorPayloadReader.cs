/*
 * Decodes a handle error as a 2-byte little-endian device id followed by a one-byte error code, 3
 * bytes in all. Read(reader) keeps the result in data.
 */
using System.IO;

namespace Valvalix.HardwareAPI.Transport
{
public class HandleErrorPayloadReader : IMessageReader<HandleErrorPayload>
{
    HandleErrorPayload m_Data;
    
    public HandleErrorPayload data => m_Data;
    
    public void Read(in BinaryReader reader, out HandleErrorPayload data)
    {
        data.deviceId = reader.ReadUInt16();
        data.errorCode = reader.ReadByte();
    }

    public void Read(in BinaryReader reader) => Read(in reader, out m_Data);
}
}
