using System;
using System.Runtime.Serialization;

namespace Obrotro.Networking.WebSocket.Core
{
    /// <summary>Represents an exception caused by an WebSocket connection whose upgrade request was rejected by the server.</summary>
    [Serializable]
    public class ConnectionRejectedException : Exception
    {
        /// <summary>Initializes a new instance.</summary>
        public ConnectionRejectedException()
        {
        }

        /// <summary>Initializes a new instance.</summary>
        /// <param name="message">The error message.</param>
        public ConnectionRejectedException(string message)
            : base(message)
        {
        }

        /// <summary>Initializes a new instance.</summary>
        /// <param name="message">The error message.</param>
        /// <param name="innerException">The exception that caused this one.</param>
        public ConnectionRejectedException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        /// <summary>Initializes a new instance.</summary>
        /// <param name="info">The serialization info.</param>
        /// <param name="context">The serialization context.</param>
        protected ConnectionRejectedException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
