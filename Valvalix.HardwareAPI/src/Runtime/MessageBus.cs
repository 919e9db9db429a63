/*
 * Moves messages between a raw stream and two fixed-size byte buffers, each wrapped in a
 * MemoryStream with a BinaryReader or BinaryWriter. A send builds its bytes through
 * sendStreamWriter, then Send pushes them out and rewinds. A receive fills the receive buffer with
 * header bytes and then data bytes, after which readers parse from receiveStreamReader. The onSend
 * and onReceive events expose the raw bytes of each transfer.
 */
using System;
using System.IO;
using Valvalix.HardwareAPI.Protocol;


namespace Valvalix.HardwareAPI.Runtime
{
  public class MessageBus : IMessageBus
  {
    public event Action<byte[], int, int>    onSend;
    public event Action<byte[], int, int> onReceive;


    public  Stream     stream { get; }
    private byte[] sendBuffer { get; }
    private byte[] receiveBuffer { get; }
    public  MemoryStream  receiveStream { get; }
    public  MemoryStream    sendStream { get; }
    public  BinaryReader receiveStreamReader { get; }
    public  BinaryWriter   sendStreamWriter { get; }


    public MessageBus(Stream stream, int bufferLength)
    {
      this.stream = stream;

      // Both buffers hold bufferLength bytes, and a MemoryStream over an existing array cannot
      // grow. A message therefore never exceeds bufferLength.
      receiveBuffer = new byte[bufferLength];
      sendBuffer    = new byte[bufferLength];
      receiveStream = new MemoryStream(receiveBuffer, 0, receiveBuffer.Length);
      sendStream    = new MemoryStream(sendBuffer   , 0, sendBuffer   .Length);
      receiveStreamReader = new BinaryReader(receiveStream);
      sendStreamWriter    = new BinaryWriter(sendStream);

      stream.Flush();
    }


    public void Send()
    {
      // The writer's position marks the end of the message built since the last Send. For example,
      // a header byte plus 8 data bytes leaves position 9, and exactly 9 bytes are written.
      int sendMessageLength = (int)sendStream.Position;
      stream.Write(sendBuffer, 0, sendMessageLength);
      onSend?.Invoke(sendBuffer, 0, sendMessageLength);

      // Rewinding lets the next message start at index 0. Stale bytes past its end are never sent,
      // because Send writes only up to Position.
      sendStream.Position = 0;
    }


    public void WriteHeaderByte(in byte headerByte) => sendStreamWriter.Write(headerByte);

    public byte ReceiveHeaderByte(in int index)
    {
      int receivedByte;

      // ReadByte returns -1 at the end of the stream, so this keeps reading until it gets an
      // actual byte value from 0 to 255.
      do { receivedByte = stream.ReadByte(); }
      while (receivedByte <= -1);

      return receiveBuffer[index] = (byte)receivedByte;
    }

    public void ReceiveHeaderBytes(in int count)
    { for (int i = 0; i < count; ++i) ReceiveHeaderByte(i); }

    public int ReceiveDataBytes(in int offset)
    {
      // A single Read fills from offset toward the end of the buffer and can return fewer bytes
      // than are pending. The count is returned so the caller can check it.
      int bytesRead = stream.Read(receiveBuffer, offset, receiveBuffer.Length - offset);

      // The event sees header and data together from index 0. The receive stream is then
      // positioned at offset, so parsing starts at the first data byte.
      onReceive?.Invoke(receiveBuffer, 0, offset + bytesRead);
      receiveStream.Position  = offset;

      return bytesRead;
    }


    public static void CheckHeaderCode(in byte actual, in byte expected)
    { if (actual != expected) throw new IOException("Unexpected response header code."); }

    public static void CheckHeaderCodes(in byte[] actual, in byte[] expected)
    { for (int i = 0; i < expected.Length; ++i) CheckHeaderCode(actual[i], expected[i]); }

    public static void CheckMessageLengthVariable(int actual, int expected)
    { if (actual < expected) throw new IOException("Unexpected response message length."); }

    public static void CheckMessageLengthFixed(int actual, int expected)
    { if (actual != expected) throw new IOException("Unexpected response message length."); }

    public static void CheckMessageReadLength(int actual, int expected)
    { if (actual != expected) throw new IOException("Message read error."); }


    public int Write<TData, TWriter>(in TWriter writer, in TData data)
      where TData : struct
      where TWriter : IMessageWriter<TData>
    {
      ((IMessageWriter<TData>)writer).Write(sendStreamWriter, data, out int streamWriteLength);
      return streamWriteLength;
    }

    public void Write(int paddingBytes, byte value = 0)
    { for (int i = 0; i < paddingBytes; ++i) sendStreamWriter.Write(value); }

    public TData Read<TData, TReader>(in int dataBytesReceived, in TReader reader)
      where TData : struct
      where TReader : IMessageReader<TData>
    {
      ((IMessageReader<TData>)reader).Read(receiveStreamReader, out var responseData, out int readBytes);

      // The parser must consume exactly the data bytes received. For example, 8 received but 6
      // read throws.
      CheckMessageReadLength(readBytes, dataBytesReceived);

      return responseData;
    }


    protected virtual void PrepareDispose() {}
    protected virtual void PerformDispose() {}

    /// <summary>
    /// Each stage catches ObjectDisposedException, so an already disposed stream or subclass does
    /// not stop the steps after it. The flush runs before the stream is disposed.
    /// </summary>
    public void Dispose()
    {
      try
      {
        try { stream.Flush(); }
        catch (ObjectDisposedException) {}
        stream.Dispose();
      }
      catch (ObjectDisposedException) {}

      try
      {
        try { PrepareDispose(); }
        catch (ObjectDisposedException) {}
        PerformDispose();
      }
      catch (ObjectDisposedException) {}
    }
  }
}
