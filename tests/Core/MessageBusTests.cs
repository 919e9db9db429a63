/*
 * Tests the Inverse3, Handle and asynchronous message buses against ReplyStream, an in-memory
 * Stream whose queued bytes act as the device's replies and which records every frame a bus
 * writes. Each test queues a reply before the request, or lets the responder queue one as each
 * frame is written, then compares the written frame and the decoded fields. B builds frames as
 * header bytes followed by the BitConverter bytes of each float. The error tests check that a
 * wrong header or a short reply throws, is recorded, and leaves the bus usable. The asynchronous
 * tests check that a slow write is waited out and that a receive-task fault reaches the waiting
 * request.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Valvalix.HardwareAPI.Transport;
using Xunit;
using static Valvalix.HardwareAPI.Transport.MessageBus;

namespace Valvalix.Tests.Core
{
    /// <summary>Serves queued reply bytes (-1 when empty, as the buses expect) and records writes.</summary>
    sealed class ReplyStream : Stream
    {
        /// <summary>
        /// One gate guards both the reply queue and the written stream, because an asynchronous bus
        /// can read on its receive task while the caller's thread is writing.
        /// </summary>
        readonly object m_Gate = new object();
        readonly Queue<byte> m_Replies = new Queue<byte>();
        readonly MemoryStream m_Written = new MemoryStream();
        /// <summary>
        /// When set, it is called with each written frame and its bytes are queued as the reply, so
        /// that reply exists only after the request has been written.
        /// </summary>
        public Func<byte[], byte[]> responder;
        /// <summary>
        /// Caps the bytes a single Read returns; 1 makes a bus gather a reply over several reads.
        /// </summary>
        public int maxChunk = int.MaxValue;
        /// <summary>
        /// Milliseconds that Write sleeps before recording, so a send can outlast a bus's write
        /// timeout (300 against 100 in the tests).
        /// </summary>
        public int writeDelay;

        /// <summary>
        /// Bytes given here are queued before any bus is built on the stream, so a constructor that
        /// drains pending input sees them.
        /// </summary>
        public ReplyStream(params byte[] pending) => Feed(pending);
        public void Feed(byte[] bytes) { lock (m_Gate) foreach (var b in bytes) m_Replies.Enqueue(b); }
        /// <summary>
        /// Returns everything written since the last call and clears it, so each assertion sees
        /// only the frames of one request.
        /// </summary>
        public byte[] TakeWritten() { lock (m_Gate) { var w = m_Written.ToArray(); m_Written.SetLength(0); return w; } }

        public override int ReadByte() { lock (m_Gate) return m_Replies.Count > 0 ? m_Replies.Dequeue() : -1; }
        public override int Read(byte[] buffer, int offset, int count)
        {
            lock (m_Gate)
            {
                // Read never blocks: it returns the least of count, maxChunk and the queued bytes,
                // so 0 when the queue is empty, and 1 when count is 24 with maxChunk 1 and 7 bytes
                // queued.
                int n = Math.Min(Math.Min(count, maxChunk), m_Replies.Count);
                for (int i = 0; i < n; i++) buffer[offset + i] = m_Replies.Dequeue();
                return n;
            }
        }
        public override void Write(byte[] buffer, int offset, int count)
        {
            Thread.Sleep(writeDelay);
            // The frame is copied out of the caller's buffer, so the record and the responder keep
            // the bytes as they were sent.
            var frame = buffer.Skip(offset).Take(count).ToArray();
            lock (m_Gate) m_Written.Write(frame);
            // Feed takes the gate itself, so the responder runs outside the lock, and its reply is
            // queued only after the frame is recorded.
            if (responder != null) Feed(responder(frame));
        }
        public override bool CanRead => true;
        public override bool CanWrite => true;
        public override bool CanSeek => false;
        /// <summary>
        /// Length, Seek, SetLength and the Position setter throw, matching CanSeek false; the
        /// Position getter returns 0.
        /// </summary>
        public override long Length => throw new NotSupportedException();
        public override long Position { get => 0; set => throw new NotSupportedException(); }
        public override void Flush() { }
        public override long Seek(long o, SeekOrigin s) => throw new NotSupportedException();
        public override void SetLength(long v) => throw new NotSupportedException();
    }

    /// <summary>The older bus of Runtime; nothing in the build derives from it.</summary>
    sealed class RuntimeBus : Valvalix.HardwareAPI.Runtime.AsyncMessageBus
    {
        /// <summary>
        /// Passes the stream, a fixed 16 and the test's write timeout to the base; Send writes one
        /// header code, and ReadMessage ignores whatever arrives, so only the write path is
        /// exercised.
        /// </summary>
        public RuntimeBus(Stream stream, int writeTimeout) : base(stream, 16, writeTimeout) { }
        protected override void ReadMessage(byte headerCode, BinaryReader binaryReader) { }
        public void Send(byte headerCode) => Write(headerCode);
    }

    public class MessageBusTests
    {
        /// <summary>
        /// For example, B({0x2A}, 1.5f, -2, 0.25f) gives 1 + 3 × 4 = 13 bytes.
        /// </summary>
        static byte[] B(byte[] head, params float[] values) => head.Concat(values.SelectMany(BitConverter.GetBytes)).ToArray();

        static readonly Guid s_Guid = new Guid("0f1e2d3c-4b5a-6978-8796-a5b4c3d2e1f0");

        [Fact]
        public void Inverse3Bus_Wakeup_DropsStaleBytesSendsRequestAndDecodesReply()
        {
            var stream = new ReplyStream(0xFF, 0x0B, 0x00); // stale traffic, drained by the constructor
            var bus = new Inverse3MessageBus(stream);
            // 0x0B answers the 0x0A wakeup; 0x34 0x12 decode low byte first as deviceId 0x1234,
            // then type 3, versions 1 and 2, then the 16 Guid bytes. The reply is fed only after
            // construction, so the drain cannot consume it.
            stream.Feed(new byte[] { 0x0B, 0x34, 0x12, 3, 1, 2 }.Concat(s_Guid.ToByteArray()).ToArray());

            var info = bus.DeviceWakeupRequest();

            Assert.Equal(new byte[] { 0x0A }, stream.TakeWritten());
            Assert.Equal((0x1234, 3, 1, 2, s_Guid), (info.deviceId, info.deviceType, info.deviceMajorVersion, info.deviceMinorVersion, info.deviceIdExt));
            // An empty exception list shows the stale bytes were discarded rather than parsed as a
            // reply.
            Assert.Empty(bus.GetExceptions());
        }

        [Fact]
        public void Inverse3Bus_PayloadRequests_FrameHeaderAndBody()
        {
            var stream = new ReplyStream();
            var bus = new Inverse3MessageBus(stream);

            // The reply is 0x2B and six floats that decode as position x, y, z then velocity x, y,
            // z, so the sixth value, 6, is velocityZ.
            stream.Feed(B(new byte[] { 0x2B }, 1, 2, 3, 4, 5, 6));
            var state = bus.EndEffectorForceRequest(new EndEffectorForcePayload { forceX = 1.5f, forceY = -2, forceZ = 0.25f });
            Assert.Equal(B(new byte[] { 0x2A }, 1.5f, -2, 0.25f), stream.TakeWritten());
            Assert.Equal((1f, 2f, 3f, 6f), (state.positionX, state.positionY, state.positionZ, state.velocityZ));

            // a get pads the body with zeros; the reply is checked against the first two bytes only
            stream.Feed(B(new byte[] { 0x0E, 0xE1, 1 }, 0.5f));
            var got = bus.GetGravityCompensationRequest();
            Assert.Equal(new byte[] { 0x0E, 0xE1, 0x00, 0, 0, 0, 0, 0 }, stream.TakeWritten());
            Assert.Equal((true, 0.5f), (got.enabled, got.gravityScaleFactor));
        }

        /// <summary>
        /// Each case replies with a wrong header: the whole one-byte reply 0x0A for the wakeup, or
        /// a second byte 0xD2 where the extended id request expects 0xD1.
        /// </summary>
        [Theory]
        [InlineData(false, new byte[] { 0x0A }, 0x0B)]       // wakeup: reply header differs from the request
        [InlineData(true, new byte[] { 0x0D, 0xD2 }, 0xD1)]  // device id: second header byte is checked
        public void Inverse3Bus_WrongHeaderByte_ThrowsIsRecordedAndReleasesTheBus(bool extended, byte[] reply, byte expected)
        {
            var stream = new ReplyStream();
            var bus = new Inverse3MessageBus(stream);
            var raised = new List<MessageBusException>();
            // Handlers collect each exception as it is raised, so this list and GetExceptions can
            // be compared against the single thrown instance.
            bus.onException += raised.Add;
            stream.Feed(reply);

            var ex = Assert.Throws<ReceiveHeaderException>(() => { if (extended) bus.DeviceIdExtRequest(); else bus.DeviceWakeupRequest(); });

            Assert.Equal(reply, ex.headerCodesReceived);
            Assert.Equal(expected, ex.headerByteExpected);
            Assert.Equal(new[] { ex }, raised);
            Assert.Equal(new[] { ex }, bus.GetExceptions());
            // The power reply is header 0xAC followed by status 7.
            stream.Feed(new byte[] { 0xAC, 7 });
            Assert.Equal(7, bus.DevicePowerRequest().powerStatus); // the lock was released
        }

        /// <summary>
        /// A force reply carries 24 data bytes after 0x2B. With 20 the read falls short and throws,
        /// reporting 24 expected, the 21 bytes received and the 13-byte request sent (0x2A and
        /// twelve zero bytes from the default payload). With 28 the call returns and only records a
        /// ReceiveLengthException and then a ReadLengthException with bytesRead 24.
        /// </summary>
        [Theory]
        [InlineData(20, true)]
        [InlineData(28, false)]
        public void Inverse3Bus_ReplyLength_ShortThrowsLongIsOnlyRecorded(int dataBytes, bool throws)
        {
            var stream = new ReplyStream();
            var bus = new Inverse3MessageBus(stream);
            stream.Feed(new byte[] { 0x2B }.Concat(new byte[dataBytes]).ToArray());

            if (throws)
            {
                var ex = Assert.Throws<ReceiveLengthException>(() => bus.EndEffectorForceRequest(default));
                Assert.Equal((24, 1 + dataBytes), (ex.expectedDataLength, ex.bytesReceived.Length));
                Assert.Equal(new byte[] { 0x2A }.Concat(new byte[12]), ex.bytesSent);
            }
            else
            {
                bus.EndEffectorForceRequest(default);
                Assert.Collection(bus.GetExceptions(),
                    e => Assert.Equal(24, Assert.IsType<ReceiveLengthException>(e).expectedDataLength),
                    e => Assert.Equal(24, Assert.IsType<ReadLengthException>(e).bytesRead));
            }
        }

        [Fact]
        public void HandleBus_WakeupAndExtendedIds_GatherRepliesSplitAcrossReads()
        {
            // With maxChunk 1 every Read yields a single byte, so the 7-byte reply takes seven
            // reads.
            var stream = new ReplyStream { maxChunk = 1 };
            var bus = new HandleMessageBus(stream);
            // Header 0xD0, then 9 as handleDataRemaining, then 0x34 0x12 as deviceId 0x1234, type
            // 4 and versions 1 and 2.
            stream.Feed(new byte[] { 0xD0, 9, 0x34, 0x12, 4, 1, 2 });

            var info = bus.DeviceWakeupRequest();

            Assert.Equal(new byte[] { 0x0A }, stream.TakeWritten());
            Assert.Equal((9, 0x1234, 4, 1, 2), (info.handleDataRemaining, info.deviceId, info.deviceType, info.deviceMajorVersion, info.deviceMinorVersion));

            // two header bytes, one ignored byte, the Guid
            stream.Feed(new byte[] { 0x0D, 0xD1, 0 }.Concat(s_Guid.ToByteArray()).ToArray());
            Assert.Equal(s_Guid, bus.DeviceIdExtRequest().deviceId);
            stream.Feed(new byte[] { 0x0D, 0xD2, 0 }.Concat(s_Guid.ToByteArray()).ToArray());
            Assert.Equal(s_Guid, bus.FirmwareVersionExtRequest().firmwareVersionId);
        }

        [Fact]
        public void HandleBus_StateRequest_ExpectsStatusHeaderAndDecodesUserData()
        {
            var stream = new ReplyStream();
            var bus = new HandleMessageBus(stream);
            // The expected request frame is 0xDB, the id low byte first, the user-data length 4
            // and the four bytes.
            var request = new HandleStatePayload { deviceId = 0x1234, userData = new byte[] { 1, 2, 3, 4 } };
            // The status reply is 0xDA, id 0x34 0x12, a 0 byte, hall level 5, four floats whose
            // first, 1, is orientationW, then length 4 and the user bytes 9 8 7 6.
            var status = B(new byte[] { 0xDA, 0x34, 0x12, 0, 5 }, 1, 0, 0, 0).Concat(new byte[] { 4, 9, 8, 7, 6 }).ToArray();

            stream.Feed(new byte[] { 0xDB }); // an echo of the request code is not a status reply
            Assert.Equal(0xDA, Assert.Throws<ReceiveHeaderException>(() => bus.HandleStateRequest(request)).headerByteExpected);
            // Clears the failed request's frame, so the later assertion sees only the second
            // request.
            stream.TakeWritten();

            stream.Feed(status);
            var reply = bus.HandleStateRequest(request);

            Assert.Equal(new byte[] { 0xDB, 0x34, 0x12, 4, 1, 2, 3, 4 }, stream.TakeWritten());
            Assert.Equal((0x1234, 5, 1f), (reply.deviceId, reply.hallEffectSensorLevel, reply.orientationW));
            Assert.Equal(new byte[] { 9, 8, 7, 6 }, reply.userData);
        }

        // A send that outlasts the write timeout is waited out, not left to the next write.
        [Theory]
        [InlineData(0, 5000)]
        [InlineData(300, 100)]
        public void AsyncHandleBus_Wakeup_IsAnsweredThroughTheReceiveTask(int writeDelay, int writeTimeout)
        {
            // Every written frame is answered with the same 7-byte wakeup reply, which the bus
            // must pick up after its write.
            var stream = new ReplyStream { writeDelay = writeDelay, responder = f => new byte[] { 0xD0, 0, 0x34, 0x12, 4, 1, 2 } };
            using var bus = new AsyncHandleMessageBus(stream, writeTimeout, 5000);

            var info = bus.DeviceWakeupRequest();

            Assert.Equal((0x1234, 4, 2), (info.deviceId, info.deviceType, info.deviceMinorVersion));
            Assert.Equal(new byte[] { 0x0A }, stream.TakeWritten());
        }

        [Fact]
        public void RuntimeBus_SendSlowerThanTheWriteTimeout_IsWaitedOut()
        {
            // The 300 ms write outlasts the bus's 100 ms timeout; the assertion holds only if Send
            // returns after the stream has recorded the frame.
            var stream = new ReplyStream { writeDelay = 300 };
            using var bus = new RuntimeBus(stream, 100);

            bus.Send(0x0A);

            Assert.Equal(new byte[] { 0x0A }, stream.TakeWritten());
        }

        [Fact]
        public void AsyncHandleBus_UnknownReplyHeader_FaultsTheWaitingRequest()
        {
            // 0x77 is answered to every frame; the bus's receive task fails on it, and that
            // failure reaches the caller blocked in DeviceWakeupRequest.
            var stream = new ReplyStream { responder = f => new byte[] { 0x77 } };
            using var bus = new AsyncHandleMessageBus(stream, 5000, 5000);

            var ex = Assert.ThrowsAny<Exception>(() => bus.DeviceWakeupRequest());

            Assert.Contains("Receive task faulted", ex.Message);
            Assert.Contains("Unexpected header code", ex.InnerException.Message);
        }
    }
}
