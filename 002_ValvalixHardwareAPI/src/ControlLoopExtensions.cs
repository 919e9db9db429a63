using System.Threading;
using Valvalix.HardwareAPI.Runtime;

namespace Valvalix.HardwareAPI
{
    internal static class ControlLoopExtensions
    {
        /// <summary>
        /// Blocks the caller by spinning until the loop thread has run the query. Cancellation ends
        /// the wait, but the queued interrupt may still run afterwards.
        /// </summary>
        internal static void AwaitQuery<TMessageBus, TState>(this ControlLoop<TMessageBus, TState> controlLoop, CancellationToken cancellationToken, Query<TMessageBus, TState> query)
            where TMessageBus : class, IMessageBus
            where TState : struct
        {
            bool complete = false;
            controlLoop.BreakFor((CancellationToken a, TMessageBus messageBus, ref TState state) =>
            {
                query(messageBus, ref state);
                complete = true;
            });
            while (!complete)
            {
                cancellationToken.ThrowIfCancellationRequested();
            }
        }

        internal static T AwaitQuery<TMessageBus, TState, T>(this ControlLoop<TMessageBus, TState> controlLoop, CancellationToken cancellationToken, Query<TMessageBus, TState, T> query)
            where TMessageBus : class, IMessageBus
            where TState : struct
            where T : struct
        {
            // A null value means the query has not run yet, which is why T must be a struct.
            T? nullable = null;
            controlLoop.BreakFor((CancellationToken a, TMessageBus messageBus, ref TState state) =>
            {
                nullable = query(messageBus, ref state);
            });
            while (!nullable.HasValue)
            {
                cancellationToken.ThrowIfCancellationRequested();
            }
            return nullable.Value;
        }

        /// <summary>
        /// The operation goes in as a query interrupt, so it runs at the same point in the loop as
        /// queries.
        /// </summary>
        internal static void AwaitOperation<TMessageBus, TState>(this ControlLoop<TMessageBus, TState> controlLoop, CancellationToken cancellationToken, Operation<TState> operation)
            where TMessageBus : class, IMessageBus
            where TState : struct
        {
            bool complete = false;
            controlLoop.BreakFor((CancellationToken a, TMessageBus messageBus, ref TState state) =>
            {
                operation(ref state);
                complete = true;
            });
            while (!complete)
            {
                cancellationToken.ThrowIfCancellationRequested();
            }
        }
    }
}
