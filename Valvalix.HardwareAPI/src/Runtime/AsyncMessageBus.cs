/*
 * Runs a message link over one stream using two background tasks. The send task copies one message
 * at a time from a fixed buffer to the stream. The receive task reads a one-byte header code and
 * hands it to ReadMessage. Writers fill the buffer under a write lock, raise a flag and spin until
 * the send task clears it or writeTimeout passes. The constructor starts both tasks and waits
 * until each has checked in before releasing them, and either task's exception is stored and
 * rethrown to whoever is waiting. Callers of WaitForReceive spin on a payload field or response
 * object, each guarded by its own lock, and Dispose closes the stream and cancels both tasks.
 */
namespace Valvalix.HardwareAPI.Runtime
{
    using System;
    using System.IO;
    using System.Threading;
    using System.Threading.Tasks;
    using System.Diagnostics;

    /// <summary>
    /// Thrown to a writer when its message is not picked up within writeTimeout, or when the send
    /// task has ended with an exception; carries the bus it came from.
    /// </summary>
    public class WriteException : Exception
    {
        public IMessageBus messageBus { get; }
        /// <summary>
        /// Holds the same exception that is passed to the base constructor, so it matches
        /// InnerException.
        /// </summary>
        public Exception innerException { get; }
        public WriteException(IMessageBus messageBus, string message, Exception innerException = null) : base(message, innerException)
        {
            this.messageBus = messageBus;
            this.innerException = innerException;
        }
    }

    /// <summary>
    /// Subclasses implement ReadMessage, may override the Initialize and dispose hooks, and send
    /// through the protected Write overloads.
    /// </summary>
    public abstract class AsyncMessageBus : IMessageBus
    {
        private bool m_Disposed;
        /// <summary>
        /// One token is shared by both tasks, every write wait and every receive wait, so
        /// cancelling it in Dispose stops them all at their next check.
        /// </summary>
        private CancellationTokenSource m_CancellationTokenSource;
        private CancellationToken m_CancellationToken;
        private Task m_ReceiveTask, m_SendTask;
        /// <summary>
        /// Each holds the exception its task ended with, including OperationCanceledException after
        /// Dispose; it is read under its own mutex by the constructor, the other task, writers and
        /// waiters.
        /// </summary>
        private Exception m_ReceiveException;
        private Exception m_SendException;

        public Stream stream { get; }
        /// <summary>
        /// Backing array for the single outgoing message; its length caps message size, because a
        /// MemoryStream over a fixed array cannot grow and throws NotSupportedException on writing
        /// past its end.
        /// </summary>
        private byte[] m_WriteBuffer;
        private Stream m_WriteStream;

        /// <summary>
        /// The writer fills m_WriteBuffer, not the stream, while the reader reads the stream
        /// directly and is passed to ReadMessage on the receive task.
        /// </summary>
        protected readonly BinaryWriter m_BinaryWriter;
        protected readonly BinaryReader m_BinaryReader;

        /// <summary>
        /// Serializes whole Write calls and also guards writeTimeout.
        /// </summary>
        private object m_WriteMutex;
        private Stopwatch m_WriteStopwatch;
        /// <summary>
        /// Set by a writer thread and cleared by the send task to hand over one message at a time;
        /// read in busy loops on both sides. A writer that times out clears it under the send
        /// mutex.
        /// </summary>
        private bool m_WriteFlag;
        /// <summary>
        /// Taken by the send task around each stream write and by a timed-out writer, so only one
        /// of them can clear m_WriteFlag for a given message.
        /// </summary>
        private object m_SendMutex;
        /// <summary>
        /// Read on every spin of the write wait while m_WriteMutex is already held; Monitor locks
        /// are reentrant, so this does not block.
        /// </summary>
        public TimeSpan writeTimeout
        {
            get { lock (m_WriteMutex) return m_WriteTimeout; }
            set { lock (m_WriteMutex) m_WriteTimeout = value; }
        }

        private object m_WarmupMutex;
        /// <summary>
        /// Goes from 0 to 2 as each task starts, then the constructor sets it to 3 to let both
        /// tasks proceed.
        /// </summary>
        private int m_Warmup;

        private TimeSpan m_WriteTimeout;

