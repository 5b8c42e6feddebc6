/*
 * Declares three exception classes that add no data or behavior of their own. Each is told apart
 * from the others only by its type, so a caller can catch one case without catching the rest. Each
 * follows the standard four-constructor pattern and passes every argument unchanged to Exception.
 */
using System;
using System.Runtime.Serialization;

namespace Obrotro.Networking.WebSocket.Rpc
{
    [Serializable]
    public class RpcGatewayDestinationNotFoundException : Exception
    {
        public RpcGatewayDestinationNotFoundException()
        {
        }

        public RpcGatewayDestinationNotFoundException(String message)
            : base(message)
        {
        }

        public RpcGatewayDestinationNotFoundException(String message, Exception innerException)
            : base(message, innerException)
        {
        }

        /// <summary>
        /// This protected constructor is used when a formatter rebuilds the exception from a
        /// SerializationInfo. Together with the Serializable attribute it lets the exception cross
        /// a serialization boundary, and removing it would break that deserialization. The other
        /// two classes repeat this pattern.
        /// </summary>
        protected RpcGatewayDestinationNotFoundException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }

    [Serializable]
    public class RpcInterGatewayNotFoundException : Exception
    {
        public RpcInterGatewayNotFoundException()
        {
        }

        public RpcInterGatewayNotFoundException(String message)
            : base(message)
        {
        }

        public RpcInterGatewayNotFoundException(String message, Exception innerException)
            : base(message, innerException)
        {
        }

        protected RpcInterGatewayNotFoundException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }

    [Serializable]
    public class RpcOperationIdNotFoundException : Exception
    {
        public RpcOperationIdNotFoundException()
        {
        }

        public RpcOperationIdNotFoundException(String message)
            : base(message)
        {
        }

        public RpcOperationIdNotFoundException(String message, Exception innerException)
            : base(message, innerException)
        {
        }

        protected RpcOperationIdNotFoundException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
