/*
 * Delegates that change a state by reference, some also taking a message bus or returning T.
 */
namespace Valvalix.HardwareAPI
{
    internal delegate void Operation<TState>(ref TState state);

    internal delegate void Query<TMessageBus, TState>(TMessageBus messageBus, ref TState state);

    internal delegate T Query<TMessageBus, TState, T>(TMessageBus messageBus, ref TState state);
}
