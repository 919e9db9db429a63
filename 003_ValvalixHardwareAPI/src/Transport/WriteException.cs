using System;

namespace Valvalix.HardwareAPI.Transport
{
    public class WriteException : Exception
    {
        public IMessageBus messageBus { get; }
        public Exception innerException { get; }

        /// <summary>
        /// The inner exception is kept in its own property and is not passed to the base, so
        /// Exception.InnerException stays null.
        /// </summary>
        public WriteException(IMessageBus messageBus, string message, Exception innerException = null) : base(message)
        {
            this.messageBus = messageBus;
            this.innerException = innerException;
        }
    }
}
