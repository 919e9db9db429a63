/*
 * Decodes a device orientation as four 4-byte floats read in W, X, Y, Z order, 16 bytes in all.
 * Read(reader) stores the result in data for later reads through the property.
 */
using System.IO;

namespace Valvalix.HardwareAPI.Transport
{
public class DeviceOrientationPayloadReader : IMessageReader<DeviceOrientationPayload>
{
    DeviceOrientationPayload m_Data;

    public DeviceOrientationPayload data => m_Data;

    public void Read(in BinaryReader reader, out DeviceOrientationPayload data)
    {
        data.orientationW = reader.ReadSingle();
        data.orientationX = reader.ReadSingle();
        data.orientationY = reader.ReadSingle();
        data.orientationZ = reader.ReadSingle();
    }

    public void Read(in BinaryReader reader) => Read(in reader, out m_Data);
}
}
