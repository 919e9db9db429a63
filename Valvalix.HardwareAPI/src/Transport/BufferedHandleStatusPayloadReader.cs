/*
 * Decodes a handle status message and puts its variable-length user data into a reusable byte
 * array at a set offset, instead of allocating a new array on each read. The parameterless
 * constructor creates a 255-byte array at offset 0, and the other constructor takes a caller's
 * array and offset. The four-argument Read points the fields at another target for one call and
 * then restores them, so later reads use the default target again.
 */
using System.IO;

namespace Valvalix.HardwareAPI.Transport
{
public class BufferedHandleStatusPayloadReader : BufferedReaderBase, IMessageReader<BufferedHandleStatusPayload>
{
    BufferedHandleStatusPayload m_Data;
    
    public BufferedHandleStatusPayload data => m_Data;
    /// <summary>
    /// The payload returned by Read holds a reference to this array, not a copy of its bytes.
    /// </summary>
    public byte[] userDataBuffer;
    public int userDataOffset;

    public BufferedHandleStatusPayloadReader()
    {
        userDataBuffer = new byte[255];
        userDataOffset = 0;
    }

    public BufferedHandleStatusPayloadReader(byte[] userDataBuffer, int userDataOffset)
    {
        this.userDataBuffer = userDataBuffer;
        this.userDataOffset = userDataOffset;
    }

    public void Read(in BinaryReader reader, out BufferedHandleStatusPayload data)
    {
        data.deviceId = reader.ReadUInt16();
        data.errorFlag = reader.ReadByte();
        data.hallEffectSensorLevel = reader.ReadByte();
        data.orientationW = reader.ReadSingle();
        data.orientationX = reader.ReadSingle();
        data.orientationY = reader.ReadSingle();
        data.orientationZ = reader.ReadSingle();
        // The buffer and offset are captured before ReadIntoBuffer fills the buffer; it takes them
        // as in parameters, so neither is replaced or advanced.
        data.userDataBuffer = userDataBuffer;
        data.userDataOffset = userDataOffset;
        // The length prefix is read as the argument, so it is the byte right after the orientation
        // floats. The count that ReadIntoBuffer returns is stored as a byte.
        data.userDataLength = (byte)ReadIntoBuffer(in reader, ref userDataBuffer, ref userDataOffset, reader.ReadByte());
    }

    public void Read(in BinaryReader reader, in byte[] userDataBuffer, in int userDataOffset, out BufferedHandleStatusPayload data)
    {
        // Without this restore, a one-off target would become the target for every later read.
        var previousBuffer = this.userDataBuffer;
        var previousOffset = this.userDataOffset;
        this.userDataBuffer = userDataBuffer;
        this.userDataOffset = userDataOffset;
        Read(in reader, out data);
        this.userDataBuffer = previousBuffer;
        this.userDataOffset = previousOffset;
    }

    public void Read(in BinaryReader reader) => Read(in reader, out m_Data);
}
}
