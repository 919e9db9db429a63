/*
 * Sends handle-protocol requests over a stream and reads each reply synchronously, using state
 * inherited from MessageBus. Every public method runs the same sequence while holding the write
 * lock of m_Lock: write the header byte or bytes and any payload, call Send, receive and check
 * each reply header byte, receive a fixed number of data bytes, and decode them with the matching
 * reader. readByteCount is reset before every inherited call because each call takes it by ref: 0
 * and 1 for header bytes, then the header length for the data. A failed header check or a failed
 * read leaves the method through finally, which releases the lock.
 */
using System.IO;

namespace Valvalix.HardwareAPI.Transport
{			
	/// <summary>
	/// Blocking bus in which every request holds the write lock for its whole send-and-receive
	/// exchange, so no two exchanges interleave on the stream.
	/// </summary>
	public class HandleMessageBus : MessageBus, IHandleMessageBus
	{
		// request senders
        HandleStatePayloadWriter m_HandleStatePayloadWriter;
        /// <summary>
        /// Used only by HandleStateRequestWithBufferedResponse, which sends a
        /// BufferedHandleStatePayload in place of a HandleStatePayload.
        /// </summary>
        BufferedHandleStatePayloadWriter m_BufferedHandleStatePayloadWriter;
        HandleErrorPayloadWriter m_HandleErrorPayloadWriter;

		// message receivers
		DeviceIdExtPayloadReader m_DeviceIdExtPayloadReader;
		FirmwareVersionExtPayloadReader m_FirmwareVersionExtPayloadReader;
		HandleInfoPayloadReader m_HandleInfoPayloadReader;
		HandleStatusPayloadReader m_HandleStatusPayloadReader;
		/// <summary>
		/// Shared by the two WithBufferedResponse methods, which decode the same 25-byte status
		/// reply into a BufferedHandleStatusPayload.
		/// </summary>
		BufferedHandleStatusPayloadReader m_BufferedHandleStatusPayloadReader;
		HandleErrorPayloadReader m_HandleErrorPayloadReader;
		
        /// <summary>
        /// Unlike the async bus, this class creates its readers and writers in the constructor, and
        /// the base is given a 1024-byte buffer.
        /// </summary>
        public HandleMessageBus(Stream stream) : base(stream, 1024)
		{
            // One instance of each writer and reader is created here and reused by every call;
            // each use is passed by ref inside the write lock, so no two calls use one of them at
            // the same time.
            m_HandleStatePayloadWriter = new HandleStatePayloadWriter();
            m_BufferedHandleStatePayloadWriter = new BufferedHandleStatePayloadWriter();
            m_HandleErrorPayloadWriter = new HandleErrorPayloadWriter();

			m_DeviceIdExtPayloadReader = new DeviceIdExtPayloadReader();
			m_FirmwareVersionExtPayloadReader = new FirmwareVersionExtPayloadReader();
			m_HandleInfoPayloadReader = new HandleInfoPayloadReader();
			m_HandleStatusPayloadReader = new HandleStatusPayloadReader();
			m_BufferedHandleStatusPayloadReader = new BufferedHandleStatusPayloadReader();
			m_HandleErrorPayloadReader = new HandleErrorPayloadReader();
		}

