/*
 * Drives request/response exchanges with an Inverse3 device over one stream, with one public
 * method per command. Each method takes the base class's write lock and writes one to three header
 * codes, plus zero padding or a payload encoded by a preallocated writer. It then sends, receives
 * the reply's header codes one offset at a time and checks each against an expected code, receives
 * the payload just after the header, checks its length and decodes it with a preallocated reader.
 * The encoders and decoders are built once in the constructor and reused by every call. None of
 * these methods checks whether another was called before it.
 */
using System.IO;

namespace Valvalix.HardwareAPI.Transport
{
    /// <summary>
    /// Type of a Message Bus specific to communicating with the Valvalix Inverse 3
    /// Begins by allocating the memory required to handle the different payloads and commands
    /// Has methods defined for each of the commands specified in the Inverse 3 developer guide, allowing bidirectional communication according to the specified command structure
    /// Uses stream objects for input and output communication, allowing communication to different types of input and output given that the stream supports the capability
    /// Follows a linear command process - Command encoding -> Sending command -> Receive Response -> Decode Response -> Return Values
    /// Expects the calling context to impose the rate needed to function correctly
    /// </summary>
    public class Inverse3MessageBus : MessageBus
    {
        /// <summary>
        /// Payload encoders, one per outgoing payload type, each used by exactly one method: the
        /// gravity compensation, torque scaling and handedness encoders by their Set methods, and
        /// the other four by the joint and end effector commands of the same name. They are not
        /// readonly because each is passed by ref to Write, and C# allows a readonly field to be
        /// passed by ref only inside the constructor.
        /// </summary>
        private GravityCompensationPayloadWriter m_GravityCompensationPayloadWriter;
        private TorqueScalingPayloadWriter m_TorqueScalingPayloadWriter;
        private DeviceHandednessPayloadWriter m_DeviceHandednessPayloadWriter;
        private JointTorquesPayloadWriter m_JointTorquesPayloadWriter;
        private JointAnglesPayloadWriter m_JointAnglesPayloadWriter;
        private EndEffectorForcePayloadWriter m_EndEffectorForcePayloadWriter;
        private EndEffectorPositionPayloadWriter m_EndEffectorPositionPayloadWriter;

        /// <summary>
        /// Payload decoders, one per reply type. Several are shared by two methods that check for
        /// the same reply header and length: gravity compensation, torque scaling and handedness by
        /// their Get and Set pairs, joint states by JointTorquesRequest and JointAnglesRequest, and
        /// end effector state by both end effector commands. Like the writers, they stay assignable
        /// because they are passed by ref to Read.
        /// </summary>
        private DeviceInfoPayloadReader m_DeviceInfoPayloadReader;
        private DeviceIdExtPayloadReader m_DeviceIdExtPayloadReader;
        private FirmwareVersionExtPayloadReader m_FirmwareVersionExtPayloadReader;
        private SaveConfigPayloadReader m_SaveConfigPayloadReader;
        private GravityCompensationPayloadReader m_GravityCompensationPayloadReader;
        private TorqueScalingPayloadReader m_TorqueScalingPayloadReader;
        private DeviceHandednessPayloadReader m_DeviceHandednessPayloadReader;
        private DeviceOrientationPayloadReader m_DeviceOrientationPayloadReader;
        private DevicePowerPayloadReader m_DevicePowerPayloadReader;
        private DeviceTemperaturePayloadReader m_DeviceTemperaturePayloadReader;
        private MotorCurrentsPayloadReader m_MotorCurrentsPayloadReader;
        private JointStatesPayloadReader m_JointStatesPayloadReader;
        private EndEffectorStatePayloadReader m_EndEffectorStatePayloadReader;

