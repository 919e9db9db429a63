using System.IO;

namespace Valvalix.IO
{
    /// <summary>
    /// Interface for objects that can write data to a stream.
    /// </summary>
    /// <typeparam name="TData">The type of the data to write.</typeparam>
    public interface IStreamWriter<TData>
    {
        /// <summary>
        /// Write data to the given stream.
        /// </summary>
        /// <param name="data">The data to write to the stream.</param>
        /// <param name="stream">The stream to write data to.</param>
        void Write(in TData data, in Stream stream);
    }
}
