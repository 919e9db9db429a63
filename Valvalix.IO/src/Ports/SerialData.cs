namespace Valvalix.IO.Ports
{
    /// <summary>
    /// Values start at 1, so zero, the default value, names no member.
    /// </summary>
    public enum SerialData
    {
        Chars = 1, // Any Character received.
        Eof = 2 // End Of File character received.
    }
}
