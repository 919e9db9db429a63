/*
 * A connection for the emulator address namespace, built from its endpoint through the Connection
 * base constructor.
 */
using System;
using System.IO;


namespace Valvalix.HardwareAPI.Internal
{
    public class EmulatorConnection : Connection
    {
        public EmulatorConnection(IEndpoint endpoint)
            : base(endpoint)
        {
        }

        protected internal override Stream InitializeStream()
        {
            throw new NotImplementedException();
        }
    }
}
