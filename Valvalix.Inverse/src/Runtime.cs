/*
 * Binds the managed code to the native valvalix-inverse-c library through P/Invoke and wraps each
 * import in a public static method of the same shape. Most wrappers forward their arguments and
 * return the native result unchanged. The string-returning ones convert a native char pointer to a
 * managed string. Poll and Latest ask the native side for a buffer size, allocate a temporary
 * unmanaged buffer, let the native call fill it and hand it to BufferReader for parsing. The class
 * keeps no state of its own; callers hold the IntPtr client handles and pass them in.
 */
using System;
using System.Runtime.InteropServices;

namespace Valvalix.Inverse
{
    internal static class Runtime
    {
        /// <summary>
        /// The name has no prefix or extension, so the runtime's native library probing adds the
        /// platform form, for example a .dll, or a lib-prefixed .so or .dylib. Every import below
        /// uses this one name, so changing it retargets them all.
        /// </summary>
        private const string VALVALIX_INVERSE_LIBRARY_NAME = "valvalix-inverse-c";

        /// <summary>
        /// Each import shares these settings. EntryPoint = nameof(...) makes the exported symbol
        /// equal to the C# method name, so renaming an extern changes which symbol is bound, and
        /// the first call throws EntryPointNotFoundException if no such export exists. CharSet.Ansi
        /// governs how string arguments are converted, and Ret results are marshalled as the enum's
        /// underlying integer type.
        /// </summary>
        [DllImport(VALVALIX_INVERSE_LIBRARY_NAME, CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Ansi, EntryPoint = nameof(valvalix_inverse_init))]
        private static extern Ret valvalix_inverse_init();

        /// <summary>
        /// Declared as IntPtr, so the marshaller does not take ownership of the native text and
        /// does not try to free it, as a string return type would; Version copies the text itself.
        /// </summary>
        [DllImport(VALVALIX_INVERSE_LIBRARY_NAME, CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Ansi, EntryPoint = nameof(valvalix_inverse_version))]
        private static extern IntPtr valvalix_inverse_version();

        [DllImport(VALVALIX_INVERSE_LIBRARY_NAME, CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Ansi, EntryPoint = nameof(valvalix_inverse_ret_str))]
        private static extern IntPtr valvalix_inverse_ret_str(Ret ret);

        /// <summary>
        /// Returns a ulong timestamp. ClientPoller adds its delay to this value and passes the sum
        /// to WaitUntil, so Now and WaitUntil must share one time base.
        /// </summary>
        [DllImport(VALVALIX_INVERSE_LIBRARY_NAME, CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Ansi, EntryPoint = nameof(valvalix_inverse_now))]
        private static extern ulong valvalix_inverse_now();

        [DllImport(VALVALIX_INVERSE_LIBRARY_NAME, CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Ansi, EntryPoint = nameof(valvalix_inverse_wait_for))]
        private static extern ulong valvalix_inverse_wait_for(ulong duration);

        [DllImport(VALVALIX_INVERSE_LIBRARY_NAME, CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Ansi, EntryPoint = nameof(valvalix_inverse_wait_until))]
        private static extern ulong valvalix_inverse_wait_until(ulong timestamp);

        [DllImport(VALVALIX_INVERSE_LIBRARY_NAME, CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Ansi, EntryPoint = nameof(valvalix_inverse_ping))]
        private static extern Ret valvalix_inverse_ping(ulong timeoutNs);

        /// <summary>
        /// Both port strings are converted to null-terminated ANSI copies that live only for the
        /// duration of the call.
        /// </summary>
        [DllImport(VALVALIX_INVERSE_LIBRARY_NAME, CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Ansi, EntryPoint = nameof(valvalix_inverse_ping_ports))]
        private static extern Ret valvalix_inverse_ping_ports([In, MarshalAs(UnmanagedType.LPStr)] string clientPort, [In, MarshalAs(UnmanagedType.LPStr)] string servicePort, ulong timeoutNs);

        /// <summary>
        /// Unlike Ping, this takes a client handle and a byte requestId (0 to 255) and has no
        /// timeout; only the Ret comes back, with no reply data.
        /// </summary>
        [DllImport(VALVALIX_INVERSE_LIBRARY_NAME, CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Ansi, EntryPoint = nameof(valvalix_inverse_ping_async))]
        private static extern Ret valvalix_inverse_ping_async(IntPtr client, byte requestId);

