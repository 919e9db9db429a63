/*
 * Combinable file-open flags; Write and EnsureDirectoryExists reuse the two existing bits.
 */
using System;

namespace Valvalix.IO
{
    [Flags]
    public enum OpenFileOptions
    {
        DeleteExisting = 1 << 0,
        CreateDirectories = 1 << 1,
        Write = DeleteExisting,
        EnsureDirectoryExists = CreateDirectories
    }
}
