/*
 * Reads one byte and casts it to Handedness. The cast accepts any byte value, including values
 * that no enum member names. Read(reader) keeps the result in data.
 */
using System.IO;

namespace Valvalix.HardwareAPI.Transport
{
public class DeviceHandednessPayloadReader : IMessageReader<DeviceHandednessPayload>
{
    DeviceHandednessPayload m_Data;
    
    public DeviceHandednessPayload data => m_Data;
    
    public void Read(in BinaryReader reader, out DeviceHandednessPayload data)
    {
        data.handedness = (Handedness)reader.ReadByte();
    }

    public void Read(in BinaryReader reader) => Read(in reader, out m_Data);
}
}
