/*
 * Reads a message from a BinaryReader; the generic form also hands back typed data.
 */
using System.IO;

namespace Valvalix.HardwareAPI.Transport
{
    public interface IMessageReader
    {
        void Read(in BinaryReader reader);
    }
    public interface IMessageReader<T> : IMessageReader
    {
        T data { get; }
        void Read(in BinaryReader reader, out T data);
    }
}
