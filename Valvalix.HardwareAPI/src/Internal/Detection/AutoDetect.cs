using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Valvalix.HardwareAPI.Internal.Caching;
using Valvalix.HardwareAPI.Internal.Remote;
using Valvalix.HardwareAPI.Transport;

namespace Valvalix.HardwareAPI.Internal.Detection
{
	/// <summary>
	/// Scans the serial ports once: one task per port wakes up whatever answers there, tells an arm
	/// from a handle by the wakeup reply, and (by the flags) looks up its name and handedness and
	/// creates the device. KeepLogs and AllowBluetooth are not acted on.
	/// </summary>
	internal class AutoDetect
	{
		/// <summary>
		/// Values stored per endpoint; a later value for the same endpoint replaces the earlier one.
		/// </summary>
		internal class ScanResult<T> : IScanResult<T>
		{
			private readonly object m_Mutex = new object();
			private readonly Dictionary<IEndpoint, ScanEventData<T>> m_Values = new Dictionary<IEndpoint, ScanEventData<T>>();

			internal void SetValue(IEndpoint endpoint, in T value)
			{
				lock (m_Mutex)
				{
					m_Values[endpoint] = new ScanEventData<T>(endpoint, DateTime.Now, value);
				}
			}

			public List<(IEndpoint endpoint, T value)> GetValues()
			{
				lock (m_Mutex)
				{
					return m_Values.Values.Select(x => (x.endpoint, x.value)).ToList();
				}
			}

			public bool TryGetValue(IEndpoint endpoint, out T value)
			{
				lock (m_Mutex)
				{
					var found = m_Values.TryGetValue(endpoint, out var data);
					value = data.value;
					return found;
				}
			}
		}

		internal class StoredValues
		{
			public readonly ScanResult<ScanTaskStatus> statuses = new ScanResult<ScanTaskStatus>();
			public readonly ScanResult<Device> devices = new ScanResult<Device>();
		}

		/// <summary>
		/// Each request of a scan may take this long; a silent port is given up after it.
		/// </summary>
		public const int RESPONSE_TIMEOUT = 100;
		public const int NAME_TIMEOUT = 2000;

		private readonly AutoDetectFlags m_Flags;
		private volatile bool m_HasStarted;
		private int m_ActiveTaskCount;

		public StoredValues storedValues { get; } = new StoredValues();

		public bool hasStarted => m_HasStarted;

		public int activeTaskCount => Volatile.Read(ref m_ActiveTaskCount);

		public AutoDetect(AutoDetectFlags flags = AutoDetectFlags.Default)
		{
			m_Flags = flags;
		}

		/// <summary>
		/// Every task is counted before hasStarted turns true, so a caller that waits for
		/// hasStarted and then for activeTaskCount to reach zero sees the whole scan.
		/// </summary>
		public void Start()
		{
			foreach (var endpoint in SerialEndpointSource.defaultSource.GetEndpoints())
			{
				if (Has(AutoDetectFlags.FilterPorts) && !AddressValidators.Serial(endpoint.address))
				{
					SetStatus(endpoint, ScanTaskStatus.Rejected_ByFilter);
					continue;
				}

				Interlocked.Increment(ref m_ActiveTaskCount);
				Task.Factory.StartNew(() => Scan(endpoint), TaskCreationOptions.LongRunning);
			}

			m_HasStarted = true;
		}

		private bool Has(AutoDetectFlags flag) => (m_Flags & flag) == flag;

		private void SetStatus(IEndpoint endpoint, in ScanTaskStatus status) =>
			storedValues.statuses.SetValue(endpoint, status);

