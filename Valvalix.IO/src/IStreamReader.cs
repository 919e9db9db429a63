using System.IO;

namespace Valvalix.IO
{
    /// <summary>
    /// Interface for objects that can read data from a stream.
    /// </summary>
    /// <typeparam name="TData">The type of the data to read.</typeparam>
    public interface IStreamReader<TData>
    {
        /// <summary>
        /// Read data from the given stream.
        /// </summary>
        /// <param name="stream">The stream to read data from.</param>
        /// <returns>The data contained in the stream.</returns>
        TData Read(in Stream stream);
    }
}