        /// <summary>
        /// Returns an opaque client pointer that this class does not track, so the caller owns it
        /// and pairs it with Free.
        /// </summary>
        [DllImport(VALVALIX_INVERSE_LIBRARY_NAME, CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Ansi, EntryPoint = nameof(valvalix_inverse_alloc))]
        private static extern IntPtr valvalix_inverse_alloc();

        [DllImport(VALVALIX_INVERSE_LIBRARY_NAME, CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Ansi, EntryPoint = nameof(valvalix_inverse_free))]
        private static extern void valvalix_inverse_free(IntPtr client);

        /// <summary>
        /// pollRate and flags are ushort (0 to 65535) and both timeouts are ulong; all are passed
        /// through as given, and desc is marshalled like the port strings.
        /// </summary>
        [DllImport(VALVALIX_INVERSE_LIBRARY_NAME, CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Ansi, EntryPoint = nameof(valvalix_inverse_connect))]
        private static extern Ret valvalix_inverse_connect(IntPtr client, [In, MarshalAs(UnmanagedType.LPStr)] string desc, ushort pollRate, ushort flags, ulong clientTimeoutNs, ulong socketTimeoutNs);

        [DllImport(VALVALIX_INVERSE_LIBRARY_NAME, CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Ansi, EntryPoint = nameof(valvalix_inverse_connect_ports))]
        private static extern Ret valvalix_inverse_connect_ports(IntPtr client, [In, MarshalAs(UnmanagedType.LPStr)] string clientPort, [In, MarshalAs(UnmanagedType.LPStr)] string servicePort, [In, MarshalAs(UnmanagedType.LPStr)] string desc, ushort pollRate, ushort flags, ulong clientTimeoutNs, ulong socketTimeoutNs);

        [DllImport(VALVALIX_INVERSE_LIBRARY_NAME, CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Ansi, EntryPoint = nameof(valvalix_inverse_disconnect))]
        private static extern Ret valvalix_inverse_disconnect(IntPtr client);

        [DllImport(VALVALIX_INVERSE_LIBRARY_NAME, CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Ansi, EntryPoint = nameof(valvalix_inverse_get_socket_addr_str))]
        private static extern IntPtr valvalix_inverse_get_socket_addr_str(IntPtr client);

        [DllImport(VALVALIX_INVERSE_LIBRARY_NAME, CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Ansi, EntryPoint = nameof(valvalix_inverse_get_client_id))]
        private static extern ulong valvalix_inverse_get_client_id(IntPtr client);

        [DllImport(VALVALIX_INVERSE_LIBRARY_NAME, CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Ansi, EntryPoint = nameof(valvalix_inverse_get_process_id))]
        private static extern uint valvalix_inverse_get_process_id(IntPtr client);

        /// <summary>
        /// dst is an untyped pointer to a caller-supplied buffer that the native call writes into;
        /// the only caller, Poll, sizes it with StructPollSize.
        /// </summary>
        [DllImport(VALVALIX_INVERSE_LIBRARY_NAME, CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Ansi, EntryPoint = nameof(valvalix_inverse_poll))]
        private static extern Ret valvalix_inverse_poll(IntPtr client, IntPtr dst);

        [DllImport(VALVALIX_INVERSE_LIBRARY_NAME, CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Ansi, EntryPoint = nameof(valvalix_inverse_latest))]
        private static extern Ret valvalix_inverse_latest(IntPtr client, uint deviceId, IntPtr dst);

        /// <summary>
        /// dst is marshalled [In, Out], so values the native side writes into the array are copied
        /// back into the managed uint array. len goes by reference, which lets the native call both
        /// read and overwrite it.
        /// </summary>
        [DllImport(VALVALIX_INVERSE_LIBRARY_NAME, CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Ansi, EntryPoint = nameof(valvalix_inverse_device_list))]
        private static extern Ret valvalix_inverse_device_list(IntPtr client, [In, Out] uint[] dst, ref ulong len);

        [DllImport(VALVALIX_INVERSE_LIBRARY_NAME, CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Ansi, EntryPoint = nameof(valvalix_inverse_open_device))]
        private static extern Ret valvalix_inverse_open_device(IntPtr client, uint deviceId, byte requestId, ushort pollRate);