        /// <summary>
        /// bufferLength is the largest message in bytes and millisecondsTimeoutPerWrite seeds
        /// writeTimeout; the constructor returns only once both tasks are running, or throws if
        /// either ends first.
        /// </summary>
        public AsyncMessageBus(Stream stream, int bufferLength, int millisecondsTimeoutPerWrite = 100)
        {
            m_DisposedMutex = new object();
            disposeTimeout = TimeSpan.FromMilliseconds(100);

            m_WriteTimeout = TimeSpan.FromMilliseconds(millisecondsTimeoutPerWrite);

            this.stream = stream;
            m_WriteBuffer = new byte[bufferLength];
            m_WriteStream = new MemoryStream(m_WriteBuffer);
            m_BinaryWriter = new BinaryWriter(m_WriteStream);
            m_BinaryReader = new BinaryReader(this.stream);
            m_WriteMutex = new object();
            m_SendMutex = new object();
            m_WriteStopwatch = new Stopwatch();

            m_CancellationTokenSource = new CancellationTokenSource();
            m_CancellationToken = m_CancellationTokenSource.Token;

            // These hooks run inside the base constructor, before any derived constructor body,
            // and before the tasks start, so ReadMessage can rely on what they set up.
            InitializeMessageWriters();
            InitializeMessageReaders();
            InitializePayloadMutexes();
            InitializeResponseFields();

            m_ReceiveTask = new Task(Receive, m_CancellationToken);
            m_SendTask = new Task(Send, m_CancellationToken);

            // The warmup and exception mutexes are created before Start, because each task locks
            // them first thing.
            m_WarmupMutex = new object();

            m_SendExceptionMutex = new object();
            m_ReceiveExceptionMutex = new object();

            m_ReceiveTask.Start();
            m_SendTask.Start();

            // Spins until both tasks have incremented the counter, rethrowing any exception either
            // task stored in the meantime.
            while (true)
            {
                lock (m_ReceiveExceptionMutex)
                {
                    if (m_ReceiveException != null)
                        throw new Exception("Receive task faulted while waiting for warmup.", m_ReceiveException);
                }
                lock (m_SendExceptionMutex)
                {
                    if (m_SendException != null)
                        throw new Exception("Send task faulted while waiting for warmup.", m_SendException);
                }
                lock (m_WarmupMutex)
                {
                    if (m_Warmup == 2)
                    {
                        // Flushes once while both tasks are still held, then moves the count to 3,
                        // which ends the waiting loops in Send and Receive.
                        this.stream.Flush();
                        m_Warmup++;
                        break;
                    }
                }
            }
        }

        #region Messaging Pre-Requisites

        protected virtual void InitializeMessageWriters() { }
        protected virtual void InitializeMessageReaders() { }
        protected virtual void InitializePayloadMutexes() { }
        protected virtual void InitializeResponseFields() { }

        #endregion

        #region Send/Receive Synchronization

        private object m_SendExceptionMutex;
        private object m_ReceiveExceptionMutex;

