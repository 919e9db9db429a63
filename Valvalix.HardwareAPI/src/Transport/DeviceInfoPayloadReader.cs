/*
 * Decodes device info in a fixed order: a 2-byte little-endian id, type, major version and minor
 * version bytes, then a 16-byte Guid, 21 bytes in all. Read(reader) keeps the result in data.
 */
using System;
using System.IO;

namespace Valvalix.HardwareAPI.Transport
{
public class DeviceInfoPayloadReader : IMessageReader<DeviceInfoPayload>
{
    DeviceInfoPayload m_Data;
    
    public DeviceInfoPayload data => m_Data;
    
    public void Read(in BinaryReader reader, out DeviceInfoPayload data)
    {
        data.deviceId = reader.ReadUInt16();
        data.deviceType = reader.ReadByte();
        data.deviceMajorVersion = reader.ReadByte();
        data.deviceMinorVersion = reader.ReadByte();
        data.deviceIdExt = new Guid(reader.ReadBytes(16));
    }

    public void Read(in BinaryReader reader) => Read(in reader, out m_Data);
}
}
