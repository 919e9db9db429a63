/*
 * An endpoint at a given address in the fixed "emulator" namespace; Connect returns a new
 * EmulatorConnection bound to this endpoint on each call.
 */
using System;

namespace Valvalix.HardwareAPI.Internal
{
    public class EmulatorEndpoint : Endpoint<EmulatorConnection>
    {
        public override bool isAvailable
        {
            get { throw new NotImplementedException(); }
        }

        public EmulatorEndpoint(string address)
            : base("emulator", address)
        {
        }

        public override EmulatorConnection Connect()
        {
            return new EmulatorConnection(this);
        }
    }
}
