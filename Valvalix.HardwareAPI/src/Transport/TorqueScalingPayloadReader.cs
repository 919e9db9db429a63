/*
 * Decodes torque scaling as a single byte flag where any nonzero value reads as true. Read(reader)
 * keeps the result in data.
 */
using System.IO;

namespace Valvalix.HardwareAPI.Transport
{
public class TorqueScalingPayloadReader : IMessageReader<TorqueScalingPayload>
{
    TorqueScalingPayload m_Data;
    
    public TorqueScalingPayload data => m_Data;
    
    public void Read(in BinaryReader reader, out TorqueScalingPayload data)
    {
        data.enabled = reader.ReadBoolean();
    }

    public void Read(in BinaryReader reader) => Read(in reader, out m_Data);
}
}