        /// <summary>
        /// The base class is given a 1024-byte capacity, which must cover the largest header plus
        /// payload this class sends or receives. The largest reply checked here is 24 payload bytes
        /// after a 1-byte header.
        /// </summary>
        public Inverse3MessageBus(Stream stream) : base(stream, 1024)
        {
            // All encoders and decoders are created here once, so the command methods allocate
            // none of them per call; the same instance is reused on every call of the method that
            // owns it.
            m_GravityCompensationPayloadWriter = new GravityCompensationPayloadWriter();
            m_TorqueScalingPayloadWriter = new TorqueScalingPayloadWriter();
            m_DeviceHandednessPayloadWriter = new DeviceHandednessPayloadWriter();
            m_JointTorquesPayloadWriter = new JointTorquesPayloadWriter();
            m_JointAnglesPayloadWriter = new JointAnglesPayloadWriter();
            m_EndEffectorForcePayloadWriter = new EndEffectorForcePayloadWriter();
            m_EndEffectorPositionPayloadWriter = new EndEffectorPositionPayloadWriter();

            m_DeviceInfoPayloadReader = new DeviceInfoPayloadReader();
            m_DeviceIdExtPayloadReader = new DeviceIdExtPayloadReader();
            m_FirmwareVersionExtPayloadReader = new FirmwareVersionExtPayloadReader();
            m_SaveConfigPayloadReader = new SaveConfigPayloadReader();
            m_GravityCompensationPayloadReader = new GravityCompensationPayloadReader();
            m_TorqueScalingPayloadReader = new TorqueScalingPayloadReader();
            m_DeviceHandednessPayloadReader = new DeviceHandednessPayloadReader();
            m_DeviceOrientationPayloadReader = new DeviceOrientationPayloadReader();
            m_DevicePowerPayloadReader = new DevicePowerPayloadReader();
            m_DeviceTemperaturePayloadReader = new DeviceTemperaturePayloadReader();
            m_MotorCurrentsPayloadReader = new MotorCurrentsPayloadReader();
            m_JointStatesPayloadReader = new JointStatesPayloadReader();
            m_EndEffectorStatePayloadReader = new EndEffectorStatePayloadReader();
        }

        #region Inverse3 Commands

        /// <summary>
        /// Wakeup command, should be sent over the input stream directly after opening the streams.
        /// Returns back information about the connected Inverse, including the version of the firmware
        /// </summary>
        /// <returns>Various information about the connected Inverse</returns>
        public DeviceInfoPayload DeviceWakeupRequest()
        {
            // The exclusive lock spans the whole write, send, receive and decode sequence, so a
            // second thread cannot put its bytes between this request and its reply; the finally
            // releases it even when a later call throws.
            m_Lock.EnterWriteLock();

            try
            {
                // byteIndex is reset before every call that takes it, because it is passed by ref
                // and the callee may move it. The value each call starts from is the message
                // offset that call works on.
                int payloadLength;
                int byteIndex;
                byte b;

                // A single header code with no payload. The reply is checked below against
                // DEVICE_ID, not against the DEVICE_WAKEUP code that was sent.
                b = (byte)HeaderCode.DEVICE_WAKEUP;
                WriteHeaderByte(ref b);

                // Every request byte is written before Send, and no reply byte is read until after
                // it.
                Send();

                byteIndex = 0;
                // Receives the first reply byte at offset 0; the check that follows compares the
                // byte at that same offset.
                ReceiveHeaderByte(ref byteIndex);

                byteIndex = 0;
                b = (byte)HeaderCode.DEVICE_ID;
                CheckHeaderByte(ref byteIndex, ref b);

                byteIndex = 1;
                // Payload bytes are received from offset 1, right after the single header byte;
                // the returned count feeds both the length check and the decoder.
                payloadLength = ReceiveDataBytes(ref byteIndex);

                // The arguments are header length 1 and payload length 21, so a well-formed wakeup
                // reply is 1 + 21 = 22 bytes in all.
                CheckMessageLengthFixed(payloadLength, 1, 21);

                byteIndex = 1;
                // Decoding restarts at offset 1, because ReceiveDataBytes may have moved byteIndex
                // past the payload.
                return Read<DeviceInfoPayload, DeviceInfoPayloadReader>(ref payloadLength, ref byteIndex, ref m_DeviceInfoPayloadReader);
            }

            finally { m_Lock.ExitWriteLock(); }
        }

