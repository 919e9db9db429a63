/*
 * Decodes an extended device id as a Guid. Read(reader) keeps the result in data.
 */
using System;
using System.IO;

namespace Valvalix.HardwareAPI.Transport
{
public class DeviceIdExtPayloadReader : IMessageReader<DeviceIdExtPayload>
{
    DeviceIdExtPayload m_Data;
    
    public DeviceIdExtPayload data => m_Data;
    
    public void Read(in BinaryReader reader, out DeviceIdExtPayload data)
    {
        reader.ReadByte();
        // If the stream ends early, ReadBytes returns fewer than 16 bytes and the Guid constructor
        // throws.
        data.deviceId = new Guid(reader.ReadBytes(16));
    }

    public void Read(in BinaryReader reader) => Read(in reader, out m_Data);
}
}