		// protocol request interface
		public DeviceIdExtPayload DeviceIdExtRequest()
		{
			// The write lock is exclusive, so a second request on another thread waits here until
			// this whole exchange has finished.
			m_Lock.EnterWriteLock();

			try
			{
				int receivedDataByteCount;
				int readByteCount;

				byte headerByte;
				
				// Extended-info requests are two header bytes: the DEVICE_INFO_EXT prefix, then
				// the sub-code. The reply repeats both bytes in the same order.
				headerByte = (byte)HeaderCode.DEVICE_INFO_EXT;
				WriteHeaderByte(ref headerByte);
				
				headerByte = (byte)HeaderCode.DEVICE_INFO_EXT__DEVICE_ID;
				WriteHeaderByte(ref headerByte);
				// Send is called once, only after every byte of the request has been written.
				Send();

				readByteCount = 0;
				// Offset 0 takes the first reply byte, which must be the DEVICE_INFO_EXT prefix.
				ReceiveHeaderByte(ref readByteCount);
				
				readByteCount = 0;
				headerByte = (byte)HeaderCode.DEVICE_INFO_EXT;
				// headerByte is assigned again before the check because it is passed by ref and
				// now holds the expected prefix rather than the sub-code written earlier.
				CheckHeaderByte(ref readByteCount, ref headerByte);

				readByteCount = 1;
				ReceiveHeaderByte(ref readByteCount);

				readByteCount = 1;
				headerByte = (byte)HeaderCode.DEVICE_INFO_EXT__DEVICE_ID;
				CheckHeaderByte(ref readByteCount, ref headerByte);

				// Data start at offset 2 because the reply has two header bytes; requests with one
				// header byte use 1 here.
				readByteCount = 2;
				// The reply holds 17 data bytes: one ignored byte, then the 16-byte Guid of
				// DeviceIdExtPayload.
				int expectedDataByteCount = 17;
				receivedDataByteCount = ReceiveDataBytes(ref readByteCount, ref expectedDataByteCount);

				readByteCount = 2;
				// receivedDataByteCount, returned by ReceiveDataBytes, tells Read how many bytes
				// it may decode from offset 2.
				return Read<DeviceIdExtPayload, DeviceIdExtPayloadReader>(ref receivedDataByteCount, ref readByteCount, ref m_DeviceIdExtPayloadReader);
			}
			finally
			{
				m_Lock.ExitWriteLock();
			}
		}
		
		/// <summary>
		/// Runs the same two-byte exchange as DeviceIdExtRequest and differs only in the sub-code
		/// and the reader that decodes the reply.
		/// </summary>
		public FirmwareVersionExtPayload FirmwareVersionExtRequest()
		{
			m_Lock.EnterWriteLock();

			try
			{
				int receivedDataByteCount;
				int readByteCount;

				byte headerByte;
				
				headerByte = (byte)HeaderCode.DEVICE_INFO_EXT;
				WriteHeaderByte(ref headerByte);
				
				headerByte = (byte)HeaderCode.DEVICE_INFO_EXT__FIRMWARE_VERSION;
				WriteHeaderByte(ref headerByte);
				Send();

				readByteCount = 0;
				ReceiveHeaderByte(ref readByteCount);
				
				readByteCount = 0;
				headerByte = (byte)HeaderCode.DEVICE_INFO_EXT;
				CheckHeaderByte(ref readByteCount, ref headerByte);

				readByteCount = 1;
				ReceiveHeaderByte(ref readByteCount);

				readByteCount = 1;
				headerByte = (byte)HeaderCode.DEVICE_INFO_EXT__FIRMWARE_VERSION;
				CheckHeaderByte(ref readByteCount, ref headerByte);

				readByteCount = 2;
				int expectedDataByteCount = 17;
				receivedDataByteCount = ReceiveDataBytes(ref readByteCount, ref expectedDataByteCount);

				readByteCount = 2;
				return Read<FirmwareVersionExtPayload, FirmwareVersionExtPayloadReader>(ref receivedDataByteCount, ref readByteCount, ref m_FirmwareVersionExtPayloadReader);
			}
			finally
			{
				m_Lock.ExitWriteLock();
			}
		}
		
		public HandleInfoPayload DeviceWakeupRequest()
		{
			m_Lock.EnterWriteLock();

			try
			{
				int receivedDataByteCount;
				int readByteCount;

				byte headerByte;
				
				// Wake-up takes one header byte and no payload.
				headerByte = (byte)HeaderCode.DEVICE_WAKEUP;
				WriteHeaderByte(ref headerByte);
				Send();

				readByteCount = 0;
				ReceiveHeaderByte(ref readByteCount);
				
				readByteCount = 0;
				headerByte = (byte)HeaderCode.HANDLE_ID;
				// The expected reply code is HANDLE_ID, not DEVICE_WAKEUP, so a reply that echoes
				// the request code fails this check.
				CheckHeaderByte(ref readByteCount, ref headerByte);

				// With one header byte, the reply data start at offset 1.
				readByteCount = 1;
				// The reply holds 6 data bytes. The fields in HandleInfoPayload add up to
				// 1+2+1+1+1 = 6.
				int expectedDataByteCount = 6;
				receivedDataByteCount = ReceiveDataBytes(ref readByteCount, ref expectedDataByteCount);

				readByteCount = 1;
				return Read<HandleInfoPayload, HandleInfoPayloadReader>(ref receivedDataByteCount, ref readByteCount, ref m_HandleInfoPayloadReader);
			}
			finally
			{
				m_Lock.ExitWriteLock();
			}
		}
		
