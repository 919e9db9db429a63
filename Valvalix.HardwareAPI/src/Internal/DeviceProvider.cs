/*
 * Finds and builds hardware device objects from a device database. Device types are registered
 * with a heuristic: a response header code plus a set of model numbers. Database rows whose header
 * code and model number fit a heuristic are linked to that type. Each endpoint gets one device
 * object, which is created on first request and cached until the provider is disposed. Public
 * methods take m_HeuristicsMutex and then reach m_DeviceMutex through GetOrInitializeDevice, so
 * the two locks are always taken in that order.
 */
using Valvalix.HardwareAPI.Devices;
using Valvalix.HardwareAPI.Runtime;
using Valvalix.HardwareAPI.Runtime.Generated;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Valvalix.HardwareAPI.Internal {
	public class DeviceProvider : Disposable {
		/// <summary>
		/// Built lazily on first access, backed by DeviceDatabase.defaultInstance.
		/// </summary>
		public static DeviceProvider defaultProvider {
			get {
				if (s_DefaultProvider == null) {
					var provider = new DeviceProvider(DeviceDatabase.defaultInstance);
					// Heuristics are registered only when the lazy default is first built, before it
					// is published; of two threads racing here only the first provider is kept.
					// Registering the same device type a second time throws because Dictionary.Add
					// rejects duplicate keys.
					provider.RegisterDeviceType<Inverse3>(new TypeHeuristic((HeaderCode)11, 4, 2));
					provider.RegisterDeviceType<Handle>(new TypeHeuristic((HeaderCode)208, 1));
					System.Threading.Interlocked.CompareExchange(ref s_DefaultProvider, provider, null);
				}
				return s_DefaultProvider;
			}
		}

		/// <summary>
		/// Disposes every cached device. The base disposal runs in finally, so it still runs if a
		/// device's Dispose throws.
		/// </summary>
		protected override void PerformDispose() {
			try {
				foreach (var device in m_Devices.Values)
					device.Dispose();
			} finally {
				base.PerformDispose();
			}
		}

		#region Private Types
		private struct DevicePrototype {
			public System.Type type;
			public IEndpoint endpoint;
			public DeviceCreationArgs args;

			public DevicePrototype(System.Type type, IEndpoint endpoint, DeviceCreationArgs args) {
				this.type = type;
				this.endpoint = endpoint;
				this.args = args;
			}
		}
		#endregion

		public struct TypeHeuristic {
			public HeaderCode responseHeaderCode { get; }
			public byte[] deviceModelNumbers { get; }

			public TypeHeuristic(HeaderCode responseHeaderCode, params byte[] deviceModelNumbers) {
				this.responseHeaderCode = responseHeaderCode;
				this.deviceModelNumbers = deviceModelNumbers;
			}

			/// <summary>
			/// Both parts must agree. For example, a heuristic built with model numbers 4 and 2
			/// accepts model 2 with an equal header code, but rejects model 3 or a different header
			/// code.
			/// </summary>
			public bool Matches(HeaderCode responseHeaderCode, DeviceInfo deviceInfo) {
				return (responseHeaderCode == this.responseHeaderCode)
					&& (System.Array.IndexOf(deviceModelNumbers, deviceInfo.modelNumber) > -1);
			}

			public override string ToString() {
				return string.Format("(Response Header Code: {0}, Device Model Numbers: [{1}])", responseHeaderCode,
					string.Join(", ", deviceModelNumbers));
			}
		}

		#region Private Fields

		private const bool INCLUDE_CACHED = false;
		private static DeviceProvider s_DefaultProvider;
		private object m_HeuristicsMutex;
		/// <summary>
		/// Holds one heuristic per device type; the type is the key.
		/// </summary>
		private Dictionary<System.Type, TypeHeuristic> m_Heuristics;
		private object m_DeviceMutex;
		/// <summary>
		/// Caches one device per endpoint, so repeated lookups return the same instance.
		/// </summary>
		private Dictionary<IEndpoint, Device> m_Devices;
		#endregion

		internal DeviceDatabase database { get; }

		public DeviceProvider(DeviceDatabase database) {
			this.database = database;
			m_HeuristicsMutex = new object();
			m_Heuristics = new Dictionary<System.Type, TypeHeuristic>();
			m_DeviceMutex = new object();
			m_Devices = new Dictionary<IEndpoint, Device>();
		}

		/// <summary>
		/// Zero matches returns false with a null type, and one match returns its key. Two or more
		/// matching types throw and list every match, because the data cannot tell them apart.
		/// Every caller in this class already holds m_HeuristicsMutex.
		/// </summary>
		private bool TryGetDeviceTypeInternal(HeaderCode responseHeaderCode, DeviceInfo deviceInfo, out System.Type type) {
			var matchedHeuristics = m_Heuristics.Where(h => h.Value.Matches(responseHeaderCode, deviceInfo));

			if (matchedHeuristics.Any()) {
				if (matchedHeuristics.Count() > 1)
					throw new System.Exception($"Ambiguous device type heuristics: {string.Join(", ", matchedHeuristics)}" +
						$" are all valid for the input (Response Header Code: {responseHeaderCode}, Device Info: {deviceInfo})");
				type = matchedHeuristics.First().Key;
				return true;
			}
			type = null;
			return false;
		}

		public bool TryGetDeviceType(HeaderCode responseHeaderCode, DeviceInfo deviceInfo, out System.Type type) {
			lock (m_HeuristicsMutex)
				return TryGetDeviceTypeInternal(responseHeaderCode, deviceInfo, out type);
		}

		public IEnumerable<System.Type> GetRegisteredDeviceTypes() {
			lock (m_HeuristicsMutex)
				return m_Heuristics.Keys.ToArray();
		}

		public bool Provides<TDevice>() {
			lock (m_HeuristicsMutex)
				return m_Heuristics.ContainsKey(typeof(TDevice));
		}

		/// <summary>
		/// TDevice must derive from Device so that GetOrInitializeDevice&lt;TDevice&gt; can cast
		/// what it creates.
		/// </summary>
		public void RegisterDeviceType<TDevice>(TypeHeuristic heuristic) where TDevice : Device {
			lock (m_HeuristicsMutex)
				m_Heuristics.Add(typeof(TDevice), heuristic);
		}

		/// <summary>
		/// A null desiredType accepts any type. Otherwise the types must be exactly equal, so a
		/// subclass of desiredType counts as a mismatch.
		/// </summary>
		private Device GetOrInitializeDevice(IEndpoint endpoint, System.Type desiredType = null) {
			lock (m_DeviceMutex) {
				if (m_Devices.TryGetValue(endpoint, out var device)) {
					if (device.GetType() == desiredType || desiredType == null)
						return device;
					else throw new System.Exception("Device type mismatch.");
				} else using (var query = database.GetQueryHandle()) {
					// A device needs both its header code and its device info rows; if either is
					// missing, the type cannot be inferred.
					if (!query.responseHeaderCode.Select(endpoint, out var responseHeaderCode) || !query.deviceInfo.Select
						(endpoint, out var deviceInfo)) throw new System.Exception("Could not acquire device type inference" +
						" inputs.");
					else if (TryGetDeviceTypeInternal(responseHeaderCode, deviceInfo, out var type)) {
						if ((desiredType == type) || (desiredType == null)) {
							var extendedDeviceInfo = query.extendedDeviceInfo.Select(endpoint);
							// Extended info is read only when a device is about to be created, and
							// is passed along in the creation args.
							device = DeviceUtility.CreateDevice(type, endpoint, new DeviceCreationArgs(deviceInfo,
								extendedDeviceInfo));
							m_Devices.Add(endpoint, device);
							return device;
						} else throw new System.Exception("Device type mismatch.");
					} else throw new System.Exception("Could not infer device type.");
				}
			}
		}

		/// <summary>
		/// The cast cannot yield null for a created device, because the non-generic overload
		/// insists on an exact match with typeof(TDevice).
		/// </summary>
		private TDevice GetOrInitializeDevice<TDevice>(IEndpoint endpoint) where TDevice : Device =>
			GetOrInitializeDevice(endpoint, typeof(TDevice)) as TDevice;

		/// <summary>
		/// Joins the device info, header code and source tables on endpoint. It keeps rows that fit
		/// TDevice's heuristic and, unless includeCached is set, whose source includes the Endpoint
		/// flag. A null evaluator lets every row through. ToList runs inside the using, so the rows
		/// are read while the query handle is still open.
		/// </summary>
		private List<IEndpoint> GetEndpoints<TDevice>(DeviceEvaluator evaluator = null, bool includeCached = false) {
			if (m_Heuristics.TryGetValue(typeof(TDevice), out var heuristic))
				using (var query = database.GetQueryHandle())
					return query.deviceInfo.Join(query.responseHeaderCode, deviceInfoEntry => deviceInfoEntry.Key,
						responseHeaderCodeEntry => responseHeaderCodeEntry.Key, (deviceInfoEntry, responseHeaderCodeEntry) =>
							new { deviceInfoEntry, responseHeaderCodeEntry }
					).Join(query.source, a => a.deviceInfoEntry.Key, sourceEntry => sourceEntry.Key, (a, sourceEntry) =>
							new { a, sourceEntry }
					).Where(a => heuristic.Matches(a.a.responseHeaderCodeEntry.Value, a.a.deviceInfoEntry.Value)
					).Where(a => includeCached || ((a.sourceEntry.Value & DeviceInfoSource.Endpoint)
						== DeviceInfoSource.Endpoint)
					).Where(a => evaluator?.Invoke(a.a.deviceInfoEntry.Key, a.a.deviceInfoEntry.Value) ?? true
					).Select(a => a.a.deviceInfoEntry.Key
					).ToList();
			else throw new System.NotSupportedException("This provider has no heuristic registered for the type " +
				$"{typeof(TDevice).Name}.");
		}

		/// <summary>
		/// Same as the generic overload, but with no heuristic filter. An endpoint of an
		/// unregistered type can come back here, and GetOrInitializeDevice then throws "Could not
		/// infer device type."
		/// </summary>
		private List<IEndpoint> GetEndpoints(DeviceEvaluator evaluator = null, bool includeCached = false) {
			using (var query = database.GetQueryHandle())
				return query.deviceInfo.Join(query.responseHeaderCode, deviceInfoEntry => deviceInfoEntry.Key,
					responseHeaderCodeEntry => responseHeaderCodeEntry.Key, (deviceInfoEntry, responseHeaderCodeEntry) =>
						new { deviceInfoEntry, responseHeaderCodeEntry }
				).Join(query.source, a => a.deviceInfoEntry.Key, sourceEntry => sourceEntry.Key, (a, sourceEntry) =>
						new { a, sourceEntry }
				).Where(a => includeCached || ((a.sourceEntry.Value & DeviceInfoSource.Endpoint) ==
					DeviceInfoSource.Endpoint)
				).Where(a => evaluator?.Invoke(a.a.deviceInfoEntry.Key, a.a.deviceInfoEntry.Value) ?? true
				).Select(a => a.a.deviceInfoEntry.Key
				).ToList();
		}

		/// <summary>
		/// Only the first endpoint from the join is used, and its device is created if it was not
		/// cached yet.
		/// </summary>
		public bool HasDeviceOfType<TDevice>(out TDevice device, DeviceEvaluator evaluator = null,
			bool includeCached = false) where TDevice : Device {
			lock (m_HeuristicsMutex) {
				var endpoints = GetEndpoints<TDevice>(evaluator, includeCached);
				if (endpoints.Any()) {
					device = GetOrInitializeDevice<TDevice>(endpoints.First());
					return true;
				} else {
					device = default;
					return false;
				}
			}
		}

		public bool HasDevice(out Device device, DeviceEvaluator evaluator = null, bool includeCached = false) {
			lock (m_HeuristicsMutex) {
				var endpoints = GetEndpoints(evaluator, includeCached);
				if (endpoints.Any()) {
					device = GetOrInitializeDevice(endpoints.First());
					return true;
				} else {
					device = null;
					return false;
				}
			}
		}

		/// <summary>
		/// ToArray runs inside the lock, so every device is created or fetched before the lock is
		/// released, not later during enumeration.
		/// </summary>
		public IEnumerable<TDevice> DevicesOfType<TDevice>(DeviceEvaluator evaluator = null, bool includeCached = false)
			where TDevice : Device {
			lock (m_HeuristicsMutex)
				return GetEndpoints<TDevice>(evaluator, includeCached).Select(endpoint => GetOrInitializeDevice<TDevice>
					(endpoint)).ToArray();
		}

		public IEnumerable<Device> Devices(DeviceEvaluator evaluator = null, bool includeCached = false) {
			lock (m_HeuristicsMutex)
				return GetEndpoints(evaluator, includeCached).Select(endpoint => GetOrInitializeDevice(endpoint)).ToArray();
		}
	}

	public static class DeviceQueryFlagsExtensions {
		/// <summary>
		/// Adds the defaults only when flags shares no bit with them. For example, flags 0b0100
		/// with defaults 0b0011 gives 0b0111. Flags 0b0101 shares bit 0b0001 with those defaults,
		/// so it is returned unchanged.
		/// </summary>
		public static DeviceQueryFlags WithDefault(this DeviceQueryFlags flags, DeviceQueryFlags defaultFlags) =>
			((flags & defaultFlags) == 0) ? (flags |= defaultFlags) : flags;
	}
}
