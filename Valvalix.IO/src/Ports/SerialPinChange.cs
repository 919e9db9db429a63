namespace Valvalix.IO.Ports
{
    /// <summary>
    /// Each value is a single bit: 8, 16, 32, 64 and 256. Zero names no member.
    /// </summary>
    public enum SerialPinChange
    {
        CtsChanged = 8, // The CTS line changed state from High to Low or Low To High
        DsrChanged = 16, // The DSR line changed state from High to Low or Low To High
        CDChanged = 32, // A Carrier Detect received signal changed state.
        Break = 64,
        Ring = 256
    }
}
