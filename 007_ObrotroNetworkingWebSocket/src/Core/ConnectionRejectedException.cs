/*
 * Serializable exception with the standard constructors, including the protected one that
 * serialization uses to rebuild an instance from SerializationInfo.
 */
using System;
using System.Runtime.Serialization;

namespace Obrotro.Networking.WebSocket.Core
{
    [Serializable]
    public class ConnectionRejectedException : Exception
    {
        public ConnectionRejectedException()
        {
        }

        public ConnectionRejectedException(string message) : base(message)
        {
        }

        public ConnectionRejectedException(string message, Exception innerException) : base(message, innerException)
        {
        }

        protected ConnectionRejectedException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }
    }
}
