/*
 * Offers the Inverse3MessageBus protocol requests under older method names marked obsolete. Each
 * method is a single forward to the matching base request, passing any request object through and
 * returning the base response unchanged, so behaviour, errors and threading all come from the base
 * class. The class adds no fields; its only state is the message bus built from the stream handed
 * to the constructor.
 */
using System;

using Valvalix.HardwareAPI.Protocol;

using Valvalix.HardwareAPI.Runtime.Generated;

namespace Valvalix.HardwareAPI.Devices
{
    [Obsolete("This type will be removed in a subsequent release. Please use the Inverse3 class for " +
              "object-oriented access to the device, or Inverse3MessageBus for protocol-level operations.")]

    /// <summary>
    /// Legacy <see cref="Inverse3MessageBus"/> implementation class. This class does nothing more
    /// that present alternative method names for legacy API consumers who may have the need to work
    /// with this level of the API hierarchy.
    /// </summary>
    /// <remarks>
    /// The Inverse3 is still best accessed via the abstractions provided by the <see cref="Inverse3"/>
    /// class (and associated <see cref="IEndpointSource{Inverse3}">endpoint source</see>).
    /// </remarks>
    public class Inverse3Connection
        : Inverse3MessageBus
    {
        #region Constructor

        /// <summary>
        /// Hands the stream straight to the base message bus, which does all reading and writing on
        /// it.
        /// </summary>
        [Obsolete("This method will be removed in a subsequent release. Please use DeviceWakeupRequest instead.")]
        public Inverse3Connection(System.IO.Stream stream)
            : base(stream)
        { }

        /// <summary>
        /// Chains to the single-argument constructor, so the stream ends up in the base message bus
        /// as above.
        /// </summary>
        public Inverse3Connection(System.IO.Stream stream, int bufferLength, ControllerParameters protocolParameters)
            : this(stream)
        { }

        #endregion

        #region Device Level Commands

        /// <summary>
        /// Returns the base DeviceWakeupRequest result, a DeviceInfoResponse, with no extra
        /// handling.
        /// </summary>
        [Obsolete("This method will be removed in a subsequent release. Please use DeviceWakeupRequest instead.")]
        public DeviceInfoResponse DeviceWakeup()
        {
            return DeviceWakeupRequest();
        }

        [Obsolete("This method will be removed in a subsequent release. Please use DeviceOrientationRequest instead.")]
        public DeviceOrientationResponse DeviceOrientation()
        {
            return DeviceOrientationRequest();
        }

        [Obsolete("This method will be removed in a subsequent release. Please use DevicePowerRequest instead.")]
        public DevicePowerResponse DevicePower()
        {
            return DevicePowerRequest();
        }

        [Obsolete("This method will be removed in a subsequent release. Please use DeviceTemperatureRequest instead.")]
        public DeviceTemperatureResponse DeviceTemperature()
        {
            return DeviceTemperatureRequest();
        }

        #endregion

        #region Feedback Commands

        [Obsolete("This method will be removed in a subsequent release. Please use MotorCurrentsRequest instead.")]
        public MotorCurrentsResponse MotorCurrents()
        {
            return MotorCurrentsRequest();
        }

        /// <summary>
        /// Torque and angle requests both come back as a JointStatesResponse, so callers read joint
        /// state the same way whichever request was sent.
        /// </summary>
        [Obsolete("This method will be removed in a subsequent release. Please use JointTorquesRequest instead.")]
        public JointStatesResponse JointTorques(JointTorquesRequest request)
        {
            return JointTorquesRequest(request);
        }

        [Obsolete("This method will be removed in a subsequent release. Please use JointAnglesRequest instead.")]
        public JointStatesResponse JointAngles(JointAnglesRequest request)
        {
            return JointAnglesRequest(request);
        }

        /// <summary>
        /// Force and position requests likewise share EndEffectorStateResponse as their result
        /// type.
        /// </summary>
        [Obsolete("This method will be removed in a subsequent release. Please use EndEffectorForceRequest instead.")]
        public EndEffectorStateResponse EndEffectorForce(EndEffectorForceRequest request)
        {
            return EndEffectorForceRequest(request);
        }

        [Obsolete("This method will be removed in a subsequent release. Please use EndEffectorPositionRequest instead.")]
        public EndEffectorStateResponse EndEffectorPosition(EndEffectorPositionRequest request)
        {
            return EndEffectorPositionRequest(request);
        }

        #endregion
    }
}
