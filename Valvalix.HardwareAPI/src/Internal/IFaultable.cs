/*
 * Lets a component be put into a faulted state with the exception that caused it.
 */
using System;

namespace Valvalix.HardwareAPI.Internal
{
	internal interface IFaultable
	{
		void Fault(Exception exception);
	}
}
