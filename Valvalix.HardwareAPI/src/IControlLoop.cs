using System.Threading;

using Valvalix.HardwareAPI.Runtime;

namespace Valvalix.HardwareAPI
{
    using Valvalix.HardwareAPI.Runtime.Generated;

    /// <summary>
    /// Loop contract bound to one message-bus type, so Enter receives the concrete connection
    /// without a cast.
    /// </summary>
    internal interface IControlLoop
        <TConnection> :
        ILoop
        where TConnection : class, IMessageBus
    {
        /// <summary>
        /// An initial callback, invoked on the loop thread only after the loop has started and the
        /// device connection has been established. 
        /// </summary>
        void Enter(CancellationToken cancellationToken, TConnection connection);

        /// <summary>
        /// Called after Enter with the same token; stopping depends on the implementation observing
        /// cancellation.
        /// </summary>
        void Monitor(CancellationToken cancellationToken);
    }
}
