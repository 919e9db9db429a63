/*
 * Decodes motor currents as three 4-byte floats for motors 1, 2 and 3 in that order, 12 bytes in
 * all. Read(reader) keeps the result in data.
 */
using System.IO;

namespace Valvalix.HardwareAPI.Transport
{
public class MotorCurrentsPayloadReader : IMessageReader<MotorCurrentsPayload>
{
    MotorCurrentsPayload m_Data;
    
    public MotorCurrentsPayload data => m_Data;
    
    public void Read(in BinaryReader reader, out MotorCurrentsPayload data)
    {
        data.motor1Current = reader.ReadSingle();
        data.motor2Current = reader.ReadSingle();
        data.motor3Current = reader.ReadSingle();
    }

    public void Read(in BinaryReader reader) => Read(in reader, out m_Data);
}
}
