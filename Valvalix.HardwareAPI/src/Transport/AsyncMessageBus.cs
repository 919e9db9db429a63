/*
 * Carries messages over a stream with two long-running tasks: Send writes a staged message buffer
 * to the stream, and Receive reads a header byte and passes it to the subclass's ReadMessage. The
 * constructor starts both tasks and spins until each has entered its warmup wait. It then flushes
 * the stream and raises the count to 3 to release them. Writers stage one message at a time under
 * the write mutex and raise a flag that Send clears once the message is written. Readers poll a
 * payload slot or a response object until it is set or the read timeout passes. A fault in either
 * task is stored under its own mutex and rethrown to the waiting writers, readers and constructor.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Valvalix.HardwareAPI.Runtime;
using static System.TimeSpan;

namespace Valvalix.HardwareAPI.Transport
{
    public abstract class AsyncMessageBus : TaskHost, IMessageBus
    {
        /// <summary>
        /// Base for responses whose fields are filled in place. Subclasses set received and
        /// headerCode, and mutex guards them against the reader waiting on them.
        /// </summary>
        public abstract class VariegatedResponse
        {
            public bool received { get; protected set; }
            public byte headerCode { get; protected set; }
            public readonly object mutex;

            protected VariegatedResponse()
            {
                mutex = new object();
            }

            /// <summary>
            /// Clears the received mark. WaitForReceive does not clear it, so a response stays
            /// received until this runs.
            /// </summary>
            public virtual void Reset()
            {
                received = false;
                headerCode = 0x00;
            }
        }
        
        public Stream stream { get; }
        
        /// <summary>
        /// Bus-level source, linked to the constructor token when one is given. Its token goes to
        /// both tasks and is checked by writers and readers.
        /// </summary>
        private CancellationTokenSource m_CancellationTokenSource;
        private CancellationToken m_CancellationToken;
        private Exception m_ReceiveException;
        private Exception m_SendException;
        /// <summary>
        /// Staging buffer for one outgoing message, so bufferLength bounds the largest message.
        /// Writing past it makes the fixed-size MemoryStream throw NotSupportedException.
        /// </summary>
        private byte[] m_WriteBuffer;
        private Stream m_WriteStream;
        protected readonly BinaryWriter m_BinaryWriter;
        protected readonly BinaryReader m_BinaryReader;
        private object m_WriteMutex;
        private object m_SendMutex;
        private System.Diagnostics.Stopwatch m_WriteStopwatch;
        /// <summary>
        /// A writer sets this once a message is staged. Send clears it after writing the message,
        /// and a writer that timed out clears it when it takes the message back.
        /// </summary>
        private bool m_WriteFlag;
        /// <summary>
        /// Warmup counter: each task adds 1 when it enters its wait, and the constructor waits for
        /// 2 and then adds the third, which releases both tasks.
        /// </summary>
        private long m_Warmup;
        private TimeSpan m_WriteTimeout;

        public TimeSpan writeTimeout
        {
            get
            {
                // Takes the write mutex, so reading or setting the timeout waits for any write in
                // progress to finish.
                lock (m_WriteMutex)
                {
                    return m_WriteTimeout;
                }
            }
            set
            {
                lock (m_WriteMutex)
                {
                    m_WriteTimeout = value;
                }
            }
        }

        private TimeSpan m_ReadTimeout;
        public TimeSpan readTimeout => m_ReadTimeout;

        private object m_SendExceptionMutex;
        private object m_ReceiveExceptionMutex;

        protected AsyncMessageBus(Stream stream, int bufferLength, int millisecondsTimeoutPerWrite = 100, int millisecondsTimeoutPerRead = 100, CancellationToken cancellationToken = default)
        {
            m_WriteTimeout = FromMilliseconds(millisecondsTimeoutPerWrite);
            m_ReadTimeout = FromMilliseconds(millisecondsTimeoutPerRead);

            this.stream = stream;
            m_WriteBuffer = new byte[bufferLength];
            m_WriteStream = new MemoryStream(m_WriteBuffer);
            m_BinaryWriter = new BinaryWriter(m_WriteStream);
            m_BinaryReader = new BinaryReader(stream);
            m_WriteMutex = new object();
            m_SendMutex = new object();
            
            m_WriteStopwatch = new System.Diagnostics.Stopwatch();
            
            m_CancellationTokenSource = cancellationToken == default ? new CancellationTokenSource() : CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            m_CancellationToken = m_CancellationTokenSource.Token;

            // These hooks run before the tasks start, so everything they set up exists before
            // Receive can call ReadMessage.
            InitializeMessageWriters();
            InitializeMessageReaders();
            InitializePayloadMutexes();
            InitializeResponseFields();
            m_SendExceptionMutex = new object();
            m_ReceiveExceptionMutex = new object();
            // The bus token is not default, so Run gives each task its own source linked to it.
            // Disposing the host cancels those sources, and cancelling the bus source reaches them
            // through the link.
            Run(Receive, m_CancellationToken, TaskCreationOptions.LongRunning);
            Run(Send, m_CancellationToken, TaskCreationOptions.LongRunning);

            // Spins without sleeping. A task fault seen here is rethrown with that fault as the
            // inner exception, so construction fails rather than waiting on.
            while (true)
            {
                lock (m_ReceiveExceptionMutex)
                {
                    if (m_ReceiveException != null) throw new Exception("Receive task faulted while waiting for warmup.", m_ReceiveException);
                }

                lock (m_SendExceptionMutex)
                {
                    if (m_SendException != null) throw new Exception("Send task faulted while waiting for warmup.", m_SendException);
                }

                if (Interlocked.Read(ref m_Warmup) != 2) continue;
                // Flushes once both tasks have entered their wait and before they are released.
                this.stream.Flush();
                Interlocked.Increment(ref m_Warmup);
                return;
            }
        }

        protected virtual void InitializeMessageWriters() { }
        protected virtual void InitializeMessageReaders() { }
        protected virtual void InitializePayloadMutexes() { }
        protected virtual void InitializeResponseFields() { }

        /// <summary>
        /// The exception mutex and field belong to the other task, so each task stops waiting if
        /// its partner faults. It checks every 10 ms. The exception thrown carries only the
        /// partner's name, not the partner's exception.
        /// </summary>
        private void MutualWait(in CancellationToken cancellationToken, in object exceptionMutex, ref Exception exception, in string otherName)
        {
            Interlocked.Increment(ref m_Warmup);
            while (true)
            {
                lock (exceptionMutex)
                {
                    if (exception != null) throw new Exception(otherName + " task faulted while waiting for warmup.");
                }

                if (Interlocked.Read(ref m_Warmup) == 3) return;
                cancellationToken.WaitHandle.WaitOne(10);
            }
        }
        
        private void Send(CancellationToken cancellationToken)
        {
            try
            {
                MutualWait(in cancellationToken, in m_ReceiveExceptionMutex, ref m_ReceiveException, "Receive");
                
                while (true)
                {
                    // Spins without sleeping while no message is staged. Cancellation ends the
                    // loop through the catch below, which stores it as the task's exception.
                    cancellationToken.ThrowIfCancellationRequested();
                        
                    if (!m_WriteFlag) continue;
                    // Sent under the send mutex, so a writer that timed out cannot take the message
                    // back or refill the buffer while it goes out.
                    lock (m_SendMutex)
                    {
                        // Checked again under the lock, because a writer that timed out may have
                        // cleared the flag between the first check and taking the lock.
                        if (!m_WriteFlag) continue;
                        // Position is the staged length, header byte plus payload; for example, 1
                        // + 12 means 13 bytes written from index 0.
                        stream.Write(m_WriteBuffer, 0, (int) m_WriteStream.Position);
                        m_WriteFlag = false;
                    }
                }
            }
            catch (Exception exception)
            {
                // Any exception, cancellation included, ends the task. It is kept for writers and
                // for the receive task's warmup wait to rethrow.
                lock (m_SendExceptionMutex)
                {
                    m_SendException = exception;
                }
            }
        }
        
        private void Receive(CancellationToken cancellationToken)
        {
            try
            {
                MutualWait(in cancellationToken, in m_SendExceptionMutex, ref m_SendException, "Send");
                
                while (true)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                        
                    int readInt = stream.ReadByte();
                    // -1 means the stream reported its end, and the loop polls again instead of
                    // stopping.
                    if (readInt == -1) continue;
                    var headerCode = (byte) readInt;
                    // ReadMessage reads the rest of the message through the reader on the same
                    // stream. The next loop pass treats the following byte as a header, so the
                    // message's bytes have to be consumed here for the framing to stay aligned.
                    ReadMessage(headerCode, m_BinaryReader);
                }
            }
            catch (Exception exception)
            {
                // Kept for readers and for the send task's warmup wait to rethrow.
                lock (m_ReceiveExceptionMutex)
                {
                    m_ReceiveException = exception;
                }
            }
        }

        /// <summary>
        /// Called on the receive task for each header byte read; what it reads and where it stores
        /// the result is left to the subclass.
        /// </summary>
        protected abstract void ReadMessage(byte headerCode, BinaryReader binaryReader);

        /// <summary>
        /// Called with the write mutex held, so only one message is staged at a time. Spins until
        /// Send clears the flag, Send faults, or the write timeout passes; a send already under way
        /// when it passes is waited out.
        /// </summary>
        private void RaiseWriteFlagAndWait()
        {
            m_WriteFlag = true;
            m_WriteStopwatch.Restart();
            while (m_WriteFlag)
            {
                m_CancellationToken.ThrowIfCancellationRequested();
                
                lock (m_SendExceptionMutex)
                {
                    if (m_SendException != null)
                    {
                        m_WriteStopwatch.Stop();
                        throw new WriteException(this, "Send task faulted while waiting for write.", m_SendException);
                    }
                }

                // writeTimeout takes the write mutex the caller already holds. Monitor locks are
                // reentrant, so this does not block.
                if (m_WriteStopwatch.Elapsed <= writeTimeout) continue;
                m_WriteStopwatch.Stop();
                // Takes the message back unless Send has sent it, so it is not sent later and the
                // next write does not refill the buffer while it goes out.
                lock (m_SendMutex)
                {
                    // Send cleared the flag before this lock was taken, so the message went out
                    // and the write counts as sent.
                    if (!m_WriteFlag) break;
                    m_WriteFlag = false;
                }
                throw new WriteException(this, "Write timeout.");
            }
            m_WriteStopwatch.Stop();
            m_WriteStopwatch.Reset();
        }

        protected void Write(byte headerCode)
        {
            lock (m_WriteMutex)
            {
                // Rewinding makes each message start at index 0, over the last one. Send writes
                // only up to Position, so old bytes beyond it are not sent.
                m_WriteStream.Position = 0;
                m_BinaryWriter.Write(headerCode);
                RaiseWriteFlagAndWait();
            }
        }
        
        protected void Write<T>(byte headerCode, IMessageWriter<T> writer, T data) where T : struct
        {
            lock (m_WriteMutex)
            {
                m_WriteStream.Position = 0;
                m_BinaryWriter.Write(headerCode);
                // The payload follows the header byte directly, at index 1.
                writer.Write(in m_BinaryWriter, in data);
                RaiseWriteFlagAndWait();
            }
        }
        
        /// <summary>
        /// Takes the payload out of the slot: it is set back to null under its mutex, so each
        /// payload is returned to one caller only once. The timeout runs from the start of the
        /// call. With the 100 ms default, a slot still empty 100 ms after the call gives
        /// TimeoutException.
        /// </summary>
        protected T WaitForReceive<T>(ref T? nullablePayload, object nullablePayloadMutex, CancellationToken token = default) where T : struct
        {
            CancellationTokenSource linkedSource = null;
            // A given token is linked with the bus token, so either one cancels the wait. The
            // linked source is disposed in finally.
            if(token == default) token = m_CancellationToken;
            else token = (linkedSource = CancellationTokenSource.CreateLinkedTokenSource(m_CancellationToken, token)).Token;

            var stopwatch = new System.Diagnostics.Stopwatch();
            stopwatch.Start();
            try
            {
                while (true)
                { 
                    m_CancellationToken.ThrowIfCancellationRequested();
                    token.ThrowIfCancellationRequested();

                    lock (m_ReceiveExceptionMutex)
                    {
                        if (m_ReceiveException != null) throw new Exception("Receive task faulted while waiting for read.", m_ReceiveException);
                    }

                    lock (nullablePayloadMutex)
                    {
                        if (!nullablePayload.HasValue)
                        {
                            // Spins without sleeping while the slot is empty.
                            if (stopwatch.Elapsed >= m_ReadTimeout) throw new TimeoutException("No response was received within the allowed timeout.");
                            continue;
                        }

                        var payload = nullablePayload.GetValueOrDefault();
                        nullablePayload = null;

                        return payload;
                    }
                }
            }
            finally
            {
                stopwatch.Stop();
                linkedSource?.Dispose();
            }
        }
        
        /// <summary>
        /// Returns as soon as received is set and clears nothing, so a response that is not Reset
        /// between calls returns at once on the next call.
        /// </summary>
        protected void WaitForReceive<T>(ref T response, CancellationToken token = default) where T : VariegatedResponse
        {
            CancellationTokenSource linkedSource = null;
            if(token == default) token = m_CancellationToken;
            else token = (linkedSource = CancellationTokenSource.CreateLinkedTokenSource(m_CancellationToken, token)).Token;
            
            var stopwatch = new System.Diagnostics.Stopwatch();
            stopwatch.Start();
            try
            {
                while (true)
                {
                    token.ThrowIfCancellationRequested();

                    lock (m_ReceiveExceptionMutex)
                    {
                        if (m_ReceiveException != null)
                            throw new Exception("Receive task faulted while waiting for read.", m_ReceiveException);
                    }

                    lock (response.mutex)
                    {
                        if (response.received) return;
                    }

                    if (stopwatch.Elapsed >= m_ReadTimeout)
                        throw new TimeoutException("No response was received within the allowed timeout.");
                }
            }
            finally
            {
                stopwatch.Stop();
                linkedSource?.Dispose();
            }
        }
    }
}
