/*
 * Decodes the device temperature as a single 4-byte float with no unit conversion. Read(reader)
 * stores the result in data for later use through the property.
 */
using System.IO;

namespace Valvalix.HardwareAPI.Transport
{
public class DeviceTemperaturePayloadReader : IMessageReader<DeviceTemperaturePayload>
{
    DeviceTemperaturePayload m_Data;
    
    public DeviceTemperaturePayload data => m_Data;
    
    public void Read(in BinaryReader reader, out DeviceTemperaturePayload data)
    {
        data.temperature = reader.ReadSingle();
    }

    public void Read(in BinaryReader reader) => Read(in reader, out m_Data);
}
}
