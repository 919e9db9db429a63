/*
 * Synchronous request and reply framing over a stream, with no background tasks. A caller writes
 * header bytes and payload into the send buffer through sendStreamWriter and calls Send to put
 * them on the stream. It then reads the reply into the receive buffer, checks header bytes and
 * data lengths, and decodes the payload from receiveStream. A failed check builds an exception
 * holding copies of the last message sent and of the bytes received, adds it to a list and raises
 * onException; some checks also throw it. Both buffers are fixed at bufferLength and reused for
 * every message.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using Valvalix.HardwareAPI.Runtime;

namespace Valvalix.HardwareAPI.Transport
{
    public class MessageBus : Disposable, IMessageBus
    {
        /// <summary>
        /// Raised with each recorded exception, before it is thrown when a check throws. An
        /// exception from a handler propagates to the caller of the check.
        /// </summary>
        public event Action<MessageBusException> onException;
        
        public Stream stream { get; }

        protected byte[] sendBuffer { get; }
        protected byte[] receiveBuffer { get; }
        
        public MemoryStream receiveStream { get; }
        public MemoryStream sendStream { get; }
        
        public BinaryReader receiveStreamReader { get; }
        public BinaryWriter sendStreamWriter { get; }

        protected List<MessageBusException> m_Exceptions;
        protected readonly ReaderWriterLockSlim m_Lock;
        /// <summary>
        /// Length of the last message sent, used to copy the sent bytes into exceptions about its
        /// reply.
        /// </summary>
        private int m_SentByteCount;
        public MessageBus(Stream stream, int bufferLength)
        {
            this.stream = stream;
            receiveBuffer = new byte[bufferLength];
            sendBuffer = new byte[bufferLength];
            receiveStream = new MemoryStream(receiveBuffer, 0, receiveBuffer.Length);
            sendStream = new MemoryStream(sendBuffer, 0, sendBuffer.Length);
            receiveStreamReader = new BinaryReader(receiveStream);
            sendStreamWriter = new BinaryWriter(sendStream);
            
            // Reads and discards bytes until ReadByte returns -1, before any message is exchanged.
            while (stream.ReadByte() > -1) { }
            stream.Flush();
            
            m_Exceptions = new List<MessageBusException>();
            m_Lock = new ReaderWriterLockSlim(LockRecursionPolicy.NoRecursion);
        }
        
        /// <summary>
        /// A read-only view over the live list, so exceptions added later also show through it.
        /// </summary>
        public IReadOnlyList<MessageBusException> GetExceptions() => m_Exceptions.AsReadOnly();
        
        /// <summary>
        /// Formats the first count bytes as hex. ToUpperInvariant applies to the whole item, so
        /// bytes 0x01 and 0xAB give "[0X01, 0XAB]". count must not exceed the buffer length, and a
        /// null or empty buffer gives an empty string.
        /// </summary>
        private static string FormatBytes(byte[] buffer, int count)
        {
            return buffer == null || buffer.Length == 0
                ? string.Empty
                : "[" + string.Join(", ", Enumerable.Range(0, count).Select(i => $"0x{buffer[i]:X2}".ToUpperInvariant())) + "]";
        }
        
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        protected void CheckHeaderByte(in int headerByteIndex, in byte headerByteExpected)
        {
            if (receiveBuffer[headerByteIndex] == headerByteExpected) return;
            
            // Copies headerByteIndex + 1 bytes, which is the header received so far including the
            // wrong byte; a mismatch at index 2 keeps bytes 0 to 2.
            var ex = new ReceiveHeaderException(receiveBuffer, headerByteIndex, headerByteExpected);
            m_Exceptions.Add(ex);
            onException?.Invoke(ex);
            throw ex;
        }
        
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        protected void CheckMessageLengthFixed(int dataBytesReceived, int headerBytes, int dataBytesExpected)
        {
            // Only an exact count passes. Too many bytes are recorded and reported but not thrown,
            // so the caller carries on, while too few throw. With 12 expected, 14 received is only
            // recorded and 10 received throws.
            if (dataBytesReceived == dataBytesExpected) return;

            stream.Flush();
            // The received copy spans header and data; 2 header bytes and 10 data bytes copy 12.
            var ex = new ReceiveLengthException(sendBuffer, m_SentByteCount, receiveBuffer, headerBytes + dataBytesReceived, dataBytesExpected);
            m_Exceptions.Add(ex);
            onException?.Invoke(ex);

            if(dataBytesReceived < dataBytesExpected)
                throw ex;
        }
        
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        protected void CheckMessageLengthVariable(int dataBytesReceived, int headerBytes, int dataBytesExpected)
        {
            // A variable-length reply needs at least the expected count, and more than that is
            // accepted without a record.
            if (dataBytesReceived >= dataBytesExpected) return;

            stream.Flush();
            var ex = new ReceiveLengthException(sendBuffer, m_SentByteCount, receiveBuffer, headerBytes + dataBytesReceived, dataBytesExpected);
            m_Exceptions.Add(ex);
            onException?.Invoke(ex);
            throw ex;
        }
        
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        protected void CheckMessageReadLength<TData>(int dataBytesReceived, int headerBytes, int dataBytesRead, TData data) where TData : struct
        {
            // Data the reader left unread is recorded and reported but never thrown, and the
            // decoded value is kept in the exception.
            if (dataBytesRead >= dataBytesReceived) return;

            var ex = new ReadLengthException(sendBuffer, m_SentByteCount, receiveBuffer, headerBytes + dataBytesReceived, dataBytesRead, data);
            onException?.Invoke(ex);
            m_Exceptions.Add(ex);
        }
        
        /// <summary>
        /// Resets the position after writing, so the next message starts at index 0. The length
        /// sent is kept for the exceptions of its reply.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void Send()
        {
            // Position is the message length; one header byte and an 8-byte payload give 9.
            int written = m_SentByteCount = (int)sendStream.Position;
            stream.Write(sendBuffer, 0, written);
            sendStream.Position = 0;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void WriteHeaderByte(in byte headerByte)
        {
            sendStreamWriter.Write(headerByte);
        }
        
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public byte ReceiveHeaderByte(in int index)
        {
            // Busy-spins while ReadByte returns -1. The byte is stored at the given index, so
            // header bytes sit at the start of the receive buffer.
            while (true)
            {
                int readInt = stream.ReadByte();
                if (readInt <= -1) continue;
                
                return receiveBuffer[index] = (byte) readInt;
            }
        }

        public void ReceiveHeaderBytes(in int count)
        {
            // Fills indices 0 to count - 1 in order.
            for (int i = 0; i < count; i++) ReceiveHeaderByte(in i);
        }
        
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public int ReceiveDataBytes(in int offset)
        {
            // A single Read may return fewer bytes than the reply holds, and the length checks
            // compare this count with what is expected. receiveStream is set to offset so that
            // decoding starts at the first data byte.
            var received = stream.Read(receiveBuffer, offset, receiveBuffer.Length - offset);
            receiveStream.Position = offset;
            return received;
        }
        
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public int ReceiveDataBytes(in int offset, in int minimumBytesToReceive)
        {
            int received = 0;
            do
            {
                // Each pass appends after the bytes already read. With offset 2, a first Read of 4
                // bytes puts the next Read at index 6. A Read that returns 0 adds nothing and the
                // loop continues.
                int bufferIndex = offset + received;
                received += stream.Read(receiveBuffer, bufferIndex, receiveBuffer.Length - bufferIndex);
            } while (received < minimumBytesToReceive);
            
            receiveStream.Position = offset;
            
            return received;
        }
        
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public int Write<TData, TWriter>(in TWriter writer, in TData data) where TData : struct where TWriter : IMessageWriter<TData>
        {
            var nonConstWriter = (IMessageWriter<TData>) writer;
            var binaryWriter = sendStreamWriter;
            // The byte count comes from the stream position before and after the write, so the
            // writer does not report it itself.
            nonConstWriter.Write(in binaryWriter, in data, out var written);
            return written;
        }
        
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void Write(int paddingBytes, byte value = 0)
        {
            // A zero or negative paddingBytes writes nothing.
            for (int i = 0; i < paddingBytes; i++) sendStreamWriter.Write(value);
        }
        
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public TData Read<TData, TReader>(in int dataBytesReceived, in int headerBytes, in TReader reader) where TData : struct where TReader : IMessageReader<TData>
        {
            var nonConstReader = (IMessageReader<TData>) reader;
            var binaryReader = receiveStreamReader;
            // Reads from receiveStream's current position, which ReceiveDataBytes sets to the data
            // offset.
            nonConstReader.Read(in binaryReader, out var messageData, out var bytesRead);
            CheckMessageReadLength(dataBytesReceived, headerBytes, bytesRead, messageData);

            return messageData;
        }
        
        /// <summary>
        /// Runs under the dispose lock before PerformDispose, and a stream that is already disposed
        /// is tolerated.
        /// </summary>
        protected override void BeginDispose()
        {
            try
            {
                stream?.Dispose();
            }
            catch (ObjectDisposedException)
            {
                // ignored
            }
            m_Lock.Dispose();
        }

        public class MessageBusException : Exception
        {
            /// <summary>
            /// Copies the first count bytes, so the exception keeps them after the shared buffer is
            /// reused. A count beyond the buffer length throws IndexOutOfRangeException.
            /// </summary>
            protected static byte[] CopyBuffer(byte[] buffer, int count)
            {
                var copy = new byte[count];
                for (var i = 0; i < count; i++) copy[i] = buffer[i];
                return copy;
            }
        }
        
        [Serializable]
        public class ReadLengthException : MessageBusException, IBytesReceivedException
        {
            public byte[] bytesSent { get; }
            public byte[] bytesReceived { get; }
            public int bytesRead { get; }
            /// <summary>
            /// The decoded value, boxed because data is typed as object.
            /// </summary>
            public object data { get; }
            public ReadLengthException(byte[] sendBuffer, int bytesSent, byte[] receiveBuffer, int bytesReceived, int bytesRead, object data) : base()
            {
                this.bytesSent = CopyBuffer(sendBuffer, bytesSent);
                this.bytesReceived = CopyBuffer(receiveBuffer, bytesReceived);
                this.bytesRead = bytesRead;
                this.data = data;
            }
        }
        
        public class ReceiveHeaderException : MessageBusException
        {
            public byte[] headerCodesReceived { get; }
            public byte headerByteExpected { get; }
            public ReceiveHeaderException(byte[] receiveBuffer, int headerByteIndex, byte headerByteExpected) : base()
            {
                headerCodesReceived = CopyBuffer(receiveBuffer, headerByteIndex + 1);
                this.headerByteExpected = headerByteExpected;
            }
        }

        [Serializable]
        public class ReceiveLengthException : MessageBusException, IBytesReceivedException
        {
            public byte[] bytesSent { get; }
            public byte[] bytesReceived { get; }
            public int expectedDataLength { get; }
            public ReceiveLengthException(byte[] sendBuffer, int bytesSent, byte[] receiveBuffer, int bytesReceived, int expectedDataLength) : base()
            {
                this.bytesSent = CopyBuffer(sendBuffer, bytesSent);
                this.bytesReceived = CopyBuffer(receiveBuffer, bytesReceived);
                this.expectedDataLength = expectedDataLength;
            }
        }
        
        public interface IBytesReceivedException
        {
            byte[] bytesReceived { get; }
        }
    }
}