        [DllImport(VALVALIX_INVERSE_LIBRARY_NAME, CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Ansi, EntryPoint = nameof(valvalix_inverse_close_device))]
        private static extern Ret valvalix_inverse_close_device(IntPtr client, uint deviceId, byte requestId);

        [DllImport(VALVALIX_INVERSE_LIBRARY_NAME, CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Ansi, EntryPoint = nameof(valvalix_inverse_extended_firmware_version))]
        private static extern Ret valvalix_inverse_extended_firmware_version(IntPtr client, uint deviceId, byte requestId);

        /// <summary>
        /// The in modifier passes the struct by reference, so the native function receives a
        /// pointer to the caller's value; the same applies to the other struct-taking imports
        /// below.
        /// </summary>
        [DllImport(VALVALIX_INVERSE_LIBRARY_NAME, CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Ansi, EntryPoint = nameof(valvalix_inverse_cursor_set_force))]
        private static extern Ret valvalix_inverse_cursor_set_force(IntPtr client, uint deviceId, in CursorForce cursorForce);

        [DllImport(VALVALIX_INVERSE_LIBRARY_NAME, CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Ansi, EntryPoint = nameof(valvalix_inverse_cursor_set_position))]
        private static extern Ret valvalix_inverse_cursor_set_position(IntPtr client, uint deviceId, in CursorPosition cursorPosition);

        [DllImport(VALVALIX_INVERSE_LIBRARY_NAME, CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Ansi, EntryPoint = nameof(valvalix_inverse_joints_set_torque))]
        private static extern Ret valvalix_inverse_joints_set_torque(IntPtr client, uint deviceId, in JointsTorque jointsTorque);

        [DllImport(VALVALIX_INVERSE_LIBRARY_NAME, CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Ansi, EntryPoint = nameof(valvalix_inverse_joints_set_angles))]
        private static extern Ret valvalix_inverse_joints_set_angles(IntPtr client, uint deviceId, in JointsAngles jointsAngles);

        [DllImport(VALVALIX_INVERSE_LIBRARY_NAME, CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Ansi, EntryPoint = nameof(valvalix_inverse_get_orientation))]
        private static extern Ret valvalix_inverse_get_orientation(IntPtr client, uint deviceId, byte requestId);

        [DllImport(VALVALIX_INVERSE_LIBRARY_NAME, CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Ansi, EntryPoint = nameof(valvalix_inverse_config_save))]
        private static extern Ret valvalix_inverse_config_save(IntPtr client, uint deviceId, byte requestId);

        [DllImport(VALVALIX_INVERSE_LIBRARY_NAME, CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Ansi, EntryPoint = nameof(valvalix_inverse_config_get_gravity_compensation))]
        private static extern Ret valvalix_inverse_config_get_gravity_compensation(IntPtr client, uint deviceId, byte requestId);

        [DllImport(VALVALIX_INVERSE_LIBRARY_NAME, CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Ansi, EntryPoint = nameof(valvalix_inverse_config_set_gravity_compensation))]
        private static extern Ret valvalix_inverse_config_set_gravity_compensation(IntPtr client, uint deviceId, byte requestId, in ConfigGravityCompensation gravityCompensation);

        [DllImport(VALVALIX_INVERSE_LIBRARY_NAME, CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Ansi, EntryPoint = nameof(valvalix_inverse_config_get_torque_scaling))]
        private static extern Ret valvalix_inverse_config_get_torque_scaling(IntPtr client, uint deviceId, byte requestId);

        [DllImport(VALVALIX_INVERSE_LIBRARY_NAME, CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Ansi, EntryPoint = nameof(valvalix_inverse_config_set_torque_scaling))]
        private static extern Ret valvalix_inverse_config_set_torque_scaling(IntPtr client, uint deviceId, byte requestId, in ConfigTorqueScaling torqueScaling);

        [DllImport(VALVALIX_INVERSE_LIBRARY_NAME, CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Ansi, EntryPoint = nameof(valvalix_inverse_config_get_handedness))]
        private static extern Ret valvalix_inverse_config_get_handedness(IntPtr client, uint deviceId, byte requestId);

