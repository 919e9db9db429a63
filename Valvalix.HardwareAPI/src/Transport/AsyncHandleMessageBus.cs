using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace Valvalix.HardwareAPI.Transport
{			
	/// <summary>
	/// Event-driven bus for the handle protocol. Replies arrive through ReadMessage and are raised
	/// as events, and each blocking request waits on its own nullable slot, which a temporary
	/// handler fills.
	/// </summary>
	public class AsyncHandleMessageBus : AsyncMessageBus, IHandleMessageBus
	{
		public event Action<DeviceIdExtPayload> onReceiveDeviceIdExtPayload;
		public event Action<FirmwareVersionExtPayload> onReceiveFirmwareVersionExtPayload;
		public event Action<HandleInfoPayload> onReceiveHandleInfoPayload;
		public event Action<HandleStatusPayload> onReceiveHandleStatusPayload;
		public event Action<HandleErrorPayload> onReceiveHandleErrorPayload;

		// request senders
        HandleStatePayloadWriter m_HandleStatePayloadWriter;
        HandleErrorPayloadWriter m_HandleErrorPayloadWriter;

		/// <summary>
		/// Both per-write and per-read timeouts default to 100 ms, and the base is given a
		/// 1024-byte buffer.
		/// </summary>
		public AsyncHandleMessageBus(Stream stream, int millisecondsTimeoutPerWrite = 100, int millisecondsTimeoutPerRead = 100, CancellationToken cancellationToken = new CancellationToken()) : base(stream, bufferLength : 1024, millisecondsTimeoutPerWrite, millisecondsTimeoutPerRead, cancellationToken)
		{
		}

		/// <summary>
		/// These are overrides called by the base class, so the writers, readers and mutexes may
		/// not exist yet while the derived constructor body runs.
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
		object m_DeviceIdExtPayloadPayloadMutex;
		object m_FirmwareVersionExtPayloadPayloadMutex;
		object m_HandleInfoPayloadPayloadMutex;
		object m_HandleStatusPayloadPayloadMutex;
		object m_HandleErrorPayloadPayloadMutex;

		/// <summary>
		/// Each payload kind has its own lock, so a reply of one kind never blocks a waiter for
		/// another kind.
		/// </summary>
		protected override void InitializePayloadMutexes()
		{

			m_DeviceIdExtPayloadPayloadMutex = new object();
			m_FirmwareVersionExtPayloadPayloadMutex = new object();
			m_HandleInfoPayloadPayloadMutex = new object();
			m_HandleStatusPayloadPayloadMutex = new object();
			m_HandleErrorPayloadPayloadMutex = new object();

		}

		// handle protocol message handlers
		protected override void ReadMessage(byte headerCode, BinaryReader binaryReader)
		{
			DeviceIdExtPayload devicePayloadDeviceIdExt;
			FirmwareVersionExtPayload devicePayloadFirmwareVersionExt;
			HandleInfoPayload handlePayloadHandleInfo;
			HandleStatusPayload handlePayloadHandleStatus;
			HandleErrorPayload handlePayloadHandleError;

			switch (headerCode)
			{
				case (byte)HeaderCode.DEVICE_INFO_EXT__DEVICE_ID:
					// The reader consumes the payload bytes before the event fires, which means
					// subscribers always receive a fully decoded value.
					m_DeviceIdExtPayloadReader.Read(in binaryReader, out devicePayloadDeviceIdExt);
					onReceiveDeviceIdExtPayload?.Invoke(devicePayloadDeviceIdExt);
					break;
				case (byte)HeaderCode.DEVICE_INFO_EXT__FIRMWARE_VERSION:
					m_FirmwareVersionExtPayloadReader.Read(in binaryReader, out devicePayloadFirmwareVersionExt);
					onReceiveFirmwareVersionExtPayload?.Invoke(devicePayloadFirmwareVersionExt);
					break;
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
					// The {0:X4} format pads a byte to four hex digits, so 0xD0 is printed as
					// 0x00D0.
					throw new Exception(string.Format("Unexpected header code: 0x{0:X4}", headerCode));
			}
		}

		// protocol request interface
		
		// DeviceIdExtRequest
		Nullable<DeviceIdExtPayload> m_DeviceIdExtPayloadPayload;
		
		/// <summary>
		/// This handler runs on the receiving side and stores the reply under the lock that
		/// WaitForReceive reads with.
		/// </summary>
		private void DeviceIdExtPayloadPayloadHandler(DeviceIdExtPayload payload)
		{
			lock (m_DeviceIdExtPayloadPayloadMutex)
			{
				m_DeviceIdExtPayloadPayload = payload;
			}
		}

		public DeviceIdExtPayload DeviceIdExtRequest()
		{
			return DeviceIdExtRequest(CancellationToken.None);
		}

		public DeviceIdExtPayload DeviceIdExtRequest(CancellationToken token)
		{
			// The slot is cleared before subscribing and sending, so a reply left over from an
			// earlier call cannot satisfy this wait.
			lock (m_DeviceIdExtPayloadPayloadMutex)
			{
				m_DeviceIdExtPayloadPayload = null;
			}

			// The handler subscribes before Write so that a reply arriving straight after the send
			// is not missed.
			onReceiveDeviceIdExtPayload += DeviceIdExtPayloadPayloadHandler;

			try
			{
				Write((byte)HeaderCode.DEVICE_INFO_EXT__DEVICE_ID);

				return WaitForReceive(ref m_DeviceIdExtPayloadPayload, m_DeviceIdExtPayloadPayloadMutex, token);
			}
			finally
			{
				this.onReceiveDeviceIdExtPayload -= DeviceIdExtPayloadPayloadHandler;
			}
		}

		public Task<DeviceIdExtPayload> DeviceIdExtRequestAsync(CancellationToken token)
		{
			// The blocking request runs on a pool thread. Cancelling the token ends the wait
			// through WaitForReceive, not through Task.Run.
			return Task.Run(() => DeviceIdExtRequest(token));
		}
		
		// FirmwareVersionExtRequest
		Nullable<FirmwareVersionExtPayload> m_FirmwareVersionExtPayloadPayload;
		
		private void FirmwareVersionExtPayloadPayloadHandler(FirmwareVersionExtPayload payload)
		{
			lock (m_FirmwareVersionExtPayloadPayloadMutex)
			{
				m_FirmwareVersionExtPayloadPayload = payload;
			}
		}

		public FirmwareVersionExtPayload FirmwareVersionExtRequest()
		{
			return FirmwareVersionExtRequest(CancellationToken.None);
		}

		public FirmwareVersionExtPayload FirmwareVersionExtRequest(CancellationToken token)
		{
			lock (m_FirmwareVersionExtPayloadPayloadMutex)
			{
				m_FirmwareVersionExtPayloadPayload = null;
			}

			onReceiveFirmwareVersionExtPayload += FirmwareVersionExtPayloadPayloadHandler;

			try
			{
				Write((byte)HeaderCode.DEVICE_INFO_EXT__FIRMWARE_VERSION);

				return WaitForReceive(ref m_FirmwareVersionExtPayloadPayload, m_FirmwareVersionExtPayloadPayloadMutex, token);
			}
			finally
			{
				this.onReceiveFirmwareVersionExtPayload -= FirmwareVersionExtPayloadPayloadHandler;
			}
		}

		public Task<FirmwareVersionExtPayload> FirmwareVersionExtRequestAsync(CancellationToken token)
		{
			return Task.Run(() => FirmwareVersionExtRequest(token));
		}
		
		// DeviceWakeupRequest
		Nullable<HandleInfoPayload> m_HandleInfoPayloadPayload;
		
		private void HandleInfoPayloadPayloadHandler(HandleInfoPayload payload)
		{
			lock (m_HandleInfoPayloadPayloadMutex)
			{
				m_HandleInfoPayloadPayload = payload;
			}
		}

		/// <summary>
		/// Wake-up is answered with a HANDLE_ID reply, so this method waits on the HandleInfo slot
		/// and not on a wake-up code.
		/// </summary>
		public HandleInfoPayload DeviceWakeupRequest()
		{
			return DeviceWakeupRequest(CancellationToken.None);
		}

		public HandleInfoPayload DeviceWakeupRequest(CancellationToken token)
		{
			lock (m_HandleInfoPayloadPayloadMutex)
			{
				m_HandleInfoPayloadPayload = null;
			}

			onReceiveHandleInfoPayload += HandleInfoPayloadPayloadHandler;

			try
			{
				Write((byte)HeaderCode.DEVICE_WAKEUP);

				return WaitForReceive(ref m_HandleInfoPayloadPayload, m_HandleInfoPayloadPayloadMutex, token);
			}
			finally
			{
				this.onReceiveHandleInfoPayload -= HandleInfoPayloadPayloadHandler;
			}
		}

		public Task<HandleInfoPayload> DeviceWakeupRequestAsync(CancellationToken token)
		{
			return Task.Run(() => DeviceWakeupRequest(token));
		}
		
		// HandleErrorRequest
		Nullable<HandleErrorPayload> m_HandleErrorPayloadPayload;
		
		private void HandleErrorPayloadPayloadHandler(HandleErrorPayload payload)
		{
			lock (m_HandleErrorPayloadPayloadMutex)
			{
				m_HandleErrorPayloadPayload = payload;
			}
		}

		public HandleErrorPayload HandleErrorRequest(HandleErrorPayload payload)
		{
			return HandleErrorRequest(payload, CancellationToken.None);
		}

		public HandleErrorPayload HandleErrorRequest(HandleErrorPayload payload, CancellationToken token)
		{
			lock (m_HandleErrorPayloadPayloadMutex)
			{
				m_HandleErrorPayloadPayload = null;
			}

			onReceiveHandleErrorPayload += HandleErrorPayloadPayloadHandler;

			try
			{
				// Only this request carries a payload. Its reply is matched on the same
				// HANDLE_ERROR code, since that code is both sent and received.
				Write((byte)HeaderCode.HANDLE_ERROR, m_HandleErrorPayloadWriter, payload);

				return WaitForReceive(ref m_HandleErrorPayloadPayload, m_HandleErrorPayloadPayloadMutex, token);
			}
			finally
			{
				this.onReceiveHandleErrorPayload -= HandleErrorPayloadPayloadHandler;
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
			Write((byte)HeaderCode.HANDLE_STATE, m_HandleStatePayloadWriter, payload);
		}
		
		// ReceiveHandleStatus
		Nullable<HandleStatusPayload> m_HandleStatusPayloadPayload;
		
		private void HandleStatusPayloadPayloadHandler(HandleStatusPayload payload)
		{
			lock (m_HandleStatusPayloadPayloadMutex)
			{
				m_HandleStatusPayloadPayload = payload;
			}
		}

		public HandleStatusPayload ReceiveHandleStatus()
		{
			return ReceiveHandleStatus(CancellationToken.None);
		}

		/// <summary>
		/// Nothing is written here. The method only waits for the next HANDLE_STATUS message that
		/// arrives after the slot is cleared.
		/// </summary>
		public HandleStatusPayload ReceiveHandleStatus(CancellationToken token)
		{
			lock (m_HandleStatusPayloadPayloadMutex)
			{
				m_HandleStatusPayloadPayload = null;
			}

			onReceiveHandleStatusPayload += HandleStatusPayloadPayloadHandler;

			try
			{

				return WaitForReceive(ref m_HandleStatusPayloadPayload, m_HandleStatusPayloadPayloadMutex, token);
			}
			finally
			{
				this.onReceiveHandleStatusPayload -= HandleStatusPayloadPayloadHandler;
			}
		}

		public Task<HandleStatusPayload> ReceiveHandleStatusAsync(CancellationToken token)
		{
			return Task.Run(() => ReceiveHandleStatus(token));
		}
	}
}