        /// <summary>
        /// Sends the two codes DEVICE_INFO_EXT and DEVICE_INFO_EXT__DEVICE_ID with no payload. The
        /// reply must echo both codes, checked at offsets 0 and 1, and then carry a 17-byte payload
        /// from offset 2, so the whole reply is 2 + 17 = 19 bytes.
        /// </summary>
        public DeviceIdExtPayload DeviceIdExtRequest()
        {
            m_Lock.EnterWriteLock();

            try
            {
                int payloadLength;
                int byteIndex;
                byte b;

                b = (byte)HeaderCode.DEVICE_INFO_EXT;
                WriteHeaderByte(ref b);

                b = (byte)HeaderCode.DEVICE_INFO_EXT__DEVICE_ID;
                WriteHeaderByte(ref b);

                Send();

                byteIndex = 0;
                // Each echoed header code is received and checked before the next one is read, so
                // the offsets used by receive and check always match.
                ReceiveHeaderByte(ref byteIndex);

                byteIndex = 0;
                b = (byte)HeaderCode.DEVICE_INFO_EXT;
                CheckHeaderByte(ref byteIndex, ref b);

                byteIndex = 1;
                ReceiveHeaderByte(ref byteIndex);

                byteIndex = 1;
                b = (byte)HeaderCode.DEVICE_INFO_EXT__DEVICE_ID;
                CheckHeaderByte(ref byteIndex, ref b);

                byteIndex = 2;
                payloadLength = ReceiveDataBytes(ref byteIndex);

                // A header length of 2 covers the two echoed codes, and 17 is the payload length
                // decoded below.
                CheckMessageLengthFixed(payloadLength, 2, 17);

                byteIndex = 2;
                // Decoding starts at offset 2, the first byte after the two-code header.
                return Read<DeviceIdExtPayload, DeviceIdExtPayloadReader>(ref payloadLength, ref byteIndex, ref m_DeviceIdExtPayloadReader);
            }

            finally { m_Lock.ExitWriteLock(); }
        }

        /// <summary>
        /// Same exchange as DeviceIdExtRequest with the FIRMWARE_VERSION sub-code in place of
        /// DEVICE_ID. The reply is again 17 payload bytes after a 2-byte header, so only the
        /// sub-code and the reader differ between the two methods.
        /// </summary>
        public FirmwareVersionExtPayload FirmwareVersionExtRequest()
        {
            m_Lock.EnterWriteLock();

            try
            {
                int payloadLength;
                int byteIndex;
                byte b;

                b = (byte)HeaderCode.DEVICE_INFO_EXT;
                WriteHeaderByte(ref b);

                b = (byte)HeaderCode.DEVICE_INFO_EXT__FIRMWARE_VERSION;
                WriteHeaderByte(ref b);

                Send();

                byteIndex = 0;
                ReceiveHeaderByte(ref byteIndex);

                byteIndex = 0;
                b = (byte)HeaderCode.DEVICE_INFO_EXT;
                CheckHeaderByte(ref byteIndex, ref b);

                byteIndex = 1;
                ReceiveHeaderByte(ref byteIndex);

                byteIndex = 1;
                b = (byte)HeaderCode.DEVICE_INFO_EXT__FIRMWARE_VERSION;
                CheckHeaderByte(ref byteIndex, ref b);

                byteIndex = 2;
                payloadLength = ReceiveDataBytes(ref byteIndex);

                CheckMessageLengthFixed(payloadLength, 2, 17);

                byteIndex = 2;
                return Read<FirmwareVersionExtPayload, FirmwareVersionExtPayloadReader>(ref payloadLength, ref byteIndex, ref m_FirmwareVersionExtPayloadReader);
            }

            finally { m_Lock.ExitWriteLock(); }
        }

        /// <summary>
        /// Sends the two codes DEVICE_CONFIG and DEVICE_CONFIG__SAVE with no payload. The reply
        /// echoes both codes and carries a single payload byte at offset 2, which the save config
        /// reader decodes.
        /// </summary>
        public SaveConfigPayload SaveConfigRequest()
        {
            m_Lock.EnterWriteLock();

            try
            {
                int payloadLength;
                int byteIndex;
                byte b;

                b = (byte)HeaderCode.DEVICE_CONFIG;
                WriteHeaderByte(ref b);

                b = (byte)HeaderCode.DEVICE_CONFIG__SAVE;
                WriteHeaderByte(ref b);

                Send();

                byteIndex = 0;
                ReceiveHeaderByte(ref byteIndex);

                byteIndex = 0;
                b = (byte)HeaderCode.DEVICE_CONFIG;
                CheckHeaderByte(ref byteIndex, ref b);

                byteIndex = 1;
                ReceiveHeaderByte(ref byteIndex);

                byteIndex = 1;
                b = (byte)HeaderCode.DEVICE_CONFIG__SAVE;
                CheckHeaderByte(ref byteIndex, ref b);

                byteIndex = 2;
                payloadLength = ReceiveDataBytes(ref byteIndex);

                CheckMessageLengthFixed(payloadLength, 2, 1);

                byteIndex = 2;
                return Read<SaveConfigPayload, SaveConfigPayloadReader>(ref payloadLength, ref byteIndex, ref m_SaveConfigPayloadReader);
            }

            finally { m_Lock.ExitWriteLock(); }
        }