		private void Scan(IEndpoint endpoint)
		{
			try
			{
				DeviceInfo deviceInfo;
				Handedness? handedness = null;
				bool isHandle = false;

				// The scan's connection is closed before a device opens the port again.
				SetStatus(endpoint, ScanTaskStatus.Busy_Connecting);
				using (var connection = endpoint.Connect())
				{
					SetStatus(endpoint, ScanTaskStatus.Busy_DeviceWakeup);
					var messageBus = new Inverse3MessageBus(connection.stream);
					try
					{
						deviceInfo = Wait(Start(messageBus.DeviceWakeupRequest), RESPONSE_TIMEOUT);
					}
					// A handle answers the wakeup with its own header code: it is woken again on
					// its own bus, which first drains the rest of the reply.
					catch (MessageBus.ReceiveHeaderException exception)
						when (exception.headerCodesReceived[0] == (byte)HeaderCode.HANDLE_ID)
					{
						isHandle = true;
						deviceInfo = Wait(Start(new HandleMessageBus(connection.stream).DeviceWakeupRequest), RESPONSE_TIMEOUT);
					}

					if (!isHandle && Has(AutoDetectFlags.GetHandedness))
					{
						SetStatus(endpoint, ScanTaskStatus.Busy_GetHandedness);
						handedness = Wait(Start(messageBus.GetHandednessRequest), RESPONSE_TIMEOUT).handedness;
					}
				}

				string name = Has(AutoDetectFlags.GetNames) ? GetName(endpoint, deviceInfo) : null;

				if (Has(AutoDetectFlags.CreateDevices))
				{
					SetStatus(endpoint, ScanTaskStatus.Busy_CreateDevice);
					var args = new DeviceCreationArgs(deviceInfo, name, handedness);
					Device device = isHandle ? new Handle(endpoint, args) : new Inverse3(endpoint, args);
					storedValues.devices.SetValue(endpoint, device);
				}

				SetStatus(endpoint, isHandle ? ScanTaskStatus.Success_Handle : ScanTaskStatus.Success_Inverse3);
			}
			catch (Exception exception)
			{
				SetStatus(endpoint, exception switch
				{
					TimeoutException => ScanTaskStatus.Faulted_ResponseTimedOut,
					MessageBus.MessageBusException => ScanTaskStatus.Faulted_BadResponse,
					OperationCanceledException => ScanTaskStatus.Faulted_Cancelled,
					_ => ScanTaskStatus.Faulted_IOException,
				});
			}
			finally
			{
				Interlocked.Decrement(ref m_ActiveTaskCount);
			}
		}

		/// <summary>
		/// The cached name first, else the name service's, which is then cached. A failed lookup
		/// leaves the name null, as the devices do.
		/// </summary>
		private string GetName(IEndpoint endpoint, in DeviceInfo deviceInfo)
		{
			SetStatus(endpoint, ScanTaskStatus.Busy_GetName_Cached);
			if (CacheAPI.TryGetDeviceNameEntry(deviceInfo, out var name))
			{
				return name;
			}

			SetStatus(endpoint, ScanTaskStatus.Busy_GetName_Remote);
			try
			{
				name = Wait(RestAPI.GetDeviceName(deviceInfo.deviceId), NAME_TIMEOUT);
			}
			catch (Exception)
			{
				return null;
			}

			if (name != null)
			{
				SetStatus(endpoint, ScanTaskStatus.Busy_Cache_SetName);
				CacheAPI.SetDeviceNameEntry(deviceInfo, name);
			}

			return name;
		}

		/// <summary>
		/// A request runs on a thread of its own, so that its time starts when it does.
		/// </summary>
		private static Task<T> Start<T>(Func<T> request) =>
			Task.Factory.StartNew(request, TaskCreationOptions.LongRunning);

		/// <summary>
		/// Throws the request's own exception, or TimeoutException when it runs out of time; a
		/// request left waiting ends when the scan's connection closes.
		/// </summary>
		private static T Wait<T>(Task<T> task, int millisecondsTimeout)
		{
			if (Task.WaitAny(new Task[] { task }, millisecondsTimeout) < 0)
			{
				throw new TimeoutException($"No response within {millisecondsTimeout} ms.");
			}

			return task.GetAwaiter().GetResult();
		}
	}
}
