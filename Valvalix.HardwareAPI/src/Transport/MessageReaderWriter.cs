/*
 * Runs message readers and writers over a BinaryReader or BinaryWriter and reports how many bytes
 * each one consumed or produced. It takes the base stream's position before and after the call, so
 * the base stream must support Position. BufferedReaderBase copies a fixed number of bytes into a
 * caller's buffer.
 */
using System.IO;

namespace Valvalix.HardwareAPI.Transport
{
    public class BufferedReaderBase
    {
        protected int ReadIntoBuffer(in BinaryReader reader, in byte[] buffer, in int offset, in int length)
        {
            // Reads one byte at a time at offset + i; ReadByte throws EndOfStreamException if the
            // stream ends before length bytes. The return value is always length.
            for (var i = 0; i < length; i++) buffer[offset + i] = reader.ReadByte();

            return length;
        }
    }

    public static class MessageReaderExtensions
    {
        public static void Read(this IMessageReader messageReader, in BinaryReader reader, out int length)
        {
            var baseStream = reader.BaseStream;
            long position = baseStream.Position;
            messageReader.Read(in reader);
            // The difference is cast unchecked, so a span beyond the int range would wrap instead
            // of throwing.
            length = unchecked((int)(baseStream.Position - position));
        }
        
        public static void Read<T>(this IMessageReader<T> messageReader, in BinaryReader reader, out T data, out int length) where T : struct
        {
            var baseStream = reader.BaseStream;
            long position = baseStream.Position;
            messageReader.Read(in reader, out data);
            length = unchecked((int)(baseStream.Position - position));
        }
    }

    public static class MessageWriterExtensions
    {
        public static void Write(this IMessageWriter messageWriter, in BinaryWriter writer, out int length)
        {
            var baseStream = writer.BaseStream;
            long position = baseStream.Position;
            messageWriter.Write(in writer);
            length = unchecked((int)(baseStream.Position - position));
        }
        
        public static void Write<T>(this IMessageWriter<T> messageWriter, in BinaryWriter writer, in T data, out int length) where T : struct
        {
            var baseStream = writer.BaseStream;
            long position = baseStream.Position;
            messageWriter.Write(in writer, in data);
            length = unchecked((int)(baseStream.Position - position));
        }
    }
}
