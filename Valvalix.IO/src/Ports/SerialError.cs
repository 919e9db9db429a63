namespace Valvalix.IO.Ports
{
    /// <summary>
    /// Each value is a single bit: 1, 2, 4, 8 and 256. Zero names no member.
    /// </summary>
    public enum SerialError
    {
        RXOver = 1, // Receive Queue overflow
        Overrun = 2,
        RXParity = 4, // Parity Error
        Frame = 8, // Framing Error
        TXFull = 256 // Transmit Queue is full
    }
}
