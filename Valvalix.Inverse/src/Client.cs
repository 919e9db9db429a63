/*
 * Wraps one native runtime handle to talk to a service that exposes devices taking force, position
 * and torque commands. Through this handle it connects, lists and opens devices, sends commands,
 * and reads configuration and status. Replies and streamed state arrive only when Poll is called.
 * PollDispatch then routes each message by type, either to a one-off handler stored under the
 * message's one-byte request id or to the matching public event. Most requests come in three
 * forms: id 0 with no handler, Request with a handler, and Sync, which polls itself until its
 * reply arrives. Outgoing vectors are converted from app axes to device axes, and incoming vectors
 * and quaternions are converted back, using the coordinate system given at construction.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;

namespace Valvalix.Inverse
{
    /// <summary>
    /// Each instance owns a single native handle. Every event handler and per-request handler runs
    /// on whatever thread calls Poll, or calls a Sync method, while that call is in progress.
    /// </summary>
    public sealed class Client
    {
        /// <summary>
        /// Selects which version string Version reports: the native library's or this wrapper's.
        /// </summary>
        public enum DllType
        {
            Cpp = 0,
            CSharp = 1,
        }

        public delegate void ClientDelegate();

        /// <summary>
        /// Device-scoped delegates take the device id first. Each type serves both as a public
        /// event type and as a one-off handler passed to a request method.
        /// </summary>
        public delegate void DeviceDelegate(uint deviceId, Device device);

        public delegate void DeviceIdDelegate(uint deviceId);

        public delegate void CursorStateDelegate(uint deviceId, CursorState state);

        public delegate void JointsStateDelegate(uint deviceId, JointsState state);

        public delegate void VerseGripStateDelegate(uint deviceId, VerseGripState state);

        public delegate void DeviceStatusUpdateInverseDelegate(uint deviceId, DeviceStatusUpdateInverse status);

        public delegate void DeviceStatusUpdateVerseGripDelegate(uint deviceId, DeviceStatusUpdateVerseGrip status);

        public delegate void ExtendedFirmwareVersionDelegate(uint deviceId, ExtendedFirmwareVersion version);

        public delegate void OrientationDelegate(uint deviceId, Orientation orientation);

        public delegate void ConfigSaveDelegate(uint deviceId, ConfigSave config);

        public delegate void ConfigGravityCompensationDelegate(uint deviceId, ConfigGravityCompensation config);

        public delegate void ConfigTorqueScalingDelegate(uint deviceId, ConfigTorqueScaling config);

        public delegate void ConfigHandednessDelegate(uint deviceId, ConfigHandedness config);

        public delegate void StatusMotorCurrentDelegate(uint deviceId, StatusMotorCurrent status);

        public delegate void StatusPowerSupplyDelegate(uint deviceId, StatusPowerSupply status);

        public delegate void StatsServiceDelegate(uint deviceId, StatsService stats);

        public delegate void StatsDeviceDelegate(uint deviceId, StatsDevice stats);

        /// <summary>
        /// Listing clients is not tied to a device, so this delegate carries only the payload.
        /// </summary>
        public delegate void ServiceListClientsDelegate(ServiceListClients clients);

        /// <summary>
        /// PollDispatch fills the id from the payload's cid field rather than from the poll's
        /// device id.
        /// </summary>
        public delegate void ServiceGetClientDelegate(ulong clientId, ServiceGetClient client);

        public delegate void ErrorDelegate(uint deviceId, Error error);

        /// <summary>
        /// Returned as is for DllType.CSharp. Unlike the Cpp case, it does not query the runtime.
        /// </summary>
        private const string C_SHARP_API_VERSION = "2.0.0";

        /// <summary>
        /// Allocated in the constructor and passed to every Runtime call. It is freed and zeroed
        /// only by the finalizer.
        /// </summary>
        private nint _handle;
        /// <summary>
        /// Fixed at construction. It is applied to every vector and quaternion crossing between the
        /// app and the runtime, in both directions.
        /// </summary>
        private readonly CoordinateSystem _coordinateSystem;

        // note that _requestIdCounter starts from 1, since zero is reserved for no callback
        private readonly object _requestIdLock = new object();
        /// <summary>
        /// Interlocked increments it before use, so the first id handed out is 2. Only its value
        /// modulo 256 becomes an id.
        /// </summary>
        private int _requestIdCounter = 1;

        /// <summary>
        /// Static, and independent of any client handle. It passes Runtime.Init's result straight
        /// through.
        /// </summary>
        public static Ret RuntimeInit()
        {
            return Runtime.Init();
        }

        /// <summary>
        /// Allocation and connection are separate steps. The handle allocated here is what Connect
        /// later uses.
        /// </summary>
        public Client(CoordinateSystem coordinateSystem)
        {
            _handle = Runtime.Alloc();
            _coordinateSystem = coordinateSystem;
        }

        /// <summary>
        /// The native handle is released only here, when the garbage collector finalizes the
        /// instance.
        /// </summary>
        ~Client()
        {
            Runtime.Free(_handle);
            _handle = IntPtr.Zero;
        }

        /// <summary>
        /// Sends request id 0, so no reply handler is involved. The default timeouts are 5000000000
        /// ns (5 s) for the client and 1000000000 ns (1 s) for the socket.
        /// </summary>
        public Ret Connect(string desc = "csharpAPI", ushort flags = 0, ulong clientTimeoutNs = 5000000000, ulong socketTimeoutNs = 1000000000)
        {
            return Runtime.Connect(_handle, desc, 0, flags, clientTimeoutNs, socketTimeoutNs);
        }

        /// <summary>
        /// Same as the other overload, but it names the client and service ports explicitly. The
        /// result is the runtime's return code.
        /// </summary>
        public Ret Connect(in string clientPort, in string servicePort, in string desc = "csharpAPI", ushort flags = 0, ulong clientTimeoutNs = 5000000000, ulong socketTimeoutNs = 1000000000)
        {
            return Runtime.ConnectPorts(_handle, clientPort, servicePort, desc, 0, flags, clientTimeoutNs, socketTimeoutNs);
        }

        /// <summary>
        /// The initial empty lambda keeps fn non-null, so dispatch can invoke it even before anyone
        /// subscribes.
        /// </summary>
        private readonly Callback<ClientDelegate> _onPong = new Callback<ClientDelegate>(() => { });

        /// <summary>
        /// Receives each pong that has no one-off handler registered for its request id, including
        /// pongs answering the parameterless Ping.
        /// </summary>
        public event ClientDelegate Pong
        {
            add { _onPong.fn += value; }
            remove { _onPong.fn -= value; }
        }

        /// <summary>
        /// fn runs once, for this ping's pong only, in place of the Pong event. It is dropped if
        /// the send fails.
        /// </summary>
        public Ret Ping(ClientDelegate fn)
        {
            return Request(_onPong, fn, (byte requestId) =>
            {
                return Runtime.PingAsync(_handle, requestId);
            });
        }

        /// <summary>
        /// Uses a fresh non-zero id but registers nothing for it. CallClear therefore falls back to
        /// the Pong event for the reply.
        /// </summary>
        public Ret Ping()
        {
            var requestId = NextRequestId();
            return Runtime.PingAsync(_handle, requestId);
        }

        /// <summary>
        /// Any value outside the two enum members yields an empty string rather than throwing.
        /// </summary>
        public string Version(DllType dllType)
        {
            return dllType switch
            {
                DllType.Cpp => Runtime.Version(),
                DllType.CSharp => C_SHARP_API_VERSION,
                _ => string.Empty
            };
        }

        /// <summary>
        /// Returns the runtime's code only. The Disconnected event is raised later, from Poll, when
        /// the runtime reports the disconnection.
        /// </summary>
        public Ret Disconnect()
        {
            return Runtime.Disconnect(_handle);
        }

        public string GetSocketAddrStr()
        {
            return Runtime.GetSocketAddrStr(_handle);
        }

        public ulong GetClientId()
        {
            return Runtime.GetClientId(_handle);
        }

        public uint GetProcessId()
        {
            return Runtime.GetProcessId(_handle);
        }

        /// <summary>
        /// Handles at most one message per call. It returns the runtime's error code when polling
        /// fails, null when nothing was pending, and Ok after dispatching a message. Handlers run
        /// synchronously inside this call.
        /// </summary>
        public Ret? Poll()
        {
            var (ret, poll, data) = Runtime.Poll(_handle);
            return ret != Ret.Ok ? ret : PollDispatch(ref poll, ref data);
        }

        /// <summary>
        /// Request/reply types go through CallClear: a handler stored under poll.rid wins and is
        /// removed, and otherwise the shared event fires. Streamed types (device arrival or
        /// removal, states, status updates, stats) go straight to the public events and never
        /// consult per-request handlers.
        /// </summary>
        private Ret? PollDispatch(ref Poll poll, ref object data)
        {
            switch (poll.type)
            {
                case PollType.Nil:
                    return null;
                case PollType.Pong:
                    // Pongs carry no device id, so only the request id is used.
                    CallClear(_onPong, poll.rid);
                    break;
                case PollType.Disconnected:
                    Disconnected();
                    break;
                case PollType.DeviceAvailable:
                    // Payloads are cast to the type implied by poll.type. A payload of another
                    // type makes the cast throw out of Poll.
                    DeviceAvailable(poll.did, (Device) data);
                    break;
                case PollType.DeviceRemoved:
                    DeviceRemoved(poll.did);
                    break;
                case PollType.DeviceOpened:
                    CallClear(_onDeviceOpened, poll.rid, poll.did);
                    break;
                case PollType.DeviceClosed:
                    CallClear(_onDeviceClosed, poll.rid, poll.did);
                    break;
                case PollType.DeviceStatusUpdateInverse:
                    DeviceStatusUpdateInverseChanged(poll.did, (DeviceStatusUpdateInverse) data);
                    break;
                case PollType.DeviceStatusUpdateVerseGrip:
                    DeviceStatusUpdateVerseGripChanged(poll.did, (DeviceStatusUpdateVerseGrip) data);
                    break;
                case PollType.ExtendedFirmwareVersion:
                    CallClear(_onExtendedFirmwareVersion, poll.rid, poll.did, (ExtendedFirmwareVersion) data);
                    break;
                case PollType.Cursor:
                    var cursorState = (CursorState) data;
                    // Position and velocity are converted on the local copy before the event is
                    // raised, so handlers see app axes.
                    CoordinateConversion.AxisDeviceToApp(_coordinateSystem, ref cursorState.position);
                    CoordinateConversion.AxisDeviceToApp(_coordinateSystem, ref cursorState.velocity);
                    CursorStateChanged(poll.did, cursorState);
                    break;
                case PollType.Joints:
                    var jointsState = (JointsState) data;
                    // Joint angles and angular velocities get the same device-to-app axis
                    // conversion as cursor vectors.
                    CoordinateConversion.AxisDeviceToApp(_coordinateSystem, ref jointsState.angles);
                    CoordinateConversion.AxisDeviceToApp(_coordinateSystem, ref jointsState.angularVelocity);
                    JointsStateChanged(poll.did, jointsState);
                    break;
                case PollType.VerseGrip:
                    var state = (VerseGripState) data;
                    // Only the orientation quaternion is converted; the rest of the grip state is
                    // passed through unchanged.
                    CoordinateConversion.QuaternionDeviceToApp(_coordinateSystem, ref state.quaternion);
                    VerseGripStateChanged(poll.did, state);
                    break;
                case PollType.Orientation:
                    var orientation = (Orientation) data;
                    CoordinateConversion.QuaternionDeviceToApp(_coordinateSystem, ref orientation.quaternion);
                    // The quaternion is converted before the handler runs, so one-off and shared
                    // handlers both receive app-frame orientation.
                    CallClear(_onOrientation, poll.rid, poll.did, orientation);
                    break;
                case PollType.ConfigSave:
                    CallClear(_onConfigSaved, poll.rid, poll.did, (ConfigSave) data);
                    break;
                case PollType.ConfigGravityCompensation:
                    CallClear(_onConfigGravityCompensation, poll.rid, poll.did, (ConfigGravityCompensation) data);
                    break;
                case PollType.ConfigTorqueScaling:
                    CallClear(_onConfigTorqueScaling, poll.rid, poll.did, (ConfigTorqueScaling) data);
                    break;
                case PollType.ConfigHandedness:
                    CallClear(_onConfigHandedness, poll.rid, poll.did, (ConfigHandedness) data);
                    break;
                case PollType.StatusMotorCurrent:
                    CallClear(_onStatusMotorCurrent, poll.rid, poll.did, (StatusMotorCurrent) data);
                    break;
                case PollType.StatusPowerSupply:
                    CallClear(_onStatusPowerSupply, poll.rid, poll.did, (StatusPowerSupply) data);
                    break;
                case PollType.StatsService:
                    // Service stats are delivered with the poll's device id, through the event
                    // only.
                    ServiceStatsChanged(poll.did, (StatsService) data);
                    break;
                case PollType.StatsDevice:
                    DeviceStatsChanged(poll.did, (StatsDevice) data);
                    break;
                case PollType.ServiceListClients:
                    // Client listings have no device id, so the handler gets just the payload.
                    CallClear(_onServiceListClients, poll.rid, (ServiceListClients) data);
                    break;
                case PollType.ServiceGetClient:
                    // The payload is cast twice: once to read its client id and once to pass it
                    // whole.
                    CallClear(_onServiceGetClient, poll.rid, ((ServiceGetClient) data).cid, (ServiceGetClient) data);
                    break;
                case PollType.Error:
                    // The error reaches a per-request error handler if one exists (only Sync
                    // registers one), otherwise ErrorEvent.
                    CallClear(_onError, poll.rid, poll.did, (Error) data);
                    // Then every handler of every kind stored under this request id is removed, so
                    // a handler registered by Request for a failed request is not left waiting. An
                    // id of 0 removes nothing.
                    ClearAll(poll.rid);
                    break;
                default:
                    // An unknown type throws out of Poll. The message is consumed without being
                    // delivered.
                    throw new Exception($"{this}: Invalid poll type = {poll.type}");
            }

            return Ret.Ok;
        }

        /// <summary>
        /// Reads the runtime's latest snapshot for one device without polling. Item1 is the header,
        /// Item2 the device state, and Item3 the streamed state or a boxed false. It throws when
        /// the runtime call fails or the device type is neither Inverse3 nor VerseGrip.
        /// </summary>
        public Tuple<Latest, object, object> Latest(uint deviceId)
        {
            var (ret, latest, device, event_) = Runtime.Latest(_handle, deviceId);
            if (ret != Ret.Ok) throw new Exception($"{this}: Cannot get latest, error = {ret}");

            // The header's device type decides how the untyped device and event objects are cast.
            switch (latest.device.type)
            {
                case DeviceType.Inverse3:
                {
                    var state = (InverseState) device;
                    // For an Inverse3, the operating mode decides which state type the event
                    // object holds.
                    switch (state.operatingMode)
                    {
                        case OperatingMode.Cursor:
                        {
                            var cursorState = (CursorState) event_;
                            // Converted the same way as streamed cursor states, so Latest and the
                            // CursorStateChanged event agree on axes.
                            CoordinateConversion.AxisDeviceToApp(_coordinateSystem, ref cursorState.position);
                            CoordinateConversion.AxisDeviceToApp(_coordinateSystem, ref cursorState.velocity);
                            return new Tuple<Latest, object, object>(latest, state, cursorState);
                        }
                        case OperatingMode.Joints:
                        {
                            var jointsState = (JointsState) event_;
                            CoordinateConversion.AxisDeviceToApp(_coordinateSystem, ref jointsState.angles);
                            CoordinateConversion.AxisDeviceToApp(_coordinateSystem, ref jointsState.angularVelocity);
                            return new Tuple<Latest, object, object>(latest, state, jointsState);
                        }
                        default:
                            // Modes other than cursor and joints have no event state to return, so
                            // Item3 is false.
                            return new Tuple<Latest, object, object>(latest, state, false);
                    }
                }
                case DeviceType.VerseGrip:
                {
                    var state = (VerseGripState) device;
                    CoordinateConversion.QuaternionDeviceToApp(_coordinateSystem, ref state.quaternion);
                    // The grip state is the device object itself, so there is no separate event
                    // and Item3 is false.
                    return new Tuple<Latest, object, object>(latest, state, false);
                }
                default:
                    throw new Exception($"{this}: Invalid latest.type={latest.device.type}.");
            }
        }

        /// <summary>
        /// Appends to dst without clearing it. The buffer holds 16 ids; len goes in as that
        /// capacity and the loop then reads it as the number of ids filled. The method returns Ok
        /// or throws; a runtime failure throws.
        /// </summary>
        public Ret DeviceList(ref List<uint> dst, DeviceType deviceType = DeviceType.Nil)
        {
            var tmp = new uint[16];
            var len = (ulong)tmp.Length;
            var ret = Runtime.DeviceList(_handle, tmp, ref len);
            if (ret != Ret.Ok) throw new Exception($"{this}: Cannot DeviceList, error = {ret}");
            
            for (ulong n = 0; n < len; n++)
            {
                // DeviceType.Nil means no filter: every listed id is appended as is.
                if (deviceType == DeviceType.Nil)
                {
                    dst.Add(tmp[n]);
                }
                else
                {
                    // With a filter, each id costs one Latest call. A throw from Latest for any
                    // listed device aborts the whole listing.
                    var (latest, _, _) = Latest(tmp[n]);
                    if (latest.device.type == deviceType) dst.Add(tmp[n]);
                }
            }
            return Ret.Ok;
        }

        /// <summary>
        /// Returns a new list. Any exception from the listing is rethrown as a plain Exception that
        /// keeps only the original message.
        /// </summary>
        public List<uint> DeviceList(DeviceType deviceType = DeviceType.Nil)
        {
            var dst = new List<uint>();
            var ret = Ret.ErrUnknown;
            try
            {
                ret = DeviceList(ref dst, deviceType);
            }
            catch (Exception e)
            {
                throw new Exception(e.Message);
            }
            
            if (ret == Ret.Ok) return dst;
            throw new Exception($"{this}: Cannot DeviceList, error = {ret}");
        }

        /// <summary>
        /// Id 0 means the reply, if any, goes to the DeviceOpened event. The pollRate default of 0
        /// is passed through unchanged.
        /// </summary>
        public Ret DeviceOpen(uint deviceId, ushort pollRate = 0)
        {
            return Runtime.OpenDevice(_handle, deviceId, 0, pollRate);
        }

        /// <summary>
        /// fn receives the device id carried by the reply and runs instead of DeviceOpened.
        /// </summary>
        public Ret DeviceOpen(uint deviceId, DeviceIdDelegate fn, ushort pollRate = 0)
        {
            return Request(_onDeviceOpened, fn, requestId =>
            {
                return Runtime.OpenDevice(_handle, deviceId, requestId, pollRate);
            });
        }

        /// <summary>
        /// Blocks while polling, and returns the device id echoed by the reply. It throws on a
        /// runtime error, an error reply or timeout.
        /// </summary>
        public uint? DeviceOpenSync(uint deviceId, ushort pollRate = 0)
        {
            return Sync<DeviceIdDelegate, uint>(_onDeviceOpened, requestId =>
            {
                return Runtime.OpenDevice(_handle, deviceId, requestId, pollRate);
            });
        }

        /// <summary>
        /// Takes the first listed device of the given type whose ownerCid is 0. When handedness is
        /// set, it also requires that handedness, but only for Inverse3 devices. Example:
        /// candidates [5, 7], where 5 has ownerCid 3 and 7 has ownerCid 0 with matching handedness;
        /// 5 is skipped and DeviceOpenSync(7) runs. It returns null when nothing matches.
        /// </summary>
        public uint? DeviceOpenFirst(
            DeviceType type,
            ushort pollRate = 0,
            HandednessType handedness = HandednessType.Nil)
        {
            var candidates = DeviceList();
            uint? openId = null;
            foreach (var candidate in candidates)
            {
                var (latest, device, _) = Latest(candidate);
                // A non-zero ownerCid marks the device as held by some client, so it is passed
                // over.
                if (latest.device.type != type || latest.device.ownerCid != 0) continue;
                if (handedness != HandednessType.Nil
                    && latest.device.type == DeviceType.Inverse3
                    && ((InverseState) device).handedness != handedness)
                    continue;
                openId = candidate;
                break;
            }

            return openId != null ? DeviceOpenSync(openId.Value, pollRate) : null;
        }

        /// <summary>
        /// Identical to DeviceOpenFirst, which already opens synchronously.
        /// </summary>
        public uint? DeviceOpenFirstSync(
            DeviceType type,
            ushort pollRate = 0,
            HandednessType handedness = HandednessType.Nil)
        {
            return DeviceOpenFirst(type, pollRate, handedness);
        }

        /// <summary>
        /// Shared by all three DeviceOpen overloads. Fire-and-forget replies and replies without a
        /// one-off handler reach subscribers through fn.
        /// </summary>
        private readonly Callback<DeviceIdDelegate> _onDeviceOpened = new Callback<DeviceIdDelegate>(_ => { });

        public event DeviceIdDelegate DeviceOpened
        {
            add { _onDeviceOpened.fn += value; }
            remove { _onDeviceOpened.fn -= value; }
        }

        /// <summary>
        /// Id 0: any reply goes to the DeviceClosed event.
        /// </summary>
        public Ret DeviceClose(uint deviceId)
        {
            return Runtime.CloseDevice(_handle, deviceId, 0);
        }

        public Ret DeviceClose(uint deviceId, DeviceIdDelegate fn)
        {
            return Request(_onDeviceClosed, fn, requestId =>
            {
                return Runtime.CloseDevice(_handle, deviceId, requestId);
            });
        }

        /// <summary>
        /// Returns the device id echoed by the close reply, or throws on error or timeout.
        /// </summary>
        public uint? DeviceCloseSync(uint deviceId)
        {
            return Sync<DeviceIdDelegate, uint>(_onDeviceClosed, requestId =>
            {
                return Runtime.CloseDevice(_handle, deviceId, requestId);
            });
        }

        /// <summary>
        /// Holds the one-off handlers from DeviceClose and DeviceCloseSync, plus the DeviceClosed
        /// subscribers.
        /// </summary>
        private readonly Callback<DeviceIdDelegate> _onDeviceClosed = new Callback<DeviceIdDelegate>(_ => { });

        public event DeviceIdDelegate DeviceClosed
        {
            add { _onDeviceClosed.fn += value; }
            remove { _onDeviceClosed.fn -= value; }
        }

        /// <summary>
        /// Id 0: the version arrives through the ExtendedFirmwareVersion event on a later Poll.
        /// </summary>
        public Ret DeviceGetExtendedFirmwareVersion(uint deviceId)
        {
            return Runtime.ExtendedFirmwareVersion(_handle, deviceId, 0);
        }

        public Ret DeviceGetExtendedFirmwareVersion(uint deviceId, ExtendedFirmwareVersionDelegate fn)
        {
            return Request(_onExtendedFirmwareVersion, fn, requestId =>
            {
                return Runtime.ExtendedFirmwareVersion(_handle, deviceId, requestId);
            });
        }

        /// <summary>
        /// Blocks while polling until the version reply arrives. It returns the payload or throws.
        /// </summary>
        public ExtendedFirmwareVersion? DeviceGetExtendedFirmwareVersionSync(uint deviceId)
        {
            return Sync<ExtendedFirmwareVersionDelegate, ExtendedFirmwareVersion>(_onExtendedFirmwareVersion, requestId =>
            {
                return Runtime.ExtendedFirmwareVersion(_handle, deviceId, requestId);
            });
        }

        /// <summary>
        /// Reached by the ExtendedFirmwareVersion poll type through CallClear.
        /// </summary>
        private readonly Callback<ExtendedFirmwareVersionDelegate> _onExtendedFirmwareVersion =
            new Callback<ExtendedFirmwareVersionDelegate>((_, _) => { });

        public event ExtendedFirmwareVersionDelegate ExtendedFirmwareVersion
        {
            add { _onExtendedFirmwareVersion.fn += value; }
            remove { _onExtendedFirmwareVersion.fn -= value; }
        }


        /// <summary>
        /// Converts the force vector from app axes to device axes before sending. These commands
        /// take no request id, so no handler is involved and the result is just the runtime's
        /// return code.
        /// </summary>
        public Ret CursorSetForce(uint deviceId, CursorForce force)
        {
            CoordinateConversion.AxisAppToDevice(_coordinateSystem, ref force.force);
            return Runtime.CursorSetForce(_handle, deviceId, force);
        }

        /// <summary>
        /// The target position gets the same app-to-device conversion before it is sent.
        /// </summary>
        public Ret CursorSetPosition(uint deviceId, CursorPosition position)
        {
            CoordinateConversion.AxisAppToDevice(_coordinateSystem, ref position.position);
            return Runtime.CursorSetPosition(_handle, deviceId, position);
        }

        /// <summary>
        /// Joint torques are converted from app axes like cursor vectors; the runtime's code is
        /// returned directly.
        /// </summary>
        public Ret JointsSetTorque(uint deviceId, JointsTorque torque)
        {
            CoordinateConversion.AxisAppToDevice(_coordinateSystem, ref torque.torque);
            return Runtime.JointsSetTorque(_handle, deviceId, torque);
        }

        /// <summary>
        /// Target angles are converted from app axes before sending.
        /// </summary>
        public Ret JointsSetAngles(uint deviceId, JointsAngles angles)
        {
            CoordinateConversion.AxisAppToDevice(_coordinateSystem, ref angles.angles);
            return Runtime.JointsSetAngles(_handle, deviceId, angles);
        }

        /// <summary>
        /// Id 0: the orientation arrives through OrientationChanged, already converted to app axes
        /// by PollDispatch.
        /// </summary>
        public Ret GetOrientation(uint deviceId)
        {
            return Runtime.GetOrientation(_handle, deviceId, 0);
        }

        public Ret GetOrientation(uint deviceId, OrientationDelegate fn)
        {
            return Request(_onOrientation, fn, requestId =>
            {
                return Runtime.GetOrientation(_handle, deviceId, requestId);
            });
        }

        /// <summary>
        /// Returns the orientation with its quaternion already in app axes, or throws on error or
        /// timeout.
        /// </summary>
        public Orientation? GetOrientationSync(uint deviceId)
        {
            return Sync<OrientationDelegate, Orientation>(_onOrientation, requestId =>
            {
                return Runtime.GetOrientation(_handle, deviceId, requestId);
            });
        }

        /// <summary>
        /// Orientation replies pass through here after PollDispatch converts their quaternion.
        /// </summary>
        private readonly Callback<OrientationDelegate> _onOrientation =
            new Callback<OrientationDelegate>((_, _) => { });

        public event OrientationDelegate OrientationChanged
        {
            add { _onOrientation.fn += value; }
            remove { _onOrientation.fn -= value; }
        }

        /// <summary>
        /// Id 0: the acknowledgement, if any, goes to the ConfigSaved event.
        /// </summary>
        public Ret ConfigSave(uint deviceId)
        {
            return Runtime.ConfigSave(_handle, deviceId, 0);
        }

        public Ret ConfigSave(uint deviceId, ConfigSaveDelegate fn)
        {
            return Request(_onConfigSaved, fn, requestId =>
            {
                return Runtime.ConfigSave(_handle, deviceId, requestId);
            });
        }

        /// <summary>
        /// Blocks until the save reply arrives and returns its payload.
        /// </summary>
        public ConfigSave? ConfigSaveSync(uint deviceId)
        {
            return Sync<ConfigSaveDelegate, ConfigSave>(_onConfigSaved, requestId =>
            {
                return Runtime.ConfigSave(_handle, deviceId, requestId);
            });
        }

        /// <summary>
        /// Holds one-off handlers for save requests, plus the ConfigSaved subscribers.
        /// </summary>
        private readonly Callback<ConfigSaveDelegate> _onConfigSaved =
            new Callback<ConfigSaveDelegate>((_, _) => { });

        public event ConfigSaveDelegate ConfigSaved
        {
            add { _onConfigSaved.fn += value; }
            remove { _onConfigSaved.fn -= value; }
        }

        public Ret ConfigGetGravityCompensation(uint deviceId)
        {
            return Runtime.ConfigGetGravityCompensation(_handle, deviceId, 0);
        }

        public Ret ConfigGetGravityCompensation(uint deviceId, ConfigGravityCompensationDelegate fn)
        {
            return Request(_onConfigGravityCompensation, fn, requestId =>
            {
                return Runtime.ConfigGetGravityCompensation(_handle, deviceId, requestId);
            });
        }

        public ConfigGravityCompensation? ConfigGetGravityCompensationSync(uint deviceId)
        {
            return Sync<ConfigGravityCompensationDelegate, ConfigGravityCompensation>(_onConfigGravityCompensation, requestId =>
            {
                return Runtime.ConfigGetGravityCompensation(_handle, deviceId, requestId);
            });
        }

        /// <summary>
        /// Shared by the get and set requests. A reply to either with no one-off handler fires
        /// GravityCompensationConfigChanged.
        /// </summary>
        private readonly Callback<ConfigGravityCompensationDelegate> _onConfigGravityCompensation =
            new Callback<ConfigGravityCompensationDelegate>((_, _) => { });

        public event ConfigGravityCompensationDelegate GravityCompensationConfigChanged
        {
            add { _onConfigGravityCompensation.fn += value; }
            remove { _onConfigGravityCompensation.fn -= value; }
        }

        /// <summary>
        /// The set request without a handler. Its reply reaches the shared gravity-compensation
        /// event.
        /// </summary>
        public Ret ConfigSetGravityCompensation(uint deviceId, in ConfigGravityCompensation config)
        {
            return Runtime.ConfigSetGravityCompensation(_handle, deviceId, 0, config);
        }

        /// <summary>
        /// The lambda captures config. The request is sent inside Request, after the id is drawn.
        /// </summary>
        public Ret ConfigSetGravityCompensation(
            uint deviceId,
            ConfigGravityCompensation config,
            ConfigGravityCompensationDelegate fn)
        {
            return Request(_onConfigGravityCompensation, fn, requestId =>
            {
                return Runtime.ConfigSetGravityCompensation(_handle, deviceId, requestId, config);
            });
        }

        /// <summary>
        /// Returns whatever configuration the reply carries, or throws on error or timeout.
        /// </summary>
        public ConfigGravityCompensation? ConfigSetGravityCompensationSync(
            uint deviceId,
            ConfigGravityCompensation config)
        {
            return Sync<ConfigGravityCompensationDelegate, ConfigGravityCompensation>(_onConfigGravityCompensation, requestId =>
            {
                return Runtime.ConfigSetGravityCompensation(_handle, deviceId, requestId, config);
            });
        }

        /// <summary>
        /// Id 0: the reply reaches TorqueScalingConfigChanged.
        /// </summary>
        public Ret ConfigGetTorqueScaling(uint deviceId)
        {
            return Runtime.ConfigGetTorqueScaling(_handle, deviceId, 0);
        }

        public Ret ConfigGetTorqueScaling(uint deviceId, ConfigTorqueScalingDelegate fn)
        {
            return Request(_onConfigTorqueScaling, fn, requestId =>
            {
                return Runtime.ConfigGetTorqueScaling(_handle, deviceId, requestId);
            });
        }

        public ConfigTorqueScaling? ConfigGetTorqueScalingSync(uint deviceId)
        {
            return Sync<ConfigTorqueScalingDelegate, ConfigTorqueScaling>(_onConfigTorqueScaling, requestId =>
            {
                return Runtime.ConfigGetTorqueScaling(_handle, deviceId, requestId);
            });
        }

        /// <summary>
        /// Like gravity compensation, get and set requests share this callback, so one event
        /// reports replies to both.
        /// </summary>
        private readonly Callback<ConfigTorqueScalingDelegate> _onConfigTorqueScaling =
            new Callback<ConfigTorqueScalingDelegate>((_, _) => { });

        public event ConfigTorqueScalingDelegate TorqueScalingConfigChanged
        {
            add { _onConfigTorqueScaling.fn += value; }
            remove { _onConfigTorqueScaling.fn -= value; }
        }

        /// <summary>
        /// The set request without a handler; its reply goes to the shared torque-scaling event.
        /// </summary>
        public Ret ConfigSetTorqueScaling(uint deviceId, in ConfigTorqueScaling config)
        {
            return Runtime.ConfigSetTorqueScaling(_handle, deviceId, 0, config);
        }

        public Ret ConfigSetTorqueScaling(uint deviceId, ConfigTorqueScaling config, ConfigTorqueScalingDelegate fn)
        {
            return Request(_onConfigTorqueScaling, fn, requestId =>
            {
                return Runtime.ConfigSetTorqueScaling(_handle, deviceId, requestId, config);
            });
        }

        /// <summary>
        /// Blocks until the set reply arrives and returns the configuration it reports.
        /// </summary>
        public ConfigTorqueScaling? ConfigSetTorqueScalingSync(uint deviceId, ConfigTorqueScaling config)
        {
            return Sync<ConfigTorqueScalingDelegate, ConfigTorqueScaling>(_onConfigTorqueScaling, requestId =>
            {
                return Runtime.ConfigSetTorqueScaling(_handle, deviceId, requestId, config);
            });
        }

        /// <summary>
        /// Id 0: the reply reaches HandednessConfigChanged.
        /// </summary>
        public Ret ConfigGetHandedness(uint deviceId)
        {
            return Runtime.ConfigGetHandedness(_handle, deviceId, 0);
        }

        public Ret ConfigGetHandedness(uint deviceId, ConfigHandednessDelegate fn)
        {
            return Request(_onConfigHandedness, fn, requestId =>
            {
                return Runtime.ConfigGetHandedness(_handle, deviceId, requestId);
            });
        }

        public ConfigHandedness? ConfigGetHandednessSync(uint deviceId)
        {
            return Sync<ConfigHandednessDelegate, ConfigHandedness>(_onConfigHandedness, requestId =>
            {
                return Runtime.ConfigGetHandedness(_handle, deviceId, requestId);
            });
        }

        /// <summary>
        /// Shared by the handedness get and set requests and their Sync forms.
        /// </summary>
        private readonly Callback<ConfigHandednessDelegate> _onConfigHandedness =
            new Callback<ConfigHandednessDelegate>((_, _) => { });

        public event ConfigHandednessDelegate HandednessConfigChanged
        {
            add { _onConfigHandedness.fn += value; }
            remove { _onConfigHandedness.fn -= value; }
        }

        /// <summary>
        /// The set request without a handler; its reply goes to the shared handedness event.
        /// </summary>
        public Ret ConfigSetHandedness(uint deviceId, in ConfigHandedness config)
        {
            return Runtime.ConfigSetHandedness(_handle, deviceId, 0, config);
        }

        public Ret ConfigSetHandedness(uint deviceId, ConfigHandedness config, ConfigHandednessDelegate fn)
        {
            return Request(_onConfigHandedness, fn, requestId =>
            {
                return Runtime.ConfigSetHandedness(_handle, deviceId, requestId, config);
            });
        }

        /// <summary>
        /// Blocks until the set reply arrives and returns the handedness it reports.
        /// </summary>
        public ConfigHandedness? ConfigSetHandednessSync(uint deviceId, ConfigHandedness config)
        {
            return Sync<ConfigHandednessDelegate, ConfigHandedness>(_onConfigHandedness, requestId =>
            {
                return Runtime.ConfigSetHandedness(_handle, deviceId, requestId, config);
            });
        }

        /// <summary>
        /// Id 0: the reply reaches MotorCurrentStatusChanged.
        /// </summary>
        public Ret StatusGetMotorCurrent(uint deviceId)
        {
            return Runtime.StatusGetMotorCurrent(_handle, deviceId, 0);
        }

        public Ret StatusGetMotorCurrent(uint deviceId, StatusMotorCurrentDelegate fn)
        {
            return Request(_onStatusMotorCurrent, fn, requestId =>
            {
                return Runtime.StatusGetMotorCurrent(_handle, deviceId, requestId);
            });
        }

        public StatusMotorCurrent? StatusGetMotorCurrentSync(uint deviceId)
        {
            return Sync<StatusMotorCurrentDelegate, StatusMotorCurrent>(_onStatusMotorCurrent, requestId =>
            {
                return Runtime.StatusGetMotorCurrent(_handle, deviceId, requestId);
            });
        }

        /// <summary>
        /// Holds one-off motor-current handlers, plus the shared event subscribers.
        /// </summary>
        private readonly Callback<StatusMotorCurrentDelegate> _onStatusMotorCurrent =
            new Callback<StatusMotorCurrentDelegate>((_, _) => { });

        public event StatusMotorCurrentDelegate MotorCurrentStatusChanged
        {
            add { _onStatusMotorCurrent.fn += value; }
            remove { _onStatusMotorCurrent.fn -= value; }
        }

        /// <summary>
        /// Id 0: the reply reaches PowerSupplyStatusChanged.
        /// </summary>
        public Ret StatusGetPowerSupply(uint deviceId)
        {
            return Runtime.StatusGetPowerSupply(_handle, deviceId, 0);
        }

        public Ret StatusGetPowerSupply(uint deviceId, StatusPowerSupplyDelegate fn)
        {
            return Request(_onStatusPowerSupply, fn, requestId =>
            {
                return Runtime.StatusGetPowerSupply(_handle, deviceId, requestId);
            });
        }

        public StatusPowerSupply? StatusGetPowerSupplySync(uint deviceId)
        {
            return Sync<StatusPowerSupplyDelegate, StatusPowerSupply>(_onStatusPowerSupply, requestId =>
            {
                return Runtime.StatusGetPowerSupply(_handle, deviceId, requestId);
            });
        }

        /// <summary>
        /// Holds one-off power-supply handlers, plus the shared event subscribers.
        /// </summary>
        private readonly Callback<StatusPowerSupplyDelegate> _onStatusPowerSupply =
            new Callback<StatusPowerSupplyDelegate>((_, _) => { });

        public event StatusPowerSupplyDelegate PowerSupplyStatusChanged
        {
            add { _onStatusPowerSupply.fn += value; }
            remove { _onStatusPowerSupply.fn -= value; }
        }

        /// <summary>
        /// The runtime call takes no device id, and the reply goes to ServiceClientsListed.
        /// </summary>
        public Ret ServiceGetListClients(uint deviceId)
        {
            return Runtime.ServiceGetListClients(_handle, 0);
        }

        /// <summary>
        /// fn receives the client listing once, in place of ServiceClientsListed.
        /// </summary>
        public Ret ServiceGetListClients(ServiceListClientsDelegate fn)
        {
            return Request(_onServiceListClients, fn, requestId =>
            {
                return Runtime.ServiceGetListClients(_handle, requestId);
            });
        }

        /// <summary>
        /// Queried by client id, not device id. The reply goes to ServiceClientGot.
        /// </summary>
        public Ret ServiceGetClientInfo(ulong clientId)
        {
            return Runtime.ServiceGetClientInfo(_handle, clientId, 0);
        }

        /// <summary>
        /// fn receives the client id read from the reply payload together with the payload itself.
        /// </summary>
        public Ret ServiceGetClientInfo(ulong clientId, ServiceGetClientDelegate fn)
        {
            return Request(_onServiceGetClient, fn, requestId =>
            {
                return Runtime.ServiceGetClientInfo(_handle, clientId, requestId);
            });
        }

        private readonly Callback<ServiceListClientsDelegate> _onServiceListClients =
            new Callback<ServiceListClientsDelegate>(_ => { });

        public event ServiceListClientsDelegate ServiceClientsListed
        {
            add { _onServiceListClients.fn += value; }
            remove { _onServiceListClients.fn -= value; }
        }

        private readonly Callback<ServiceGetClientDelegate> _onServiceGetClient =
            new Callback<ServiceGetClientDelegate>((_, _) => { });

        public event ServiceGetClientDelegate ServiceClientGot
        {
            add { _onServiceGetClient.fn += value; }
            remove { _onServiceGetClient.fn -= value; }
        }

        /// <summary>
        /// ErrorEvent gets every error without a per-request error handler. Error replies to
        /// Request calls land here too, because Request stores no error handler.
        /// </summary>
        private readonly Callback<ErrorDelegate> _onError = new Callback<ErrorDelegate>((_, _) => { });

        public event ErrorDelegate ErrorEvent
        {
            add { _onError.fn += value; }
            remove { _onError.fn -= value; }
        }

        /// <summary>
        /// Produces ids in 1..255, skipping 0, which means no handler. Example: the counter at 255
        /// increments to 256, giving 0, which is rejected; it then increments to 257, giving 1. Ids
        /// repeat every 255 requests, so a handler still pending after the ids wrap is replaced by
        /// AddOrUpdate.
        /// </summary>
        private byte NextRequestId()
        {
            int requestId;
            lock (_requestIdLock)
            {
                do
                {
                    requestId = Interlocked.Increment(ref _requestIdCounter) % 256;
                } while (requestId == 0);
            }

            return (byte) requestId;
        }

        /// <summary>
        /// Each event starts with an empty lambda, so PollDispatch raises it without a null check.
        /// </summary>
        public event ClientDelegate Disconnected = () => { };
        public event DeviceDelegate DeviceAvailable = (_, _) => { };
        public event DeviceIdDelegate DeviceRemoved = _ => { };
        public event CursorStateDelegate CursorStateChanged = (_, _) => { };
        public event JointsStateDelegate JointsStateChanged = (_, _) => { };
        public event VerseGripStateDelegate VerseGripStateChanged = (_, _) => { };
        public event DeviceStatusUpdateInverseDelegate DeviceStatusUpdateInverseChanged = (_, _) => { };
        public event DeviceStatusUpdateVerseGripDelegate DeviceStatusUpdateVerseGripChanged = (_, _) => { };
        public event StatsServiceDelegate ServiceStatsChanged = (_, _) => { };
        public event StatsDeviceDelegate DeviceStatsChanged = (_, _) => { };

        /// <summary>
        /// Blocks the caller by driving Poll itself until the reply or an error for this request
        /// arrives. It returns null only when the loop ends with neither flag set, and throws on
        /// timeout, on a rejected send or on an error reply. It must not run while another
        /// thread polls the same client, or that thread may dispatch the reply instead.
        /// </summary>
        private TReturn? Sync<TDelegate, TReturn>(Callback<TDelegate> onEvent, Func<byte, Ret> request)
            where TDelegate : Delegate where TReturn : struct
        {
            TReturn? eventValue = null;
            var eventFlag = false;

            Action<uint> eventFn1Params = null;
            // Sync serves two handler shapes. DeviceIdDelegate replies are invoked with one
            // argument (the device id, which is also the result); all others get two, the device
            // id and the payload. The action chosen must match the argument count CallClear passes
            // to DynamicInvoke.
            if (typeof(TReturn) == typeof(uint))
            {
                eventFn1Params = deviceId =>
                {
                    // The id is boxed and unboxed because TReturn is known to be uint only at run
                    // time.
                    eventValue = (TReturn) (object) deviceId;
                    // Paired with the Volatile.Read calls in the wait loop and after it.
                    Volatile.Write(ref eventFlag, true);
                };
            }

            Action<uint, TReturn> eventFn2Params = null;
            if (typeof(TReturn) != typeof(uint))
            {
                eventFn2Params = (_, src) =>
                {
                    eventValue = src;
                    Volatile.Write(ref eventFlag, true);
                };
            }

            var errorValue = Ret.Ok;
            bool errorFlag = false;
            var errorFn = new ErrorDelegate((deviceId, error) =>
            {
                // with an error event, the request is automatically popped after poll dispatch
                errorValue = error.code;
                Volatile.Write(ref errorFlag, true);
            });

            // One id keys both the reply handler and the error handler, so an Error reply for this
            // request reaches errorFn.
            var requestId = NextRequestId();
            if (eventFn1Params != null)
            {
                // AddOrUpdate replaces any handler still stored under a reused id.
                onEvent.requests.AddOrUpdate(requestId, eventFn1Params, (_, _) => eventFn1Params);
            }
            else if (eventFn2Params != null)
            {
                onEvent.requests.AddOrUpdate(requestId, eventFn2Params, (_, _) => eventFn2Params);
            }
            else
            {
                throw new Exception($"{this}: Sync function has unhandled params");
            }

            // Registered before the send, so an error reply dispatched by the first Poll is
            // already caught.
            _onError.requests.AddOrUpdate(requestId, errorFn, (_, _) => errorFn);
            // A send the runtime rejects gets no reply, so its error ends the wait at once.
            var ret = request(requestId);

            // The deadline is 1000000000 units of Runtime.Now after the send.
            var tsTimeout = Runtime.Now() + 1000000000;
            do
            {
                // Ends on a rejected send, a reply, or an error reply, whichever the last Poll
                // produced.
                if (ret != Ret.Ok || Volatile.Read(ref eventFlag) || Volatile.Read(ref errorFlag)) break;
                // The deadline is checked before every poll, whatever the last one returned, so
                // a stream of other messages (the states of an open device) cannot hold the wait
                // open, while a reply dispatched by the last poll is still seen first.
                if (Runtime.Now() > tsTimeout)
                {
                    ret = Ret.ErrTimeout;
                    break;
                }
                // Poll's return value is not inspected. A failing poll keeps the loop going until
                // the deadline.
                Poll();
            } while (true);

            // Needed on the timeout and rejected-send paths. After a reply, CallClear has already
            // removed this entry, and after an error, ClearAll has removed both.
            onEvent.requests.TryRemove(requestId, out _);
            _onError.requests.TryRemove(requestId, out _);
            
            // Checked before the flags, so a timeout or rejected send throws even if a handler
            // later ran.
            if (ret != Ret.Ok) throw new Exception($"{this}: Sync function {typeof(TDelegate).Name} error out during poll. Error = {ret}");
            if (!Volatile.Read(ref eventFlag))
            {
                if (Volatile.Read(ref errorFlag))
                    throw new Exception($"{this}: Sync function {typeof(TDelegate).Name} returns error = {errorValue}");
                return null;
            }
            return eventValue;
        }

        /// <summary>
        /// The handler is stored only after the send succeeds, so a failed send leaves no entry
        /// behind. A reply that arrives before AddOrUpdate runs would go to the shared event
        /// handler instead of this one.
        /// </summary>
        private Ret Request<TDelegate>(Callback<TDelegate> callback, TDelegate handler, Func<byte, Ret> request)
            where TDelegate : Delegate
        {
            // The id is drawn first and passed to the sender, which must embed it in the request.
            var requestId = NextRequestId();
            var ret = request(requestId);
            // A failed send returns the runtime's code; handler is then never stored or invoked.
            if (ret != Ret.Ok) return ret;
            callback.requests.AddOrUpdate(requestId, handler, (_, _) => handler);
            return Ret.Ok;
        }

        /// <summary>
        /// A one-off handler stored under the request id takes priority and runs once. Otherwise
        /// the shared event runs. Example: DeviceOpen(7, fn) sent with id 3 gets a reply with rid
        /// 3, so fn(7) runs and its entry is dropped; a reply with rid 0 goes to DeviceOpened.
        /// DynamicInvoke requires args to match the target's parameters and wraps any handler
        /// exception in TargetInvocationException.
        /// </summary>
        private void CallClear<TDelegate>(Callback<TDelegate> cb, byte requestId, params object[] args)
            where TDelegate : Delegate
        {
            Delegate fn;
            // The handler to run is the one TryRemove takes out, so a handler runs at most once
            // even when looked up twice.
            if (cb.requests.TryGetValue(requestId, out _))
                cb.requests.TryRemove(requestId, out fn);
            else
                fn = cb.fn;

            fn?.DynamicInvoke(args);
        }

        private void Clear<TDelegate>(Callback<TDelegate> cb, byte requestId) where TDelegate : Delegate
        {
            cb.requests.TryRemove(requestId, out _);
        }

        /// <summary>
        /// Removes one request id from every callback after an error reply. Id 0 is skipped because
        /// NextRequestId never issues it, so nothing is ever stored under 0.
        /// </summary>
        private void ClearAll(byte requestId)
        {
            if (requestId == 0) return;
            Clear(_onPong, requestId);
            Clear(_onDeviceOpened, requestId);
            Clear(_onDeviceClosed, requestId);
            Clear(_onExtendedFirmwareVersion, requestId);
            Clear(_onOrientation, requestId);
            Clear(_onConfigSaved, requestId);
            Clear(_onConfigGravityCompensation, requestId);
            Clear(_onConfigTorqueScaling, requestId);
            Clear(_onConfigHandedness, requestId);
            Clear(_onStatusMotorCurrent, requestId);
            Clear(_onStatusPowerSupply, requestId);
            Clear(_onServiceListClients, requestId);
            Clear(_onServiceGetClient, requestId);
            Clear(_onError, requestId);
        }

        /// <summary>
        /// Pairs an event's shared multicast handler with the one-off handlers keyed by request id.
        /// Values are plain Delegate so that Sync can store Action instances alongside TDelegate
        /// handlers.
        /// </summary>
        private class Callback<TDelegate> where TDelegate : Delegate
        {
            /// <summary>
            /// Changed by the public events' add and remove accessors; CallClear falls back to it.
            /// </summary>
            internal TDelegate fn;
            /// <summary>
            /// A ConcurrentDictionary, so request methods can add entries and dispatch can remove
            /// them without an outer lock.
            /// </summary>
            internal readonly ConcurrentDictionary<byte, Delegate> requests;

            public Callback(TDelegate fn)
            {
                this.fn = fn;
                requests = new ConcurrentDictionary<byte, Delegate>();
            }
        }
    }
}
