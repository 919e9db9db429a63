/*
 * Lets callers talk to a handle device over a byte stream, on top of AsyncMessageBus. Incoming
 * messages reach ReadMessage, which picks a reader by header code, decodes the payload and raises
 * the matching event. Each request method clears its nullable reply field under that field's lock.
 * It then attaches a private handler that stores the next decoded payload there, writes the
 * request, returns what WaitForReceive yields for that field and detaches the handler in a finally
 * block. The Async variants run these blocking calls on the thread pool, while SendHandleState
 * only writes.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace Valvalix.HardwareAPI.Transport
{			
	public class AsyncHandleMessageBus : AsyncMessageBus, IHandleMessageBus
	{
		/// <summary>
		/// Raised from ReadMessage as each message is decoded, so handlers run on the thread that
		/// calls ReadMessage; the request methods attach their own handler here only for the length
		/// of one call.
		/// </summary>
		public event Action<DeviceIdExtPayload> onReceiveDeviceIdExtPayload;
		public event Action<FirmwareVersionExtPayload> onReceiveFirmwareVersionExtPayload;
		public event Action<HandleInfoPayload> onReceiveHandleInfoPayload;
		public event Action<HandleStatusPayload> onReceiveHandleStatusPayload;
		public event Action<HandleErrorPayload> onReceiveHandleErrorPayload;

		// request senders
        HandleStatePayloadWriter m_HandleStatePayloadWriter;
        HandleErrorPayloadWriter m_HandleErrorPayloadWriter;

		/// <summary>
		/// Gives the base a fixed 1024-byte buffer length and the two per-operation timeouts, 100
		/// ms each by default; the token is passed on unchanged.
		/// </summary>
		public AsyncHandleMessageBus(Stream stream, int millisecondsTimeoutPerWrite = 100, int millisecondsTimeoutPerRead = 100, CancellationToken cancellationToken = new CancellationToken()) : base(stream, bufferLength : 1024, millisecondsTimeoutPerWrite, millisecondsTimeoutPerRead, cancellationToken)
		{
		}

		/// <summary>
		/// These are overrides called by the base constructor, so the writers, readers and mutexes
		/// already exist before the derived constructor body runs.
		/// </summary>
		protected override void InitializeMessageWriters()
		{
            m_HandleStatePayloadWriter = new HandleStatePayloadWriter();
            m_HandleErrorPayloadWriter = new HandleErrorPayloadWriter();
		}

		// message receivers
		DeviceIdExtPayloadReader m_DeviceIdExtPayloadReader;
		FirmwareVersionExtPayloadReader m_FirmwareVersionExtPayloadReader;
		HandleInfoPayloadReader m_HandleInfoPayloadReader;
		HandleStatusPayloadReader m_HandleStatusPayloadReader;
		HandleErrorPayloadReader m_HandleErrorPayloadReader;
		
		protected override void InitializeMessageReaders()
		{
			m_DeviceIdExtPayloadReader = new DeviceIdExtPayloadReader();
			m_FirmwareVersionExtPayloadReader = new FirmwareVersionExtPayloadReader();
			m_HandleInfoPayloadReader = new HandleInfoPayloadReader();
			m_HandleStatusPayloadReader = new HandleStatusPayloadReader();
			m_HandleErrorPayloadReader = new HandleErrorPayloadReader();
		}
		
		// payload mutexes
		object m_DeviceIdExtPayloadMutex;
		object m_FirmwareVersionExtPayloadMutex;
		object m_HandleInfoPayloadMutex;
		object m_HandleStatusPayloadMutex;
		object m_HandleErrorPayloadMutex;

		/// <summary>
		/// Each lock object guards one nullable reply field. The private handler writes the field
		/// under it, and the request method clears the field under it and then passes both the
		/// field and the lock to WaitForReceive.
		/// </summary>
		protected override void InitializePayloadMutexes()
		{

			m_DeviceIdExtPayloadMutex = new object();
			m_FirmwareVersionExtPayloadMutex = new object();
			m_HandleInfoPayloadMutex = new object();
			m_HandleStatusPayloadMutex = new object();
			m_HandleErrorPayloadMutex = new object();

		}

		// handle protocol message handlers
		protected override void ReadMessage(byte headerCode, BinaryReader binaryReader)
		{
			DeviceIdExtPayload devicePayloadDeviceIdExt;
			FirmwareVersionExtPayload devicePayloadFirmwareVersionExt;
			HandleInfoPayload handlePayloadHandleInfo;
			HandleStatusPayload handlePayloadHandleStatus;
			HandleErrorPayload handlePayloadHandleError;

			// Each case decodes with its own reader, then raises its event. ?.Invoke does nothing
			// when no handler is attached, so a reply nobody waits for is decoded and then
			// dropped.
			switch (headerCode)
			{
				case (byte)HeaderCode.DEVICE_INFO_EXT__DEVICE_ID:
					m_DeviceIdExtPayloadReader.Read(in binaryReader, out devicePayloadDeviceIdExt);
					onReceiveDeviceIdExtPayload?.Invoke(devicePayloadDeviceIdExt);
					break;
				case (byte)HeaderCode.DEVICE_INFO_EXT__FIRMWARE_VERSION:
					m_FirmwareVersionExtPayloadReader.Read(in binaryReader, out devicePayloadFirmwareVersionExt);
					onReceiveFirmwareVersionExtPayload?.Invoke(devicePayloadFirmwareVersionExt);
					break;
				// HANDLE_ID messages carry the HandleInfoPayload that DeviceWakeupRequest waits
				// for.
				case (byte)HeaderCode.HANDLE_ID:
					m_HandleInfoPayloadReader.Read(in binaryReader, out handlePayloadHandleInfo);
					onReceiveHandleInfoPayload?.Invoke(handlePayloadHandleInfo);
					break;
				case (byte)HeaderCode.HANDLE_STATUS:
					m_HandleStatusPayloadReader.Read(in binaryReader, out handlePayloadHandleStatus);
					onReceiveHandleStatusPayload?.Invoke(handlePayloadHandleStatus);
					break;
				case (byte)HeaderCode.HANDLE_ERROR:
					m_HandleErrorPayloadReader.Read(in binaryReader, out handlePayloadHandleError);
					onReceiveHandleErrorPayload?.Invoke(handlePayloadHandleError);
					break;
				default:
					// Any other header byte ends the read with an exception and leaves its payload
					// unread, including codes this class only writes, such as HANDLE_STATE. Format
					// X4 pads the byte, so 219 prints as 0x00DB.
					throw new Exception(string.Format("Unexpected header code: 0x{0:X4}", headerCode));
			}
		}

		// protocol request interface
		
		// DeviceIdExtRequest
		Nullable<DeviceIdExtPayload> m_DeviceIdExtPayload;
		
		/// <summary>
		/// Overwrites rather than queues: if several replies arrive before the field is read, only
		/// the last one is kept.
		/// </summary>
		private void DeviceIdExtPayloadHandler(DeviceIdExtPayload payload)
		{
			lock (m_DeviceIdExtPayloadMutex)
			{
				m_DeviceIdExtPayload = payload;
			}
		}

		public DeviceIdExtPayload DeviceIdExtRequest()
		{
			return DeviceIdExtRequest(CancellationToken.None);
		}

		public DeviceIdExtPayload DeviceIdExtRequest(CancellationToken token)
		{
			// Order matters. Clearing first keeps a reply stored by an earlier call from being
			// returned. Attaching the handler before Write means a reply that arrives right away
			// is not missed.
			lock (m_DeviceIdExtPayloadMutex)
			{
				m_DeviceIdExtPayload = null;
			}

			onReceiveDeviceIdExtPayload += DeviceIdExtPayloadHandler;

			try
			{
				Write((byte)HeaderCode.DEVICE_INFO_EXT__DEVICE_ID);

				// The field is passed by ref, so the wait sees values the handler stores after
				// this call has started.
				return WaitForReceive(ref m_DeviceIdExtPayload, m_DeviceIdExtPayloadMutex, token);
			}
			finally
			{
				// Detaching in finally keeps handlers from piling up on the event when the write
				// or the wait throws, for example on cancellation.
				this.onReceiveDeviceIdExtPayload -= DeviceIdExtPayloadHandler;
			}
		}

		public Task<DeviceIdExtPayload> DeviceIdExtRequestAsync(CancellationToken token)
		{
			// The token reaches only the blocking call and not Task.Run, so cancellation takes
			// effect through that call's wait while it holds a pool thread.
			return Task.Run(() => DeviceIdExtRequest(token));
		}
		
		// FirmwareVersionExtRequest
		Nullable<FirmwareVersionExtPayload> m_FirmwareVersionExtPayload;
		
		private void FirmwareVersionExtPayloadHandler(FirmwareVersionExtPayload payload)
		{
			lock (m_FirmwareVersionExtPayloadMutex)
			{
				m_FirmwareVersionExtPayload = payload;
			}
		}

		public FirmwareVersionExtPayload FirmwareVersionExtRequest()
		{
			return FirmwareVersionExtRequest(CancellationToken.None);
		}

		public FirmwareVersionExtPayload FirmwareVersionExtRequest(CancellationToken token)
		{
			lock (m_FirmwareVersionExtPayloadMutex)
			{
				m_FirmwareVersionExtPayload = null;
			}

			onReceiveFirmwareVersionExtPayload += FirmwareVersionExtPayloadHandler;

			try
			{
				Write((byte)HeaderCode.DEVICE_INFO_EXT__FIRMWARE_VERSION);

				return WaitForReceive(ref m_FirmwareVersionExtPayload, m_FirmwareVersionExtPayloadMutex, token);
			}
			finally
			{
				this.onReceiveFirmwareVersionExtPayload -= FirmwareVersionExtPayloadHandler;
			}
		}

		public Task<FirmwareVersionExtPayload> FirmwareVersionExtRequestAsync(CancellationToken token)
		{
			return Task.Run(() => FirmwareVersionExtRequest(token));
		}
		
		// DeviceWakeupRequest
		Nullable<HandleInfoPayload> m_HandleInfoPayload;
		
		private void HandleInfoPayloadHandler(HandleInfoPayload payload)
		{
			lock (m_HandleInfoPayloadMutex)
			{
				m_HandleInfoPayload = payload;
			}
		}

		public HandleInfoPayload DeviceWakeupRequest()
		{
			return DeviceWakeupRequest(CancellationToken.None);
		}

		public HandleInfoPayload DeviceWakeupRequest(CancellationToken token)
		{
			lock (m_HandleInfoPayloadMutex)
			{
				m_HandleInfoPayload = null;
			}

			onReceiveHandleInfoPayload += HandleInfoPayloadHandler;

			try
			{
				// Sends DEVICE_WAKEUP with no payload, but completes on the HandleInfoPayload that
				// ReadMessage decodes from a HANDLE_ID message.
				Write((byte)HeaderCode.DEVICE_WAKEUP);

				return WaitForReceive(ref m_HandleInfoPayload, m_HandleInfoPayloadMutex, token);
			}
			finally
			{
				this.onReceiveHandleInfoPayload -= HandleInfoPayloadHandler;
			}
		}

		public Task<HandleInfoPayload> DeviceWakeupRequestAsync(CancellationToken token)
		{
			return Task.Run(() => DeviceWakeupRequest(token));
		}
		
		// HandleErrorRequest
		Nullable<HandleErrorPayload> m_HandleErrorPayload;
		
		private void HandleErrorPayloadHandler(HandleErrorPayload payload)
		{
			lock (m_HandleErrorPayloadMutex)
			{
				m_HandleErrorPayload = payload;
			}
		}

		public HandleErrorPayload HandleErrorRequest(HandleErrorPayload payload)
		{
			return HandleErrorRequest(payload, CancellationToken.None);
		}

		public HandleErrorPayload HandleErrorRequest(HandleErrorPayload payload, CancellationToken token)
		{
			lock (m_HandleErrorPayloadMutex)
			{
				m_HandleErrorPayload = null;
			}

			onReceiveHandleErrorPayload += HandleErrorPayloadHandler;

			try
			{
				// The request payload is serialized by the HANDLE_ERROR writer, and the reply
				// comes back under the same header code as a HandleErrorPayload.
				Write((byte)HeaderCode.HANDLE_ERROR, m_HandleErrorPayloadWriter, payload);

				return WaitForReceive(ref m_HandleErrorPayload, m_HandleErrorPayloadMutex, token);
			}
			finally
			{
				this.onReceiveHandleErrorPayload -= HandleErrorPayloadHandler;
			}
		}

		public Task<HandleErrorPayload> HandleErrorRequestAsync(HandleErrorPayload payload, CancellationToken token)
		{
			return Task.Run(() => HandleErrorRequest(payload, token));
		}

		// protocol receive interface
		
		// SendHandleState (sender)
		public void SendHandleState(HandleStatePayload payload)
		{
			// Writes without waiting. This class decodes no HANDLE_STATE messages; status comes
			// back separately through ReceiveHandleStatus or its event.
			Write((byte)HeaderCode.HANDLE_STATE, m_HandleStatePayloadWriter, payload);
		}
		
		// ReceiveHandleStatus
		Nullable<HandleStatusPayload> m_HandleStatusPayload;
		
		private void HandleStatusPayloadHandler(HandleStatusPayload payload)
		{
			lock (m_HandleStatusPayloadMutex)
			{
				m_HandleStatusPayload = payload;
			}
		}

		public HandleStatusPayload ReceiveHandleStatus()
		{
			return ReceiveHandleStatus(CancellationToken.None);
		}

		public HandleStatusPayload ReceiveHandleStatus(CancellationToken token)
		{
			// Writes nothing. It clears the field and waits for the next HANDLE_STATUS the device
			// sends on its own, so a status decoded before the call is never returned.
			lock (m_HandleStatusPayloadMutex)
			{
				m_HandleStatusPayload = null;
			}

			onReceiveHandleStatusPayload += HandleStatusPayloadHandler;

			try
			{

				return WaitForReceive(ref m_HandleStatusPayload, m_HandleStatusPayloadMutex, token);
			}
			finally
			{
				this.onReceiveHandleStatusPayload -= HandleStatusPayloadHandler;
			}
		}

		public Task<HandleStatusPayload> ReceiveHandleStatusAsync(CancellationToken token)
		{
			return Task.Run(() => ReceiveHandleStatus(token));
		}
	}
}
