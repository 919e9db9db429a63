/*
 * Wraps calls on message readers and writers so they also report how many bytes each call consumed
 * or produced. The count is the change in the underlying stream's Position across the call.
 */
using System.IO;


namespace Valvalix.HardwareAPI.Runtime
{
  public static class MessageReaderExtensions
  {
    public static void Read(this IMessageReader messageReader, in BinaryReader reader, out int length)
    {
      Stream stream   = reader.BaseStream;

      // Position is sampled just before and just after the wrapped Read. For example, 1 before and
      // 9 after gives a length of 8.
      long before = stream.Position;
      messageReader.Read(reader);
      long after  = stream.Position;

      length = (int)(after - before);
    }

    public static void Read<T>(this IMessageReader<T> messageReader, in BinaryReader reader, out T data, out int length)
      where T : struct
    {
      Stream stream = reader.BaseStream;

      long before = stream.Position;
      messageReader.Read(reader, out data);
      long after  = stream.Position;

      length = (int)(after - before);
    }
  }

  public static class MessageWriterExtensions
  {
    public static void Write(this IMessageWriter messageWriter, in BinaryWriter writer, out int length)
    {
      Stream stream = writer.BaseStream;

      // The same measurement applies to writes. On MessageBus the send stream is rewound to 0
      // after every Send, so these positions count from the start of the current message.
      long before = stream.Position;
      messageWriter.Write(writer);
      long after  = stream.Position;

      length = (int)(after - before);
    }

    public static void Write<T>(this IMessageWriter<T> messageWriter, in BinaryWriter writer, in T data, out int length)
      where T : struct
    {
      Stream stream = writer.BaseStream;

      long before = stream.Position;
      messageWriter.Write(writer, data);
      long after  = stream.Position;

      length = (int)(after - before);
    }
  }
}