        /// <summary>
        /// Sends three header codes (DEVICE_CONFIG, the gravity compensation sub-code and
        /// DEVICE_CONFIG__GET), but only the first two are expected back. The reply payload
        /// therefore starts at offset 2, not 3.
        /// </summary>
        public GravityCompensationPayload GetGravityCompensationRequest()
        {
            m_Lock.EnterWriteLock();

            try
            {
                int payloadLength;
                int byteIndex;
                byte b;

                b = (byte)HeaderCode.DEVICE_CONFIG;
                WriteHeaderByte(ref b);

                b = (byte)HeaderCode.DEVICE_CONFIG__GRAVITY_COMPENSATION;
                WriteHeaderByte(ref b);

                b = (byte)HeaderCode.DEVICE_CONFIG__GET;
                WriteHeaderByte(ref b);
                // Five zero bytes follow the GET code. The count equals the 5-byte payload length
                // checked in the reply, and the Set variant writes its encoded payload at this
                // same position.
                Write(5, (byte)0);

                Send();

                byteIndex = 0;
                ReceiveHeaderByte(ref byteIndex);

                byteIndex = 0;
                b = (byte)HeaderCode.DEVICE_CONFIG;
                CheckHeaderByte(ref byteIndex, ref b);

                byteIndex = 1;
                ReceiveHeaderByte(ref byteIndex);

                byteIndex = 1;
                b = (byte)HeaderCode.DEVICE_CONFIG__GRAVITY_COMPENSATION;
                CheckHeaderByte(ref byteIndex, ref b);

                byteIndex = 2;
                payloadLength = ReceiveDataBytes(ref byteIndex);

                // Header length 2 and payload length 5, so a valid reply is 7 bytes; the same
                // check appears in the Set variant.
                CheckMessageLengthFixed(payloadLength, 2, 5);

                byteIndex = 2;
                return Read<GravityCompensationPayload, GravityCompensationPayloadReader>(ref payloadLength, ref byteIndex, ref m_GravityCompensationPayloadReader);
            }

            finally { m_Lock.ExitWriteLock(); }
        }

        /// <summary>
        /// Differs from GetGravityCompensationRequest only in sending DEVICE_CONFIG__SET and the
        /// caller's encoded payload instead of GET and zero padding. The reply is checked and
        /// decoded the same way, so the returned payload is whatever the device sends back rather
        /// than requestData.
        /// </summary>
        public GravityCompensationPayload SetGravityCompensationRequest(GravityCompensationPayload requestData)
        {
            m_Lock.EnterWriteLock();

            try
            {
                int payloadLength;
                int byteIndex;
                byte b;

                b = (byte)HeaderCode.DEVICE_CONFIG;
                WriteHeaderByte(ref b);

                b = (byte)HeaderCode.DEVICE_CONFIG__GRAVITY_COMPENSATION;
                WriteHeaderByte(ref b);

                b = (byte)HeaderCode.DEVICE_CONFIG__SET;
                WriteHeaderByte(ref b);
                // Encodes requestData with the shared gravity compensation writer directly after
                // the three header codes.
                Write(ref m_GravityCompensationPayloadWriter, ref requestData);

                Send();

                byteIndex = 0;
                ReceiveHeaderByte(ref byteIndex);

                byteIndex = 0;
                b = (byte)HeaderCode.DEVICE_CONFIG;
                CheckHeaderByte(ref byteIndex, ref b);

                byteIndex = 1;
                ReceiveHeaderByte(ref byteIndex);

                byteIndex = 1;
                b = (byte)HeaderCode.DEVICE_CONFIG__GRAVITY_COMPENSATION;
                CheckHeaderByte(ref byteIndex, ref b);

                byteIndex = 2;
                payloadLength = ReceiveDataBytes(ref byteIndex);

                CheckMessageLengthFixed(payloadLength, 2, 5);

                byteIndex = 2;
                return Read<GravityCompensationPayload, GravityCompensationPayloadReader>(ref payloadLength, ref byteIndex, ref m_GravityCompensationPayloadReader);
            }

            finally { m_Lock.ExitWriteLock(); }
        }

