/*
 * Writes a message to a BinaryWriter; the generic form writes given typed data and exposes it.
 */
using System.IO;

namespace Valvalix.HardwareAPI.Transport
{
    public interface IMessageWriter
    {
        void Write(in BinaryWriter writer);
    }
    public interface IMessageWriter<T> : IMessageWriter
    {
        T data { get; set; }
        void Write(in BinaryWriter writer, in T data);
    }
}