		public HandleErrorPayload HandleErrorRequest(HandleErrorPayload requestData)
		{
			m_Lock.EnterWriteLock();

			try
			{
				int receivedDataByteCount;
				int readByteCount;

				byte headerByte;
				
				headerByte = (byte)HeaderCode.HANDLE_ERROR;
				WriteHeaderByte(ref headerByte);
				// The error payload is written after the header byte and before Send, so it
				// follows the HANDLE_ERROR code in the request.
				Write<HandleErrorPayload, HandleErrorPayloadWriter>(ref m_HandleErrorPayloadWriter, ref requestData);
				Send();

				readByteCount = 0;
				ReceiveHeaderByte(ref readByteCount);
				
				readByteCount = 0;
				headerByte = (byte)HeaderCode.HANDLE_ERROR;
				// The reply must carry the same HANDLE_ERROR code that was sent.
				CheckHeaderByte(ref readByteCount, ref headerByte);

				readByteCount = 1;
				// The reply holds 3 data bytes: a 2-byte deviceId and a 1-byte errorCode.
				int expectedDataByteCount = 3;
				receivedDataByteCount = ReceiveDataBytes(ref readByteCount, ref expectedDataByteCount);

				readByteCount = 1;
				return Read<HandleErrorPayload, HandleErrorPayloadReader>(ref receivedDataByteCount, ref readByteCount, ref m_HandleErrorPayloadReader);
			}
			finally
			{
				m_Lock.ExitWriteLock();
			}
		}

		// protocol receive interface
		public HandleStatusPayload HandleStatusQueryRequest()
		{
			// A status query sends the HANDLE_STATUS code alone and expects a reply with the same
			// code.
			m_Lock.EnterWriteLock();

			try
			{
				int receivedDataByteCount;
				int readByteCount;

				byte headerByte;
				
				headerByte = (byte)HeaderCode.HANDLE_STATUS;
				WriteHeaderByte(ref headerByte);
				Send();

				readByteCount = 0;
				ReceiveHeaderByte(ref readByteCount);
				
				readByteCount = 0;
				headerByte = (byte)HeaderCode.HANDLE_STATUS;
				CheckHeaderByte(ref readByteCount, ref headerByte);

				readByteCount = 1;
				// The reply holds a fixed 25 data bytes. The fixed fields take 2+1+1+4*4 = 20
				// bytes, which leaves 5 bytes for the user data length byte and the user data.
				int expectedDataByteCount = 25;
				receivedDataByteCount = ReceiveDataBytes(ref readByteCount, ref expectedDataByteCount);

				readByteCount = 1;
				// The fixed expected count of 25 means the reply data always take the same length,
				// whatever the user data length byte inside them says.
				return Read<HandleStatusPayload, HandleStatusPayloadReader>(ref receivedDataByteCount, ref readByteCount, ref m_HandleStatusPayloadReader);
			}
			finally
			{
				m_Lock.ExitWriteLock();
			}
		}
		
