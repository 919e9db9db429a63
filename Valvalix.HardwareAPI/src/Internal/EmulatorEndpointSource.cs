/*
 * A source of emulator endpoints whose addressNamespace is the fixed string "emulator", matching
 * the namespace EmulatorEndpoint passes to its base.
 */
using System;
using System.Collections.Generic;

namespace Valvalix.HardwareAPI.Internal
{
    public class EmulatorEndpointSource
        : IEndpointSource<EmulatorEndpoint>
    {
        public string addressNamespace
        {
            get { return "emulator"; }
        }

        public IEnumerable<EmulatorEndpoint> GetEndpoints()
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Explicit implementation of the non-generic IEndpointSource member, so callers get the
        /// typed EmulatorEndpoint version unless they go through the base interface.
        /// </summary>
        IEnumerable<IEndpoint> IEndpointSource.GetEndpoints()
        {
            throw new NotImplementedException();
        }

        public bool IsAvailable(string address)
        {
            throw new NotImplementedException();
        }

        public bool IsValid(string address)
        {
            throw new NotImplementedException();
        }

        public bool TryGetEndpoint(string address, out EmulatorEndpoint endpoint)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// The type of the caller's out variable picks this overload over the EmulatorEndpoint one.
        /// </summary>
        public bool TryGetEndpoint(string address, out IEndpoint endpoint)
        {
            throw new NotImplementedException();
        }
    }
}
