/*
 * Bit flags for serial control lines; each line owns one bit, None is zero.
 */
using System;

namespace Valvalix.IO.Ports
{
    [Flags]
    internal enum SerialSignal
    {
        None = 0x00000000,
        Cd = 0x00000001,
        Cts = 0x00000002,
        Dsr = 0x00000004,
        Dtr = 0x00000008,
        Rts = 0x00000010
    }
}
