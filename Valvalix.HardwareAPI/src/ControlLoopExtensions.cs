/*
 * Turns a query or operation into a QueryInterrupt, hands it to the control loop with BreakFor,
 * and blocks the calling thread until the loop thread has run it. Each wrapper shares captured
 * locals with the loop thread: the result, any exception, and a completion flag written and read
 * through Volatile. Once the flag is seen, a recorded exception is rethrown wrapped in
 * OperationInterruptedException. Otherwise the call returns, with the value for the typed query.
 */
using System.Threading;
using Valvalix.HardwareAPI.Runtime;

namespace Valvalix.HardwareAPI
{
    internal static class ControlLoopExtensions
    {
        /// <summary>
        /// Blocks the caller by spinning until the loop thread has run the query. Cancellation ends
        /// the wait, but the queued interrupt may still run afterwards. A query that throws ends
        /// the wait with OperationInterruptedException, and the loop thread still gets the throw.
        /// </summary>
        internal static void AwaitQuery<TMessageBus, TState>(this ControlLoop<TMessageBus, TState> controlLoop, CancellationToken cancellationToken, Query<TMessageBus, TState> query)
            where TMessageBus : class, IMessageBus
            where TState : struct
        {
            bool complete = false;
            System.Exception exception = null;
            // The lambda runs later on the loop thread, inside Enter. It writes this method's
            // locals through the closure, even after a cancelled caller has left.
            controlLoop.BreakFor((CancellationToken _, TMessageBus messageBus, ref TState state) =>
            {
                try
                {
                    query(messageBus, ref state);
                }
                catch (System.Exception x)
                {
                    exception = x;
                    throw;
                }
                finally
                {
                    // Runs after the catch has stored the exception, so a waiter that sees the
                    // flag also sees the exception. Without it, a failing query would leave the
                    // caller spinning.
                    Volatile.Write(ref complete, true);
                }
            });
            // Spins without sleeping or yielding. If Enter is not running, only cancellation ends
            // the wait.
            while (!Volatile.Read(ref complete))
            {
                cancellationToken.ThrowIfCancellationRequested();
            }
            if (exception != null)
                throw new OperationInterruptedException(exception);
        }

        /// <summary>
        /// Same pattern as above, also carrying the query's return value back to the caller.
        /// </summary>
        internal static T AwaitQuery<TMessageBus, TState, T>(this ControlLoop<TMessageBus, TState> controlLoop, CancellationToken cancellationToken, Query<TMessageBus, TState, T> query)
            where TMessageBus : class, IMessageBus
            where TState : struct
            where T : struct
        {
            // The complete flag is published after the result, so a caller that sees it set also
            // sees the whole result.
            T result = default;
            bool complete = false;
            System.Exception exception = null;
            controlLoop.BreakFor((CancellationToken _, TMessageBus messageBus, ref TState state) =>
            {
                try
                {
                    result = query(messageBus, ref state);
                }
                catch (System.Exception x)
                {
                    exception = x;
                    throw;
                }
                finally
                {
                    Volatile.Write(ref complete, true);
                }
            });
            while (!Volatile.Read(ref complete))
            {
                cancellationToken.ThrowIfCancellationRequested();
            }
            if (exception != null)
                throw new OperationInterruptedException(exception);
            return result;
        }

        /// <summary>
        /// Same pattern for an operation, which only gets the state; the loop's message bus reaches
        /// the wrapper and is dropped.
        /// </summary>
        internal static void AwaitOperation<TMessageBus, TState>(this ControlLoop<TMessageBus, TState> controlLoop, CancellationToken cancellationToken, Operation<TState> operation)
            where TMessageBus : class, IMessageBus
            where TState : struct
        {
            bool complete = false;
            System.Exception exception = null;
            controlLoop.BreakFor((CancellationToken _, TMessageBus messageBus, ref TState state) =>
            {
                try
                {
                    operation(ref state);
                }
                catch (System.Exception x)
                {
                    exception = x;
                    throw;
                }
                finally
                {
                    Volatile.Write(ref complete, true);
                }
            });
            while (!Volatile.Read(ref complete))
            {
                cancellationToken.ThrowIfCancellationRequested();
            }
            if (exception != null)
                throw new OperationInterruptedException(exception);
        }
    }
}
