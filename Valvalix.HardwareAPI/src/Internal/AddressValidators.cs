/*
 * Recognises serial port addresses of the form COM followed by a number.
 */
using System.Text.RegularExpressions;

namespace Valvalix.HardwareAPI.Internal
{
	public static class AddressValidators
	{
		/// <summary>
		/// The pattern is unanchored, so "XCOM12Y" matches while "COM0" does not.
		/// </summary>
		public const string SERIAL_PATTERN = @"COM[1-9]\d*";
		public static readonly Regex serialExpression = new Regex( SERIAL_PATTERN );
		public static bool Serial( string address ) => serialExpression.IsMatch( address );
	}
}