        /// <summary>
        /// Same three-code GET exchange as the gravity compensation query, but here both the
        /// padding and the reply payload are one byte, checked as a 2 + 1 = 3-byte reply.
        /// </summary>
        public TorqueScalingPayload GetTorqueScalingRequest()
        {
            m_Lock.EnterWriteLock();

            try
            {
                int payloadLength;
                int byteIndex;
                byte b;

                b = (byte)HeaderCode.DEVICE_CONFIG;
                WriteHeaderByte(ref b);

                b = (byte)HeaderCode.DEVICE_CONFIG__TORQUE_SCALING;
                WriteHeaderByte(ref b);

                b = (byte)HeaderCode.DEVICE_CONFIG__GET;
                WriteHeaderByte(ref b);
                // One zero byte here against five for gravity compensation; in each case the
                // padding matches the payload length its reply is checked for.
                Write(1, (byte)0);

                Send();

                byteIndex = 0;
                ReceiveHeaderByte(ref byteIndex);

                byteIndex = 0;
                b = (byte)HeaderCode.DEVICE_CONFIG;
                CheckHeaderByte(ref byteIndex, ref b);

                byteIndex = 1;
                ReceiveHeaderByte(ref byteIndex);

                byteIndex = 1;
                b = (byte)HeaderCode.DEVICE_CONFIG__TORQUE_SCALING;
                CheckHeaderByte(ref byteIndex, ref b);

                byteIndex = 2;
                payloadLength = ReceiveDataBytes(ref byteIndex);

                CheckMessageLengthFixed(payloadLength, 2, 1);

                byteIndex = 2;
                return Read<TorqueScalingPayload, TorqueScalingPayloadReader>(ref payloadLength, ref byteIndex, ref m_TorqueScalingPayloadReader);
            }

            finally { m_Lock.ExitWriteLock(); }
        }

        /// <summary>
        /// Set counterpart of GetTorqueScalingRequest. The caller's payload replaces the one
        /// padding byte, and the 1-byte reply is decoded with the same reader as the Get.
        /// </summary>
        public TorqueScalingPayload SetTorqueScalingRequest(TorqueScalingPayload requestData)
        {
            m_Lock.EnterWriteLock();

            try
            {
                int payloadLength;
                int byteIndex;
                byte b;

                b = (byte)HeaderCode.DEVICE_CONFIG;
                WriteHeaderByte(ref b);

                b = (byte)HeaderCode.DEVICE_CONFIG__TORQUE_SCALING;
                WriteHeaderByte(ref b);

                b = (byte)HeaderCode.DEVICE_CONFIG__SET;
                WriteHeaderByte(ref b);
                // Encodes requestData with the torque scaling writer after the SET code.
                Write(ref m_TorqueScalingPayloadWriter, ref requestData);

                Send();

                byteIndex = 0;
                ReceiveHeaderByte(ref byteIndex);

                byteIndex = 0;
                b = (byte)HeaderCode.DEVICE_CONFIG;
                CheckHeaderByte(ref byteIndex, ref b);

                byteIndex = 1;
                ReceiveHeaderByte(ref byteIndex);

                byteIndex = 1;
                b = (byte)HeaderCode.DEVICE_CONFIG__TORQUE_SCALING;
                CheckHeaderByte(ref byteIndex, ref b);

                byteIndex = 2;
                payloadLength = ReceiveDataBytes(ref byteIndex);

                CheckMessageLengthFixed(payloadLength, 2, 1);

                byteIndex = 2;
                return Read<TorqueScalingPayload, TorqueScalingPayloadReader>(ref payloadLength, ref byteIndex, ref m_TorqueScalingPayloadReader);
            }

            finally { m_Lock.ExitWriteLock(); }
        }

        /// <summary>
        /// Three-code GET for handedness with one zero padding byte. The reply echoes DEVICE_CONFIG
        /// and the handedness sub-code and then holds a 1-byte payload at offset 2.
        /// </summary>
        public DeviceHandednessPayload GetHandednessRequest()
        {
            m_Lock.EnterWriteLock();

            try
            {
                int payloadLength;
                int byteIndex;
                byte b;

                b = (byte)HeaderCode.DEVICE_CONFIG;
                WriteHeaderByte(ref b);

                b = (byte)HeaderCode.DEVICE_CONFIG__HANDEDNESS;
                WriteHeaderByte(ref b);

                b = (byte)HeaderCode.DEVICE_CONFIG__GET;
                WriteHeaderByte(ref b);
                Write(1, (byte)0);

                Send();

                byteIndex = 0;
                ReceiveHeaderByte(ref byteIndex);

                byteIndex = 0;
                b = (byte)HeaderCode.DEVICE_CONFIG;
                CheckHeaderByte(ref byteIndex, ref b);

                byteIndex = 1;
                ReceiveHeaderByte(ref byteIndex);

                byteIndex = 1;
                b = (byte)HeaderCode.DEVICE_CONFIG__HANDEDNESS;
                CheckHeaderByte(ref byteIndex, ref b);

                byteIndex = 2;
                payloadLength = ReceiveDataBytes(ref byteIndex);

                CheckMessageLengthFixed(payloadLength, 2, 1);

                byteIndex = 2;
                return Read<DeviceHandednessPayload, DeviceHandednessPayloadReader>(ref payloadLength, ref byteIndex, ref m_DeviceHandednessPayloadReader);
            }

            finally { m_Lock.ExitWriteLock(); }
        }

