/*
 * An exception for an endpoint that could not be reached. The endpoint's ToString text goes into
 * the message.
 */
using System;

namespace Valvalix.HardwareAPI
{
	public class EndpointNotAvailableException : Exception
	{
		public IEndpoint endpoint;

		public EndpointNotAvailableException( IEndpoint endpoint )
			: base( string.Format( "The endpoint {0} was not available.", endpoint ) )
		{
			this.endpoint = endpoint;
		}
	}
}
