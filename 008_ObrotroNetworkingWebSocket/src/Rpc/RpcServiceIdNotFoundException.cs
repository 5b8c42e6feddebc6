namespace Obrotro.Networking.WebSocket.Rpc
{
    using System;
    using System.Runtime.Serialization;

    /// <summary>
    /// Represents the exception thrown if the service ID is not found during binding
    /// </summary>
    [Serializable]
    public class RpcServiceIdNotFoundException : Exception
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="RpcServiceIdNotFoundException"/> class.
        /// </summary>
        public RpcServiceIdNotFoundException() : base() { }

        /// <summary>
        /// Initializes a new instance of the <see cref="RpcServiceIdNotFoundException"/> class.
        /// </summary>
        /// <param name="message">The string message used in the initialization.</param>
        public RpcServiceIdNotFoundException(string message) : base(message) { }

        /// <summary>
        /// Initializes a new instance of the <see cref="RpcServiceIdNotFoundException"/> class.
        /// </summary>
        /// <param name="message">The string message used in the initialization.</param>
        /// <param name="innerException">The inner exception causing this error.</param>
        public RpcServiceIdNotFoundException(string message, Exception innerException) : base(message, innerException) { }

        /// <summary>
        /// Initializes a new instance of the <see cref="RpcServiceIdNotFoundException"/> class.
        /// </summary>
        /// <param name="info">The SerializationInfo that holds the serialized object data about the exception being thrown.</param>
        /// <param name="context">The StreamingContext that contains contextual information about the source or destination.</param>
        protected RpcServiceIdNotFoundException(SerializationInfo info, StreamingContext context) : base(info, context) { }
    }
}
