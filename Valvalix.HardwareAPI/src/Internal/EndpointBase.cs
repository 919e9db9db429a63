/*
 * Base for endpoints identified by an address namespace and an address; equality and hashing use
 * only those two strings, so two endpoint objects for the same pair compare equal.
 */
using System.Collections.Generic;


namespace Valvalix.HardwareAPI.Internal
{
    public abstract class EndpointBase
    {
        public string addressNamespace { get; }
        public string address { get; }
        public abstract bool isAvailable { get; }

        protected internal EndpointBase(string addressNamespace, string address)
        {
            this.addressNamespace = addressNamespace;
            this.address = address;
        }

        public override string ToString()
        {
            return address + " (" + addressNamespace + ")";
        }
        
        /// <summary>
        /// Any IEndpoint with the same namespace and address counts as equal; == compares the
        /// strings ordinally.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (!(obj is IEndpoint endpoint)) return false;
            return addressNamespace == endpoint.addressNamespace && address == endpoint.address;
        }

        /// <summary>
        /// Mixes both strings so that equal endpoints hash alike; a null string hashes as 0 through
        /// EqualityComparer.
        /// </summary>
        public override int GetHashCode()
        {
            var hashCode = -24573311;
            hashCode = hashCode * -1521134295 + EqualityComparer<string>.Default.GetHashCode(addressNamespace);
            hashCode = hashCode * -1521134295 + EqualityComparer<string>.Default.GetHashCode(address);
            return hashCode;
        }
    }
}