        /// <summary>
        /// Set counterpart of GetHandednessRequest. The returned value is the device's 1-byte reply
        /// decoded by the shared handedness reader, not the payload that was sent.
        /// </summary>
        public DeviceHandednessPayload SetHandednessRequest(DeviceHandednessPayload requestData)
        {
            m_Lock.EnterWriteLock();

            try
            {
                int payloadLength;
                int byteIndex;
                byte b;

                b = (byte)HeaderCode.DEVICE_CONFIG;
                WriteHeaderByte(ref b);

                b = (byte)HeaderCode.DEVICE_CONFIG__HANDEDNESS;
                WriteHeaderByte(ref b);

                b = (byte)HeaderCode.DEVICE_CONFIG__SET;
                WriteHeaderByte(ref b);
                // Encodes requestData with the handedness writer in the position the Get fills
                // with padding.
                Write(ref m_DeviceHandednessPayloadWriter, ref requestData);

                Send();

                byteIndex = 0;
                ReceiveHeaderByte(ref byteIndex);

                byteIndex = 0;
                b = (byte)HeaderCode.DEVICE_CONFIG;
                CheckHeaderByte(ref byteIndex, ref b);

                byteIndex = 1;
                ReceiveHeaderByte(ref byteIndex);

                byteIndex = 1;
                b = (byte)HeaderCode.DEVICE_CONFIG__HANDEDNESS;
                CheckHeaderByte(ref byteIndex, ref b);

                byteIndex = 2;
                payloadLength = ReceiveDataBytes(ref byteIndex);

                CheckMessageLengthFixed(payloadLength, 2, 1);

                byteIndex = 2;
                return Read<DeviceHandednessPayload, DeviceHandednessPayloadReader>(ref payloadLength, ref byteIndex, ref m_DeviceHandednessPayloadReader);
            }

            finally { m_Lock.ExitWriteLock(); }
        }

        /// <summary>
        /// One-code query with no payload. The reply echoes DEVICE_ORIENTATION and carries 16
        /// payload bytes from offset 1, 17 bytes in all.
        /// </summary>
        public DeviceOrientationPayload DeviceOrientationRequest()
        {
            m_Lock.EnterWriteLock();

            try
            {
                int payloadLength;
                int byteIndex;
                byte b;

                b = (byte)HeaderCode.DEVICE_ORIENTATION;
                WriteHeaderByte(ref b);

                Send();

                byteIndex = 0;
                ReceiveHeaderByte(ref byteIndex);

                byteIndex = 0;
                b = (byte)HeaderCode.DEVICE_ORIENTATION;
                CheckHeaderByte(ref byteIndex, ref b);

                byteIndex = 1;
                payloadLength = ReceiveDataBytes(ref byteIndex);

                CheckMessageLengthFixed(payloadLength, 1, 16);

                byteIndex = 1;
                return Read<DeviceOrientationPayload, DeviceOrientationPayloadReader>(ref payloadLength, ref byteIndex, ref m_DeviceOrientationPayloadReader);
            }

            finally { m_Lock.ExitWriteLock(); }
        }

