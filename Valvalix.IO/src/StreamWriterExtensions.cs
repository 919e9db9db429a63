/*
 * Lets an IStreamWriter<T> write data straight to a file path, opened through
 * FileUtility.OpenWrite with the given options and closed after writing.
 */
namespace Valvalix.IO
{
    public static class StreamWriterExtensions
    {
        public static void Write<T>( this IStreamWriter<T> writer, in T data, in string path, in OpenFileOptions options = OpenFileOptions.DeleteExisting | OpenFileOptions.CreateDirectories )
        {
            using ( var stream = FileUtility.OpenWrite( path, options ) )
            {
                writer.Write( data, stream );
            }
        }
    }
}