		/// <summary>
		/// This reads the same 25-byte status reply, but decodes it with the buffered reader into a
		/// BufferedHandleStatusPayload.
		/// </summary>
		public BufferedHandleStatusPayload HandleStatusQueryRequestWithBufferedResponse()
		{
			m_Lock.EnterWriteLock();

			try
			{
				int receivedDataByteCount;
				int readByteCount;

				byte headerByte;
				
				headerByte = (byte)HeaderCode.HANDLE_STATUS;
				WriteHeaderByte(ref headerByte);
				Send();

				readByteCount = 0;
				ReceiveHeaderByte(ref readByteCount);
				
				readByteCount = 0;
				headerByte = (byte)HeaderCode.HANDLE_STATUS;
				CheckHeaderByte(ref readByteCount, ref headerByte);

				readByteCount = 1;
				int expectedDataByteCount = 25;
				receivedDataByteCount = ReceiveDataBytes(ref readByteCount, ref expectedDataByteCount);

				readByteCount = 1;
				// Only the reader differs from HandleStatusQueryRequest: the bytes on the wire are
				// received and checked in the same way.
				return Read<BufferedHandleStatusPayload, BufferedHandleStatusPayloadReader>(ref receivedDataByteCount, ref readByteCount, ref m_BufferedHandleStatusPayloadReader);
			}
			finally
			{
				m_Lock.ExitWriteLock();
			}
		}
		
		/// <summary>
		/// A state request is answered with HANDLE_STATUS, not HANDLE_STATE, and the 25-byte status
		/// is decoded the same way.
		/// </summary>
		public HandleStatusPayload HandleStateRequest(HandleStatePayload requestData)
		{
			m_Lock.EnterWriteLock();

			try
			{
				int receivedDataByteCount;
				int readByteCount;

				byte headerByte;
				
				headerByte = (byte)HeaderCode.HANDLE_STATE;
				WriteHeaderByte(ref headerByte);
				// The state payload follows the HANDLE_STATE header byte in the same send.
				Write<HandleStatePayload, HandleStatePayloadWriter>(ref m_HandleStatePayloadWriter, ref requestData);
				Send();

				readByteCount = 0;
				ReceiveHeaderByte(ref readByteCount);
				
				readByteCount = 0;
				headerByte = (byte)HeaderCode.HANDLE_STATUS;
				// The reply header is checked against HANDLE_STATUS even though HANDLE_STATE was
				// sent.
				CheckHeaderByte(ref readByteCount, ref headerByte);

				readByteCount = 1;
				int expectedDataByteCount = 25;
				receivedDataByteCount = ReceiveDataBytes(ref readByteCount, ref expectedDataByteCount);

				readByteCount = 1;
				return Read<HandleStatusPayload, HandleStatusPayloadReader>(ref receivedDataByteCount, ref readByteCount, ref m_HandleStatusPayloadReader);
			}
			finally
			{
				m_Lock.ExitWriteLock();
			}
		}
		
		public BufferedHandleStatusPayload HandleStateRequestWithBufferedResponse(BufferedHandleStatePayload requestData)
		{
			m_Lock.EnterWriteLock();

			try
			{
				int receivedDataByteCount;
				int readByteCount;

				byte headerByte;
				
				headerByte = (byte)HeaderCode.HANDLE_STATE;
				WriteHeaderByte(ref headerByte);
				// The buffered state writer encodes the BufferedHandleStatePayload in the same
				// position as the unbuffered payload in HandleStateRequest.
				Write<BufferedHandleStatePayload, BufferedHandleStatePayloadWriter>(ref m_BufferedHandleStatePayloadWriter, ref requestData);
				Send();

				readByteCount = 0;
				ReceiveHeaderByte(ref readByteCount);
				
				readByteCount = 0;
				headerByte = (byte)HeaderCode.HANDLE_STATUS;
				CheckHeaderByte(ref readByteCount, ref headerByte);

				readByteCount = 1;
				int expectedDataByteCount = 25;
				receivedDataByteCount = ReceiveDataBytes(ref readByteCount, ref expectedDataByteCount);

				readByteCount = 1;
				// The buffered request is paired with the buffered reader, so both directions of
				// this exchange use the buffered payload types.
				return Read<BufferedHandleStatusPayload, BufferedHandleStatusPayloadReader>(ref receivedDataByteCount, ref readByteCount, ref m_BufferedHandleStatusPayloadReader);
			}
			finally
			{
				m_Lock.ExitWriteLock();
			}
		}
	}
}
