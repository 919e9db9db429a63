/*
 * Controller base types; the generic one declares Update, which reads from a message bus and
 * changes a struct state in place.
 */
namespace Valvalix.HardwareAPI.Runtime
{
    public abstract class Controller : Disposable, IController
    {
        
    }

    public abstract class Controller<TMessageBus, TState> : Controller, IController<TMessageBus, TState>
        where TMessageBus : IMessageBus
        where TState : struct
    {
        public abstract void Update(in TMessageBus connection, ref TState state);
    }
}
