/*
 * Decodes a handle status: a 2-byte id, error flag and sensor level bytes, four orientation
 * floats, then length-prefixed user data in an array newly allocated on each call. Read(reader)
 * keeps the result in data.
 */
using System.IO;

namespace Valvalix.HardwareAPI.Transport
{
public class HandleStatusPayloadReader : IMessageReader<HandleStatusPayload>
{
    HandleStatusPayload m_Data;
    
    public HandleStatusPayload data => m_Data;
    
    public void Read(in BinaryReader reader, out HandleStatusPayload data)
    {
        data.deviceId = reader.ReadUInt16();
        data.errorFlag = reader.ReadByte();
        data.hallEffectSensorLevel = reader.ReadByte();
        data.orientationW = reader.ReadSingle();
        data.orientationX = reader.ReadSingle();
        data.orientationY = reader.ReadSingle();
        data.orientationZ = reader.ReadSingle();
        // The length byte is read first, as the argument. If the stream ends early, ReadBytes
        // returns a shorter array rather than throwing.
        data.userData = reader.ReadBytes(reader.ReadByte());
    }

    public void Read(in BinaryReader reader) => Read(in reader, out m_Data);
}
}
