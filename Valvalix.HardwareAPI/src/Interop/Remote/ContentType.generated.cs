/*
 * Provides a named constant for the JSON media type string.
 */
namespace Valvalix.HardwareAPI.Interop.Remote 
{
    internal static class ContentType
    {

        public const string APPLICATION_JSON = "application/json";

    }
}
