/*
 * Builds lookup tables that map a message type number to the object that decodes or encodes its
 * payload, one table for incoming messages and one for outgoing. Each call creates fresh
 * instances. Readers keep their last result, so callers that share a table also share that state.
 * The buffered flag changes only the handle status reader and the handle state writer, replacing
 * them with variants that work against caller-owned byte arrays.
 */
namespace Valvalix.HardwareAPI.Transport
{
public static class MessageUtility
{
    /// <summary>
    /// Slots are indexed by the MessageType value cast to int, so with 255 slots the indexes run
    /// from 0 to 254. A type with no assignment below keeps a null slot, and a lookup for it
    /// returns null.
    /// </summary>
    public static IMessageReader[] InitializeMessageReaderTable(bool buffered = false)
    {
        IMessageReader[] readers = new IMessageReader[255];
        readers[(int)MessageType.DeviceInfoRequest] = new DeviceInfoPayloadReader();
        readers[(int)MessageType.DeviceIdExtRequest] = new DeviceIdExtPayloadReader();
        readers[(int)MessageType.FirmwareVersionExtRequest] = new FirmwareVersionExtPayloadReader();
        readers[(int)MessageType.SaveConfigRequest] = new SaveConfigPayloadReader();
        readers[(int)MessageType.GravityCompensationRequestState] = new GravityCompensationPayloadReader();
        readers[(int)MessageType.TorqueScalingRequestState] =new TorqueScalingPayloadReader();
        readers[(int)MessageType.DeviceHandednessRequestState] =new DeviceHandednessPayloadReader();
        readers[(int)MessageType.HandleInfoRequest] =new HandleInfoPayloadReader();        
        readers[(int)MessageType.DeviceOrientationRequest] = new DeviceOrientationPayloadReader();
        readers[(int)MessageType.DevicePowerRequest] = new DevicePowerPayloadReader();
        readers[(int)MessageType.DeviceTemperatureRequest] = new DeviceTemperaturePayloadReader();
        readers[(int)MessageType.MotorCurrentsRequest] = new MotorCurrentsPayloadReader();
        readers[(int)MessageType.JointStatesRequest] = new JointStatesPayloadReader();
        readers[(int)MessageType.EndEffectorStateRequest] = new EndEffectorStatePayloadReader();
        // With buffered set, the reader fills its own 255-byte array at offset 0 unless a caller
        // supplies another target.
        readers[(int)MessageType.HandleStatus] = buffered ? new BufferedHandleStatusPayloadReader() : new HandleStatusPayloadReader();
        readers[(int)MessageType.HandleError] =new HandleErrorPayloadReader();
        return readers;
    }
    /// <summary>
    /// Uses the same layout as the reader table: 255 slots indexed by the MessageType value, with
    /// unassigned types left null.
    /// </summary>
    public static IMessageWriter[] InitializeMessageWriterTable(bool buffered = false)
    {
        IMessageWriter[] writers = new IMessageWriter[255];
        writers[(int)MessageType.GravityCompensationRequestStateChange] = new GravityCompensationPayloadWriter();
        writers[(int)MessageType.TorqueScalingRequestStateChange] = new TorqueScalingPayloadWriter();
        writers[(int)MessageType.DeviceHandedness] = new DeviceHandednessPayloadWriter();
        writers[(int)MessageType.JointTorques] = new JointTorquesPayloadWriter();
        writers[(int)MessageType.JointAngles] = new JointAnglesPayloadWriter();
        writers[(int)MessageType.EndEffectorForce] = new EndEffectorForcePayloadWriter();
        writers[(int)MessageType.EndEffectorPosition] = new EndEffectorPositionPayloadWriter();
        writers[(int)MessageType.HandleState] = buffered ? new BufferedHandleStatePayloadWriter() : new HandleStatePayloadWriter();
        // HandleError is the only type that appears by name in both tables, so it can be both
        // decoded and encoded.
        writers[(int)MessageType.HandleError] = new HandleErrorPayloadWriter();
        return writers;
    }
}
}