        private void Send()
        {
            try
            {
                // Checks in, then spins until the count reaches 3; if the receive task ends with
                // an exception meanwhile, this task throws too, so neither spins forever.
                lock (m_WarmupMutex) m_Warmup++;
                while (true)
                {
                    lock (m_WarmupMutex)
                    {
                        lock (m_ReceiveExceptionMutex) { if (m_ReceiveException != null) throw new Exception("Receive task faulted while waiting for warmup."); }
                        if (m_Warmup == 3) break;
                    }
                }

                while (true)
                {
                    m_CancellationToken.ThrowIfCancellationRequested();

                    // The unlocked check avoids taking the mutex on every spin; the check is
                    // repeated under the lock because a timed-out writer may have cleared the flag
                    // in between.
                    if (m_WriteFlag)
                    {
                        // Sends under the send mutex, so a writer that timed out cannot take the
                        // message back or refill the buffer while it goes out.
                        lock (m_SendMutex)
                        {
                            if (m_WriteFlag)
                            {
                                // Sends only the bytes written for this message; for example, a
                                // header byte plus an 8-byte payload leaves Position at 9, so 9
                                // bytes go out.
                                stream.Write(m_WriteBuffer, 0, (int)m_WriteStream.Position);
                                // Clearing the flag only after stream.Write returns is what
                                // releases the waiting writer, so a writer returns only once its
                                // bytes have been handed to the stream.
                                m_WriteFlag = false;
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Cancellation from Dispose also lands here, as OperationCanceledException, and
                // ends the task.
                lock (m_SendExceptionMutex) m_SendException = e;
            }
        }

        private void Receive()
        {
            try
            {
                lock (m_WarmupMutex) m_Warmup++;
                while (true)
                {
                    lock (m_WarmupMutex)
                    {
                        lock (m_SendExceptionMutex) { if (m_SendException != null) throw new Exception("Send task faulted while waiting for warmup."); }
                        if (m_Warmup == 3) break;
                    }
                }

                while (true)
                {
                    m_CancellationToken.ThrowIfCancellationRequested();

                    // Blocks until a byte arrives; a result of -1 (end of stream) is skipped and
                    // the loop polls again.
                    int b = stream.ReadByte();
                    if (b != -1)
                    {
                        var code = (byte)b;
                        // ReadMessage runs on this task and has to consume the whole message body
                        // from the same reader, because the next byte read here is taken as the
                        // next header.
                        ReadMessage(code, m_BinaryReader);
                    }
                }
            }
            catch (Exception e)
            {
                // Stored so that the constructor, the send task during warmup, and any
                // WaitForReceive caller rethrow it.
                lock (m_ReceiveExceptionMutex) m_ReceiveException = e;
            }
        }
        #endregion

        #region Writing to Stream

        /// <summary>
        /// Blocks the writer until the send task clears the flag, the send task faults, or
        /// writeTimeout elapses; example: with the default 100 ms, a write not picked up within 100
        /// ms throws, and a send already under way is waited out.
        /// </summary>
        private void RaiseWriteFlagAndWait()
        {
            // The flag is raised only after the buffer is complete, since the send task may start
            // writing as soon as it sees the flag.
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

                // Takes the message back unless the send task has sent it, so it is not sent
                // later and the next write does not refill the buffer while it goes out.
                if (m_WriteStopwatch.Elapsed > writeTimeout)
                {
                    m_WriteStopwatch.Stop();
                    lock (m_SendMutex)
                    {
                        // If the send task cleared the flag in the meantime, the message has
                        // already gone out, so the wait ends normally instead of throwing.
                        if (!m_WriteFlag) break;
                        m_WriteFlag = false;
                    }
                    throw new WriteException(this, "Write timeout.");
                }
            }

            // On success the stopwatch is stopped and reset so the next write times from zero.
            m_WriteStopwatch.Stop();
            m_WriteStopwatch.Reset();
        }

        /// <summary>
        /// Sends a one-byte, header-only message; holding m_WriteMutex makes concurrent writers
        /// take turns, and each one waits for its own message to be sent or to time out.
        /// </summary>
        protected void Write(byte headerCode)
        {
            lock (m_WriteMutex)
            {
                // Rewinds so every message starts at the first byte of the buffer; bytes left over
                // from a longer earlier message sit past Position and are not sent.
                m_WriteStream.Position = 0;
                m_BinaryWriter.Write(headerCode);
                RaiseWriteFlagAndWait();
            }
        }

        /// <summary>
        /// The writer serializes data right after the header; if writer.Write throws, the flag is
        /// never raised and nothing is sent.
        /// </summary>
        protected void Write<T>(byte headerCode, IMessageWriter<T> writer, T data) where T : struct
        {
            lock (m_WriteMutex)
            {
                m_WriteStream.Position = 0;
                m_BinaryWriter.Write(headerCode);
                writer.Write(m_BinaryWriter, data);
                RaiseWriteFlagAndWait();
            }
        }
        #endregion

        #region Reading from Stream

        /// <summary>
        /// Called on the receive task for each header byte; an exception thrown here ends the
        /// receive task and is rethrown to every later WaitForReceive call.
        /// </summary>
        protected abstract void ReadMessage(byte headerCode, BinaryReader binaryReader);

        /// <summary>
        /// Spins until the field holds a value set under nullablePayloadMutex, then returns it;
        /// either cancellation token, or an exception from the receive task, ends the wait with an
        /// exception.
        /// </summary>
        protected T WaitForReceive<T>(ref T? nullablePayload, object nullablePayloadMutex, CancellationToken token = default) where T : struct
        {
            T result;

            while (true)
            {
                m_CancellationToken.ThrowIfCancellationRequested();
                token.ThrowIfCancellationRequested();

                lock (m_ReceiveExceptionMutex)
                {
                    if (m_ReceiveException != null)
                        throw new Exception("Receive task faulted while waiting for read.", m_ReceiveException);
                }

                lock (nullablePayloadMutex)
                {
                    if (nullablePayload.HasValue)
                    {
                        result = nullablePayload.Value;
                        // Clears the field under the same lock, so each value is returned once and
                        // the next wait blocks until a new value arrives.
                        nullablePayload = null;
                        break;
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Spins until response.received is true; it does not reset the flag, so without calling
        /// Reset before the next request, the following wait returns at once.
        /// </summary>
        protected void WaitForReceive<T>(ref T response, CancellationToken token = default) where T : VariegatedResponse
        {
            while (true)
            {
                m_CancellationToken.ThrowIfCancellationRequested();
                token.ThrowIfCancellationRequested();

                lock (m_ReceiveExceptionMutex)
                {
                    if (m_ReceiveException != null)
                        throw new Exception("Receive task faulted while waiting for read.", m_ReceiveException);
                }

                lock (response.mutex)
                {
                    if (response.received)
                        break;
                }
            }
        }

        /// <summary>
        /// Subclasses set received and headerCode, whose setters are protected, and the wait reads
        /// received under mutex.
        /// </summary>
        public abstract class VariegatedResponse
        {
            public readonly object mutex;
            public bool received { get; protected set; }
            public byte headerCode { get; protected set; }

            protected VariegatedResponse()
            {
                mutex = new object();
            }

            /// <summary>
            /// Clears the received flag and the header so that the next WaitForReceive blocks until
            /// a new reply is marked.
            /// </summary>
            public virtual void Reset()
            {
                received = false;
                headerCode = 0;
            }
        }
        #endregion

        #region Disposal Behaviour

        private object m_DisposedMutex;
        private TimeSpan m_DisposeTimeout;

        public TimeSpan disposeTimeout
        {
            get { lock (m_DisposedMutex) return m_DisposeTimeout; }
            set { lock (m_DisposedMutex) m_DisposeTimeout = value; }
        }

        protected virtual void PrepareDispose() { }
        protected virtual void PerformDispose() { }

        /// <summary>
        /// Closes the stream, runs the subclass hooks, then cancels both tasks, ignoring
        /// ObjectDisposedException from the stream and hook steps.
        /// </summary>
        public void Dispose()
        {
            lock (m_DisposedMutex)
            {
                // A second call returns immediately once the first has completed.
                if (m_Disposed) return;

                try
                {
                    try
                    {
                        stream.Flush();
                    }
                    catch (ObjectDisposedException) { }
                    stream.Dispose();
                }
                catch (ObjectDisposedException) { }

                try
                {
                    try
                    {
                        PrepareDispose();
                    }
                    catch (ObjectDisposedException) { }
                    PerformDispose();
                }
                catch (ObjectDisposedException) { }

                try
                {
                    // Once cancelled, both task loops, any writer spinning in
                    // RaiseWriteFlagAndWait and any WaitForReceive caller throw
                    // OperationCanceledException at their next check.
                    m_CancellationTokenSource.Cancel();
                }
                catch (TaskCanceledException) { }
                catch (AggregateException) { }

                m_Disposed = true;
            }
        }
        #endregion
    }

    public class BufferedReaderBase
    {
        /// <summary>
        /// Reads exactly length bytes one at a time; for example, offset 4 and length 3 fill
        /// buffer[4] to buffer[6] and return 3. BinaryReader.ReadByte throws EndOfStreamException
        /// if the stream ends first.
        /// </summary>
        protected int ReadIntoBuffer(in BinaryReader reader, in byte[] buffer, in int offset, in int length)
        {
            for (int i = 0; i < length; i++)
            {
                buffer[offset + i] = reader.ReadByte();
            }
            return length;
        }
    }
}
