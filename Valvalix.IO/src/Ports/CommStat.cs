/*
 * Three uint fields kept in declared order by sequential layout, for native interop.
 */
using System.Runtime.InteropServices;

namespace Valvalix.IO.Ports
{
    [StructLayout(LayoutKind.Sequential)]
    internal struct CommStat
    {
        public uint flags;
        public uint BytesIn;
        public uint BytesOut;
    }
}
