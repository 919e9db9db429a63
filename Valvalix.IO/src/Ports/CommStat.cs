using System.Runtime.InteropServices;
using System.Security.Permissions;
using Microsoft.Win32.SafeHandles;

namespace Valvalix.IO.Ports
{
    /// <summary>
    /// Sequential layout keeps fields in declared order when marshalled: flags, BytesIn, then
    /// BytesOut.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct CommStat
    {
        public uint flags;
        public uint BytesIn;
        public uint BytesOut;
    }
}
