/*
 * Decodes the device power status from one byte, kept as a raw number rather than mapped to a
 * named value. Read(reader) stores the result in data.
 */
using System.IO;

namespace Valvalix.HardwareAPI.Transport
{
public class DevicePowerPayloadReader : IMessageReader<DevicePowerPayload>
{
    DevicePowerPayload m_Data;
    
    public DevicePowerPayload data => m_Data;
    
    public void Read(in BinaryReader reader, out DevicePowerPayload data)
    {
        data.powerStatus = reader.ReadByte();
    }

    public void Read(in BinaryReader reader) => Read(in reader, out m_Data);
}
}
