/*
 * Decodes joint states as six 4-byte floats, 24 bytes: the angles of encoders 1 to 3, then their
 * velocities in the same order. Read(reader) keeps the result in data.
 */
using System.IO;

namespace Valvalix.HardwareAPI.Transport
{
public class JointStatesPayloadReader : IMessageReader<JointStatesPayload>
{
    JointStatesPayload m_Data;
    
    public JointStatesPayload data => m_Data;
    
    public void Read(in BinaryReader reader, out JointStatesPayload data)
    {
        data.encoder1Angle = reader.ReadSingle();
        data.encoder2Angle = reader.ReadSingle();
        data.encoder3Angle = reader.ReadSingle();
        data.encoder1Velocity = reader.ReadSingle();
        data.encoder2Velocity = reader.ReadSingle();
        data.encoder3Velocity = reader.ReadSingle();
    }

    public void Read(in BinaryReader reader) => Read(in reader, out m_Data);
}
}
