/*
 * Holds the address namespace string used for serial endpoints.
 */
namespace Valvalix.HardwareAPI.Internal
{
	public static class AddressNamespaces
	{
		public const string SERIAL = "serial";
	}
}
