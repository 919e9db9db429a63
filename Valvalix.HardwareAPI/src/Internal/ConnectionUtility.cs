/*
 * Turns an endpoint address into a connected message bus: InferAddressNamespace guesses a
 * namespace from the address text, GetEndpoint maps that namespace to an endpoint, the endpoint's
 * Connect opens a connection, and reflection builds the requested bus type over the connection's
 * stream. The generic overloads only cast the result of the Type-based ones. The address-based
 * overloads hand back the endpoint and connection they create through out parameters, so the
 * caller can keep hold of them.
 */
using System;
using System.Text.RegularExpressions;
using System.IO;
using System.Reflection;
using Valvalix.HardwareAPI.Transport;
using Valvalix.HardwareAPI.Internal;

namespace Valvalix.HardwareAPI.Internal
{
    static class ConnectionUtility
    {
        public const int DEFAULT_BUFFER_LENGTH = 1024;

        /// <summary>
        /// The pattern is not anchored, so any address that contains COM followed by digits
        /// matches: COM3 matches, and so does a longer name ending in COM12.
        /// </summary>
        public static readonly Regex serialPortPattern = new Regex(@"COM\d+");

        /// <summary>
        /// Return the address namespace inferred from the given endpoint address.
        /// </summary>
        /// <param name="address">The endpoint address</param>
        /// <returns>The inferred address namespace</returns>
        public static string InferAddressNamespace(string address)
        {
            if (serialPortPattern.IsMatch(address))
            {
                return "serial";
            }

            // Any address without the pattern yields null, and passing that result on to
            // GetEndpoint makes it throw ArgumentException.
            return null;
        }

        /// <summary>
        /// Returns an endpoint for a given address (if available)
        /// </summary>
        /// <param name="addressNamespace">The namespace of the given address (for example, a serial port name is under the "serial" namespace)</param>
        /// <param name="address">The endpoint address to get an endpoint for</param>
        /// <returns>An endpoint (if available), otherwise null</returns>
        public static IEndpoint GetEndpoint(string addressNamespace, string address)
        {
            if (string.IsNullOrWhiteSpace(addressNamespace))
            {
                throw new ArgumentException("Address namespace cannot be null, empty, or whitespace.");
            }

            // Only "serial" is recognized and the comparison is case-sensitive, so "Serial" falls
            // through to the NotSupportedException.
            switch (addressNamespace)
            {
                case "serial":
                    return new SerialEndpoint(address);
            }

            throw new NotSupportedException($"Address namespace \"{addressNamespace}\" not recognized or not supported.");
        }

        public static TMessageBus GetMessageBus<TMessageBus>(string addressNamespace, string address, out IEndpoint endpoint, out IConnection connection, int bufferLength = DEFAULT_BUFFER_LENGTH)
            where TMessageBus : class, IMessageBus
        {
            return (TMessageBus)GetMessageBus(typeof(TMessageBus), addressNamespace, address, out endpoint, out connection, bufferLength);
        }

        public static TMessageBus GetMessageBus<TMessageBus>(IConnection connection, int bufferLength = DEFAULT_BUFFER_LENGTH)
            where TMessageBus : class, IMessageBus
        {
            return (TMessageBus)GetMessageBus(typeof(TMessageBus), connection, bufferLength);
        }

        public static IMessageBus GetMessageBus(Type type, string addressNamespace, string address, out IEndpoint endpoint, out IConnection connection, int bufferLength = DEFAULT_BUFFER_LENGTH)
        {
            endpoint = GetEndpoint(addressNamespace, address);
            connection = endpoint.Connect();

            return GetMessageBus(type, connection, bufferLength);
        }

        public static IMessageBus GetMessageBus(Type type, IConnection connection, int bufferLength = DEFAULT_BUFFER_LENGTH)
        {
            // GetConstructor with a type array finds only public instance constructors. The
            // (Stream, int) form is preferred so that the buffer length, 1024 unless given,
            // reaches the bus; the (Stream) form is the fallback and drops it.
            ConstructorInfo constructor = type.GetConstructor(new[] { typeof(Stream), typeof(int) });
            if (constructor != null)
            {
                return (IMessageBus)constructor.Invoke(new object[] { connection.stream, bufferLength });
            }

            constructor = type.GetConstructor(new[] { typeof(Stream) });
            if (constructor != null)
            {
                return (IMessageBus)constructor.Invoke(new object[] { connection.stream });
            }

            throw new Exception($"Could not find a public constructor with parameters (Stream, int) or (Stream) for the message bus type {type.FullName}.");
        }
    }
}