        /// <summary>
        /// One-code power query. The reply echoes STATUS_QUERY_POWER and carries a single payload
        /// byte, so a valid reply is 1 + 1 = 2 bytes.
        /// </summary>
        public DevicePowerPayload DevicePowerRequest()
        {
            m_Lock.EnterWriteLock();

            try
            {
                int payloadLength;
                int byteIndex;
                byte b;

                b = (byte)HeaderCode.STATUS_QUERY_POWER;
                WriteHeaderByte(ref b);

                Send();

                byteIndex = 0;
                ReceiveHeaderByte(ref byteIndex);

                byteIndex = 0;
                b = (byte)HeaderCode.STATUS_QUERY_POWER;
                CheckHeaderByte(ref byteIndex, ref b);

                byteIndex = 1;
                payloadLength = ReceiveDataBytes(ref byteIndex);

                CheckMessageLengthFixed(payloadLength, 1, 1);

                byteIndex = 1;
                return Read<DevicePowerPayload, DevicePowerPayloadReader>(ref payloadLength, ref byteIndex, ref m_DevicePowerPayloadReader);
            }

            finally { m_Lock.ExitWriteLock(); }
        }

        /// <summary>
        /// One-code temperature query. The reply echoes the same code and carries 4 payload bytes
        /// from offset 1, 5 bytes in all.
        /// </summary>
        public DeviceTemperaturePayload DeviceTemperatureRequest()
        {
            m_Lock.EnterWriteLock();

            try
            {
                int payloadLength;
                int byteIndex;
                byte b;

                b = (byte)HeaderCode.STATUS_QUERY_TEMPERATURE;
                WriteHeaderByte(ref b);

                Send();

                byteIndex = 0;
                ReceiveHeaderByte(ref byteIndex);

                byteIndex = 0;
                b = (byte)HeaderCode.STATUS_QUERY_TEMPERATURE;
                CheckHeaderByte(ref byteIndex, ref b);

                byteIndex = 1;
                payloadLength = ReceiveDataBytes(ref byteIndex);

                CheckMessageLengthFixed(payloadLength, 1, 4);

                byteIndex = 1;
                return Read<DeviceTemperaturePayload, DeviceTemperaturePayloadReader>(ref payloadLength, ref byteIndex, ref m_DeviceTemperaturePayloadReader);
            }

            finally { m_Lock.ExitWriteLock(); }
        }

        /// <summary>
        /// One-code motor currents query. The reply echoes the same code and carries 12 payload
        /// bytes from offset 1, 13 bytes in all.
        /// </summary>
        public MotorCurrentsPayload MotorCurrentsRequest()
        {
            m_Lock.EnterWriteLock();

            try
            {
                int payloadLength;
                int byteIndex;
                byte b;

                b = (byte)HeaderCode.STATUS_QUERY_MOTOR_CURRENTS;
                WriteHeaderByte(ref b);

                Send();

                byteIndex = 0;
                ReceiveHeaderByte(ref byteIndex);

                byteIndex = 0;
                b = (byte)HeaderCode.STATUS_QUERY_MOTOR_CURRENTS;
                CheckHeaderByte(ref byteIndex, ref b);

                byteIndex = 1;
                payloadLength = ReceiveDataBytes(ref byteIndex);

                CheckMessageLengthFixed(payloadLength, 1, 12);

                byteIndex = 1;
                return Read<MotorCurrentsPayload, MotorCurrentsPayloadReader>(ref payloadLength, ref byteIndex, ref m_MotorCurrentsPayloadReader);
            }

            finally { m_Lock.ExitWriteLock(); }
        }

        /// <summary>
        /// Sends joint torques and receives joint states. The reply header is checked against
        /// JOINT_STATES, not against the JOINT_TORQUES code that was sent, and its 24-byte payload
        /// starts at offset 1.
        /// </summary>
        public JointStatesPayload JointTorquesRequest(JointTorquesPayload requestData)
        {
            m_Lock.EnterWriteLock();

            try
            {
                int payloadLength;
                int byteIndex;
                byte b;

                b = (byte)HeaderCode.JOINT_TORQUES;
                WriteHeaderByte(ref b);
                // The torque payload follows the single header code directly, with no sub-code
                // between them.
                Write(ref m_JointTorquesPayloadWriter, ref requestData);

                Send();

                byteIndex = 0;
                ReceiveHeaderByte(ref byteIndex);

                byteIndex = 0;
                b = (byte)HeaderCode.JOINT_STATES;
                CheckHeaderByte(ref byteIndex, ref b);

                byteIndex = 1;
                payloadLength = ReceiveDataBytes(ref byteIndex);

                // At 24 bytes this payload, like the other 24-byte replies below, is the largest
                // length checked in this class, so a valid reply is 25 bytes.
                CheckMessageLengthFixed(payloadLength, 1, 24);

                byteIndex = 1;
                return Read<JointStatesPayload, JointStatesPayloadReader>(ref payloadLength, ref byteIndex, ref m_JointStatesPayloadReader);
            }

            finally { m_Lock.ExitWriteLock(); }
        }

