using System;

namespace Valvalix.HardwareAPI.Transport
{
    public class WriteException : Exception
    {
        public IMessageBus messageBus { get; }
        public Exception innerException { get; }

        /// <summary>
        /// The inner exception is kept in its own property and is also passed to the base, so
        /// Exception.InnerException holds it too.
        /// </summary>
        public WriteException(IMessageBus messageBus, string message, Exception innerException = null) : base(message, innerException)
        {
            this.messageBus = messageBus;
            this.innerException = innerException;
        }
    }
}