        [DllImport(VALVALIX_INVERSE_LIBRARY_NAME, CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Ansi, EntryPoint = nameof(valvalix_inverse_config_set_handedness))]
        private static extern Ret valvalix_inverse_config_set_handedness(IntPtr client, uint deviceId, byte requestId, in ConfigHandedness handedness);

        [DllImport(VALVALIX_INVERSE_LIBRARY_NAME, CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Ansi, EntryPoint = nameof(valvalix_inverse_status_get_motor_current))]
        private static extern Ret valvalix_inverse_status_get_motor_current(IntPtr client, uint deviceId, byte requestId);

        [DllImport(VALVALIX_INVERSE_LIBRARY_NAME, CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Ansi, EntryPoint = nameof(valvalix_inverse_status_get_power_supply))]
        private static extern Ret valvalix_inverse_status_get_power_supply(IntPtr client, uint deviceId, byte requestId);

        [DllImport(VALVALIX_INVERSE_LIBRARY_NAME, CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Ansi, EntryPoint = nameof(valvalix_inverse_service_get_list_clients))]
        private static extern Ret valvalix_inverse_service_get_list_clients(IntPtr client, byte requestId);

        [DllImport(VALVALIX_INVERSE_LIBRARY_NAME, CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Ansi, EntryPoint = nameof(valvalix_inverse_service_get_client_info))]
        private static extern Ret valvalix_inverse_service_get_client_info(IntPtr client, ulong clientId, byte requestId);

        /// <summary>
        /// These report the byte sizes the native library expects for the Poll and Latest output
        /// buffers, so the managed side does not hardcode the native struct layout.
        /// </summary>
        [DllImport(VALVALIX_INVERSE_LIBRARY_NAME, CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Ansi, EntryPoint = nameof(valvalix_inverse_struct_poll_size))]
        private static extern ulong valvalix_inverse_struct_poll_size();

        [DllImport(VALVALIX_INVERSE_LIBRARY_NAME, CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Ansi, EntryPoint = nameof(valvalix_inverse_struct_latest_size))]
        private static extern ulong valvalix_inverse_struct_latest_size();

        /// <summary>
        /// Returns the native result directly; nothing here checks it or records that
        /// initialization ran.
        /// </summary>
        public static Ret Init()
        {
            return valvalix_inverse_init();
        }

        public static string Version()
        {
            // PtrToStringAnsi returns null when the pointer is IntPtr.Zero, and the ?? turns that
            // into String.Empty so callers never receive null; RetStr and GetSocketAddrStr follow
            // the same rule.
            return Marshal.PtrToStringAnsi(valvalix_inverse_version()) ?? String.Empty;
        }

        public static string RetStr(Ret ret)
        {
            return Marshal.PtrToStringAnsi(valvalix_inverse_ret_str(ret)) ?? String.Empty;
        }

        public static ulong Now()
        {
            return valvalix_inverse_now();
        }

        public static ulong WaitFor(ulong duration)
        {
            return valvalix_inverse_wait_for(duration);
        }

        /// <summary>
        /// Blocks until an absolute timestamp in Now's time base, unlike WaitFor, which takes a
        /// duration. For example, Now() returning 5000000 plus a delay of 100000 gives
        /// WaitUntil(5100000). The ulong from the native call is passed back unchanged.
        /// </summary>
        public static ulong WaitUntil(ulong timestamp)
        {
            return valvalix_inverse_wait_until(timestamp);
        }

        public static Ret Ping(ulong timeoutNs)
        {
            return valvalix_inverse_ping(timeoutNs);
        }

        public static Ret PingPorts(in string clientPort, in string servicePort, ulong timeoutNs)
        {
            return valvalix_inverse_ping_ports(clientPort, servicePort, timeoutNs);
        }

        public static Ret PingAsync(IntPtr client, byte requestId)
        {
            return valvalix_inverse_ping_async(client, requestId);
        }

        public static IntPtr Alloc()
        {
            return valvalix_inverse_alloc();
        }

        public static void Free(IntPtr client)
        {
            valvalix_inverse_free(client);
        }

        public static Ret Connect(IntPtr client, in string desc, ushort pollRate, ushort flags, ulong clientTimeoutNs, ulong socketTimeoutNs)
        {
            return valvalix_inverse_connect(client, desc, pollRate, flags, clientTimeoutNs, socketTimeoutNs);
        }