        /// <summary>
        /// Same reply handling as JointTorquesRequest: a JOINT_STATES header, 24 payload bytes and
        /// the shared joint states reader. The two methods differ only in the code sent and the
        /// writer used for requestData.
        /// </summary>
        public JointStatesPayload JointAnglesRequest(JointAnglesPayload requestData)
        {
            m_Lock.EnterWriteLock();

            try
            {
                int payloadLength;
                int byteIndex;
                byte b;

                b = (byte)HeaderCode.JOINT_ANGLES;
                WriteHeaderByte(ref b);
                // The angles payload is written directly after the JOINT_ANGLES code.
                Write(ref m_JointAnglesPayloadWriter, ref requestData);

                Send();

                byteIndex = 0;
                ReceiveHeaderByte(ref byteIndex);

                byteIndex = 0;
                b = (byte)HeaderCode.JOINT_STATES;
                CheckHeaderByte(ref byteIndex, ref b);

                byteIndex = 1;
                payloadLength = ReceiveDataBytes(ref byteIndex);

                CheckMessageLengthFixed(payloadLength, 1, 24);

                byteIndex = 1;
                return Read<JointStatesPayload, JointStatesPayloadReader>(ref payloadLength, ref byteIndex, ref m_JointStatesPayloadReader);
            }

            finally { m_Lock.ExitWriteLock(); }
        }

        /// <summary>
        /// Sends an end effector force and receives end effector state. The reply header is checked
        /// against END_EFFECTOR_STATE rather than the code sent, and it carries 24 payload bytes
        /// from offset 1.
        /// </summary>
        public EndEffectorStatePayload EndEffectorForceRequest(EndEffectorForcePayload requestData)
        {
            m_Lock.EnterWriteLock();

            try
            {
                int payloadLength;
                int byteIndex;
                byte b;

                b = (byte)HeaderCode.END_EFFECTOR_FORCE;
                WriteHeaderByte(ref b);
                // The force payload follows the single header code, encoded by the force writer.
                Write(ref m_EndEffectorForcePayloadWriter, ref requestData);

                Send();

                byteIndex = 0;
                ReceiveHeaderByte(ref byteIndex);

                byteIndex = 0;
                b = (byte)HeaderCode.END_EFFECTOR_STATE;
                CheckHeaderByte(ref byteIndex, ref b);

                byteIndex = 1;
                payloadLength = ReceiveDataBytes(ref byteIndex);

                CheckMessageLengthFixed(payloadLength, 1, 24);

                byteIndex = 1;
                return Read<EndEffectorStatePayload, EndEffectorStatePayloadReader>(ref payloadLength, ref byteIndex, ref m_EndEffectorStatePayloadReader);
            }

            finally { m_Lock.ExitWriteLock(); }
        }

        /// <summary>
        /// Same reply handling as EndEffectorForceRequest: an END_EFFECTOR_STATE header, 24 payload
        /// bytes and the shared state reader. Only the code sent and the writer for requestData
        /// differ.
        /// </summary>
        public EndEffectorStatePayload EndEffectorPositionRequest(EndEffectorPositionPayload requestData)
        {
            m_Lock.EnterWriteLock();

            try
            {
                int payloadLength;
                int byteIndex;
                byte b;

                b = (byte)HeaderCode.END_EFFECTOR_POSITION;
                WriteHeaderByte(ref b);
                // The position payload follows the END_EFFECTOR_POSITION code, encoded by the
                // position writer.
                Write(ref m_EndEffectorPositionPayloadWriter, ref requestData);

                Send();

                byteIndex = 0;
                ReceiveHeaderByte(ref byteIndex);

                byteIndex = 0;
                b = (byte)HeaderCode.END_EFFECTOR_STATE;
                CheckHeaderByte(ref byteIndex, ref b);

                byteIndex = 1;
                payloadLength = ReceiveDataBytes(ref byteIndex);

                CheckMessageLengthFixed(payloadLength, 1, 24);

                byteIndex = 1;
                // Decoding starts at offset 1 with the end effector state reader, which this
                // method shares with EndEffectorForceRequest.
                return Read<EndEffectorStatePayload, EndEffectorStatePayloadReader>(ref payloadLength, ref byteIndex, ref m_EndEffectorStatePayloadReader);
            }

            finally { m_Lock.ExitWriteLock(); }
        }

        #endregion
    }
}
