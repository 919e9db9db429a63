/*
 * Serial parity modes; None is zero, so it is the default value.
 */
namespace Valvalix.IO.Ports
{
    public enum Parity
    {
        None = 0,
        Odd = 1,
        Even = 2,
        Mark = 3,
        Space = 4
    }
}
