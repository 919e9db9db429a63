/*
 * Holds the identity of an endpoint, which is a namespace plus an address, along with an attribute
 * table that subclasses fill. Equality and hashing use only the namespace and address, so
 * attributes never affect comparison. The generic subclass adds a typed Connect and exposes it
 * through IEndpoint as an IConnection.
 */
using System.Collections.Generic;

namespace Valvalix.HardwareAPI.Internal
{
    public abstract class Endpoint
    {
        protected readonly Dictionary<string, string> m_Attributes;

        public abstract bool isAvailable { get; }

        public string addressNamespace { get; }
        public string address { get; }

        public bool hasAttributes => m_Attributes.Count > 0;
        /// <summary>
        /// Yields entries lazily from the live dictionary, so adding attributes while a caller is
        /// still enumerating makes the enumeration throw.
        /// </summary>
        public IEnumerable<(string name, string value)> attributes
        {
            get
            {
                foreach (var pair in m_Attributes)
                    yield return (pair.Key, pair.Value);
            }
        }

        protected internal Endpoint(string addressNamespace, string address)
        {
            this.addressNamespace = addressNamespace;
            this.address = address;

            m_Attributes = new Dictionary<string, string>();
        }

        public bool TryGetAttribute(string name, out string value)
        {
            return m_Attributes.TryGetValue(name, out value);
        }

        public override string ToString() =>
            $"{address} ({addressNamespace})";

        public override bool Equals(object obj)
        {
            // Any IEndpoint counts, not just Endpoint subclasses, as long as namespace and address
            // match by ordinal string equality.
            return obj is IEndpoint endpoint &&
                addressNamespace == endpoint.addressNamespace &&
                address == endpoint.address;
        }

        public override int GetHashCode()
        {
            var hashCode = -24573311;
            // Folds in the same two fields as Equals, in a fixed order. A null string contributes
            // zero, so null addresses still hash.
            hashCode = hashCode * -1521134295 + EqualityComparer<string>.Default.GetHashCode(addressNamespace);
            hashCode = hashCode * -1521134295 + EqualityComparer<string>.Default.GetHashCode(address);
            return hashCode;
        }
    }

    public abstract class Endpoint<TConnection> : Endpoint, IEndpoint, IEndpoint<TConnection>
        where TConnection : IConnection
    {
        IConnection IEndpoint.Connect() => Connect();

        public abstract TConnection Connect();

        protected internal Endpoint(string addressNamespace, string address)
            : base(addressNamespace, address)
        {
        }
    }
}
