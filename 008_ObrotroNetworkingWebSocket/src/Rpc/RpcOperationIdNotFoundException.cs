/*
 * A serializable exception type that adds no members of its own; each of its four constructors
 * passes its arguments straight to Exception.
 */
using System;
using System.Runtime.Serialization;

namespace Obrotro.Networking.WebSocket.Rpc
{
    [Serializable]
    public class RpcOperationIdNotFoundException : Exception
    {
        public RpcOperationIdNotFoundException()
        {
        }

        public RpcOperationIdNotFoundException(string message) : base(message)
        {
        }

        public RpcOperationIdNotFoundException(string message, Exception innerException) : base(message, innerException)
        {
        }

        /// <summary>
        /// Restores an instance from serialized data, which the Serializable attribute relies on.
        /// </summary>
        protected RpcOperationIdNotFoundException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }
    }
}