        public static Ret ConnectPorts(IntPtr client, in string clientPort, in string servicePort, in string desc, ushort pollRate, ushort flags, ulong clientTimeoutNs, ulong socketTimeoutNs)
        {
            return valvalix_inverse_connect_ports(client, clientPort, servicePort, desc, pollRate, flags, clientTimeoutNs, socketTimeoutNs);
        }

        public static Ret Disconnect(IntPtr client)
        {
            return valvalix_inverse_disconnect(client);
        }

        public static string GetSocketAddrStr(IntPtr client)
        {
            return Marshal.PtrToStringAnsi(valvalix_inverse_get_socket_addr_str(client)) ?? String.Empty;
        }

        /// <summary>
        /// Returns the id as a ulong, the same type ServiceGetClientInfo accepts as clientId.
        /// </summary>
        public static ulong GetClientId(IntPtr client)
        {
            return valvalix_inverse_get_client_id(client);
        }

        public static uint GetProcessId(IntPtr client)
        {
            return valvalix_inverse_get_process_id(client);
        }

        public static Tuple<Ret, Poll, object> Poll(IntPtr client)
        {
            // Asks the native side for the buffer size on every call and allocates that many
            // unmanaged bytes; the ulong is cast to int because AllocHGlobal takes an int count.
            IntPtr dst = Marshal.AllocHGlobal((int)StructPollSize());
            // This is a starting value only; on every normal path the native call overwrites it
            // before it is read.
            Ret ret = Ret.ErrUnknown;

            try
            {
                ret = valvalix_inverse_poll(client, dst);
                if (ret == Ret.Ok)
                {
                    // Parsing happens inside the try, before the finally frees dst, because
                    // ReadPoll reads from that unmanaged memory. Moving the read after the finally
                    // would read freed memory.
                    var (poll, payload) = BufferReader.ReadPoll(dst);
                    return new Tuple<Ret, Poll, object>(ret, poll, payload);
                }
            }
            finally
            {
                // Runs on every exit path, including the early return and any exception from the
                // native call or the reader, so each call frees exactly the buffer it allocated.
                Marshal.FreeHGlobal(dst);
            }
            // Reached only when the native result is not Ok. The Poll slot holds default and the
            // payload slot holds a boxed false as a placeholder, so callers must check Item1
            // before using the other slots.
            return new Tuple<Ret, Poll, object>(ret, default, false);
        }

        public static Tuple<Ret, Latest, object, object> Latest(IntPtr client, uint deviceId)
        {
            // Uses the same buffer handling as Poll, sized by StructLatestSize and filled for a
            // single deviceId.
            IntPtr dst = Marshal.AllocHGlobal((int)StructLatestSize());
            Ret ret = Ret.ErrUnknown;

            try
            {
                ret = valvalix_inverse_latest(client, deviceId, dst);
                if (ret == Ret.Ok)
                {
                    // ReadLatest splits the buffer into the Latest header plus two separate
                    // objects, state and event_, and each is returned in its own tuple slot.
                    var (latest, state, event_) = BufferReader.ReadLatest(dst);
                    return new Tuple<Ret, Latest, object, object>(ret, latest, state, event_);
                }
            }
            finally
            {
                Marshal.FreeHGlobal(dst);
            }
            // On failure both object slots carry a boxed false and the Latest slot holds default,
            // matching Poll's failure tuple.
            return new Tuple<Ret, Latest, object, object>(ret, default, false, false);
        }

        public static Ret DeviceList(IntPtr client, [In, Out] uint[] dst, ref ulong len)
        {
            // The array is neither copied nor resized here. Whatever the native call writes lands
            // in the caller's array, and len holds the native side's value when this returns.
            return valvalix_inverse_device_list(client, dst, ref len);
        }

        /// <summary>
        /// Takes its own ushort pollRate, passed separately from the one given to Connect.
        /// </summary>
        public static Ret OpenDevice(IntPtr client, uint deviceId, byte requestId, ushort pollRate)
        {
            return valvalix_inverse_open_device(client, deviceId, requestId, pollRate);
        }

        public static Ret CloseDevice(IntPtr client, uint deviceId, byte requestId)
        {
            return valvalix_inverse_close_device(client, deviceId, requestId);
        }

