/*
 * Combinable bit flags: None has no bit set, and SessionOnly is the lowest bit.
 */
using System;
using System.Net.NetworkInformation;

using Valvalix.IO;
using Valvalix.HardwareAPI.Runtime;

namespace Valvalix.HardwareAPI.Interop
{
    [Flags]
    internal enum SystemInformationFlags
        : int
    {
        None = 0,

        SessionOnly = 1 << 0
    }
}
