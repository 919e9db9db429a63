namespace Valvalix.IO
{
    public static class FileUtility
    {
        /// <summary>
        /// Clean non-directory files underneath the path.
        /// </summary>
        /// <param name="path"></param>
        public static void CleanDirectory( in string path )
        {
            // The files directly under path are deleted; subfolders and their contents are left alone.
            // An empty or null path deletes nothing.
            if ( !string.IsNullOrWhiteSpace( path ) )
            {
                if ( System.IO.Directory.Exists( path ) )
                {
                    string[] fileNames = System.IO.Directory.GetFiles( path );
                    foreach ( string filename in fileNames )
                    {
                        // Any file that is locked or read-only throws here and stops the loop,
                        // leaving the remaining files in place.
                        System.IO.File.Delete( filename );
                    }
                }
            }
        }

        /// <summary>
        /// Prepare to open a file with the options given.
        /// </summary>
        /// <param name="path"></param>
        /// <param name="options"></param>
        public static void PrepareOpen( in string path, in OpenFileOptions options = OpenFileOptions.DeleteExisting | OpenFileOptions.CreateDirectories )
        {
            // Each flag is tested on its own, so passing no flags makes this method do nothing.
            if ( ( options & OpenFileOptions.DeleteExisting ) == OpenFileOptions.DeleteExisting )
            {
                // Delete existing
                if ( System.IO.File.Exists( path ) )
                {
                    // Deletion runs before the folder is created; if the folder does not exist,
                    // Exists is false and nothing is deleted.
                    System.IO.File.Delete( path );
                }
            }

            if ( ( options & OpenFileOptions.CreateDirectories ) == OpenFileOptions.CreateDirectories )
            {
                string dirname = System.IO.Path.GetDirectoryName( path );
                if ( !string.IsNullOrWhiteSpace( dirname ) )
                {
                    if ( !System.IO.Directory.Exists( dirname ) )
                    {
                        // CreateDirectory also makes any missing parent folders.
                        System.IO.Directory.CreateDirectory( dirname );
                    }
                }
            }
        }

        /// <summary>
        /// Copy a file
        /// </summary>
        /// <param name="srcPath"></param>
        /// <param name="dstPath"></param>
        /// <param name="options"></param>
        public static void Copy( in string srcPath, in string dstPath, in OpenFileOptions options = OpenFileOptions.DeleteExisting | OpenFileOptions.CreateDirectories )
        {
            // The whole source is read before the destination is prepared, so copying a file onto
            // itself still keeps its bytes even though DeleteExisting removes it first.
            byte[] bytes = System.IO.File.ReadAllBytes( srcPath );
            using ( var writeStream = OpenWrite( dstPath, options ) )
            {
                writeStream.Write( bytes, 0, bytes.Length );
            }
        }

        /// <summary>
        /// Open a file for writing.
        /// </summary>
        /// <param name="path"></param>
        /// <param name="options"></param>
        public static System.IO.Stream OpenWrite( in string path, in OpenFileOptions options = OpenFileOptions.DeleteExisting | OpenFileOptions.CreateDirectories )
        {
            PrepareOpen( path, options );
            // File.OpenWrite does not truncate, so without DeleteExisting any bytes past the new
            // data's end stay in the file.
            return System.IO.File.OpenWrite( path );
        }

        /// <summary>
        /// Create a file containing text.
        /// </summary>
        /// <param name="path"></param>
        /// <param name="options"></param>
        public static System.IO.StreamWriter CreateText( in string path, in OpenFileOptions options = OpenFileOptions.DeleteExisting | OpenFileOptions.CreateDirectories )
        {
            PrepareOpen( path, options );
            // File.CreateText truncates an existing file, so the text is replaced whether or not
            // DeleteExisting is given.
            return System.IO.File.CreateText( path );
        }
    }
}