        public static Ret ExtendedFirmwareVersion(IntPtr client, uint deviceId, byte requestId)
        {
            return valvalix_inverse_extended_firmware_version(client, deviceId, requestId);
        }

        /// <summary>
        /// Forwards the struct by readonly reference straight to the import. Unlike the config
        /// setters, the cursor and joint setters take no requestId.
        /// </summary>
        public static Ret CursorSetForce(IntPtr client, uint deviceId, in CursorForce cursorForce)
        {
            return valvalix_inverse_cursor_set_force(client, deviceId, cursorForce);
        }

        public static Ret CursorSetPosition(IntPtr client, uint deviceId, in CursorPosition cursorPosition)
        {
            return valvalix_inverse_cursor_set_position(client, deviceId, cursorPosition);
        }

        public static Ret JointsSetTorque(IntPtr client, uint deviceId, in JointsTorque jointsTorque)
        {
            return valvalix_inverse_joints_set_torque(client, deviceId, jointsTorque);
        }

        public static Ret JointsSetAngles(IntPtr client, uint deviceId, in JointsAngles jointsAngles)
        {
            return valvalix_inverse_joints_set_angles(client, deviceId, jointsAngles);
        }

        public static Ret GetOrientation(IntPtr client, uint deviceId, byte requestId)
        {
            return valvalix_inverse_get_orientation(client, deviceId, requestId);
        }

        public static Ret ConfigSave(IntPtr client, uint deviceId, byte requestId)
        {
            return valvalix_inverse_config_save(client, deviceId, requestId);
        }

        public static Ret ConfigGetGravityCompensation(IntPtr client, uint deviceId, byte requestId)
        {
            return valvalix_inverse_config_get_gravity_compensation(client, deviceId, requestId);
        }

        public static Ret ConfigSetGravityCompensation(IntPtr client, uint deviceId, byte requestId, in ConfigGravityCompensation gravityCompensation)
        {
            return valvalix_inverse_config_set_gravity_compensation(client, deviceId, requestId, gravityCompensation);
        }

        public static Ret ConfigGetTorqueScaling(IntPtr client, uint deviceId, byte requestId)
        {
            return valvalix_inverse_config_get_torque_scaling(client, deviceId, requestId);
        }

        public static Ret ConfigSetTorqueScaling(IntPtr client, uint deviceId, byte requestId, in ConfigTorqueScaling torqueScaling)
        {
            return valvalix_inverse_config_set_torque_scaling(client, deviceId, requestId, torqueScaling);
        }

        public static Ret ConfigGetHandedness(IntPtr client, uint deviceId, byte requestId)
        {
            return valvalix_inverse_config_get_handedness(client, deviceId, requestId);
        }

        public static Ret ConfigSetHandedness(IntPtr client, uint deviceId, byte requestId, in ConfigHandedness handedness)
        {
            return valvalix_inverse_config_set_handedness(client, deviceId, requestId, handedness);
        }

        public static Ret StatusGetMotorCurrent(IntPtr client, uint deviceId, byte requestId)
        {
            return valvalix_inverse_status_get_motor_current(client, deviceId, requestId);
        }

        public static Ret StatusGetPowerSupply(IntPtr client, uint deviceId, byte requestId)
        {
            return valvalix_inverse_status_get_power_supply(client, deviceId, requestId);
        }

        /// <summary>
        /// Only a Ret comes back, and the client list itself is not returned by this call. The same
        /// holds for every other requestId-taking call here, none of which has an output parameter.
        /// </summary>
        public static Ret ServiceGetListClients(IntPtr client, byte requestId)
        {
            return valvalix_inverse_service_get_list_clients(client, requestId);
        }

        public static Ret ServiceGetClientInfo(IntPtr client, ulong clientId, byte requestId)
        {
            return valvalix_inverse_service_get_client_info(client, clientId, requestId);
        }

        /// <summary>
        /// Poll calls this before every allocation instead of caching the value, so each poll makes
        /// two native calls.
        /// </summary>
        public static ulong StructPollSize()
        {
            return valvalix_inverse_struct_poll_size();
        }

        public static ulong StructLatestSize()
        {
            return valvalix_inverse_struct_latest_size();
        }
    }
}
