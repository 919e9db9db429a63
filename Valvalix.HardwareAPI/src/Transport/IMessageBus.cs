/*
 * Exposes a single Stream through a get-only property for message transport.
 */
using System.IO;

namespace Valvalix.HardwareAPI.Transport
{
    public interface IMessageBus
    {
        Stream stream { get; }
    }
}
