/*
 * Decodes end-effector state as six 4-byte floats, 24 bytes: position X, Y, Z, then velocity X, Y,
 * Z. Read(reader) keeps the result in data, and the out overload lets a caller decode into its own
 * variable.
 */
using System.IO;

namespace Valvalix.HardwareAPI.Transport
{
public class EndEffectorStatePayloadReader : IMessageReader<EndEffectorStatePayload>
{
    EndEffectorStatePayload m_Data;
    
    public EndEffectorStatePayload data => m_Data;
    
    public void Read(in BinaryReader reader, out EndEffectorStatePayload data)
    {
        data.positionX = reader.ReadSingle();
        data.positionY = reader.ReadSingle();
        data.positionZ = reader.ReadSingle();
        data.velocityX = reader.ReadSingle();
        data.velocityY = reader.ReadSingle();
        data.velocityZ = reader.ReadSingle();
    }

    public void Read(in BinaryReader reader) => Read(in reader, out m_Data);
}
}
