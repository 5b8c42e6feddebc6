using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Obrotro.Networking.WebSocket.Core;

namespace Obrotro.Networking.WebSocket.Rpc
{
    /// <summary>
    /// Request is the zero value, so it is not written on the wire (EmitDefaultValue false).
    /// </summary>
    public enum RpcItemType
    {
        Request = 0,
        Reply,
        Fault,
    }

    public enum RpcFaultCode
    {
        Other = 0,
        ApplicationFault,
        InvalidServiceId,
        InvalidOperationId,
    }

    /// <summary>How a result handler completes its call.</summary>
    public enum RpcSemantics
    {
        OneWay = 0,
        Synchronows,
        Async,
        Apm,
    }

    /// <summary>How a call ended, as seen by a reply inspector.</summary>
    public enum RpcReplyTypes
    {
        None = 0,
        Result,
        Exception,
        Cancelled,
    }

    public interface IRpcProxy
    {
        RpcConnection Connection { get; }
        string ServiceId { get; }
        TimeSpan SendTimeout { get; set; }
    }

    public interface IRpcProxyFactory
    {
        RpcClient Owner { get; }
        Type ContractType { get; }
        string ServiceId { get; }
        TimeSpan SendTimeout { get; }
        bool FullMethodOverloading { get; }
        object GetDynamicProxy(RpcConnection rpcConnection);
        object CreateDynamicProxy(RpcConnection rpcConnection, TimeSpan sendTimeout);
    }

    public interface IRpcProxyFactory<out TContract>
    {
        RpcClient Owner { get; }
        Type ContractType { get; }
        string ServiceId { get; }
        TimeSpan SendTimeout { get; }
        bool FullMethodOverloading { get; }
        TContract GetProxy(RpcConnection rpcConnection);
        TContract CreateProxy(RpcConnection rpcConnection, TimeSpan sendTimeout);
        TContract CreateProxy(RpcConnection rpcConnection, TimeSpan sendTimeout, bool fullMethodOverloading);
        object GetDynamicProxy(RpcConnection rpcConnection);
        object CreateDynamicProxy(RpcConnection rpcConnection, TimeSpan sendTimeout);
    }

    internal sealed class ProxyFactoryAndServiceIndex
    {
        public ProxyFactoryAndServiceIndex(IRpcProxyFactory<object> factory, int serviceIndex)
        {
            Factory = factory;
            ServiceIndex = serviceIndex;
        }

        public readonly IRpcProxyFactory<object> Factory;
        public readonly int ServiceIndex;
    }

    /// <summary>Receives the raw bytes (RpcPlusBytes sub-protocol) of a connection.</summary>
    public interface IRpcBytesReceiver
    {
        void BytesReceived(RpcConnection rpcConnection, Stream stream);
    }

    /// <summary>A service target told when its client connection is up.</summary>
    public interface IRpcClientService
    {
        void Connected(RpcService rpcService, RpcClientConnectedEventArgs eventArgs);
    }

    /// <summary>A service target told when its server connection is up.</summary>
    public interface IRpcServerService
    {
        void Connected(RpcService rpcService, RpcServerConnectedEventArgs eventArgs);
    }

    public interface IRpcClientBytesService
    {
        void Connected(RpcClientConnectedEventArgs eventArgs);
    }

    public interface IRpcServerBytesService
    {
        void Connected(RpcServerConnectedEventArgs eventArgs);
    }

    /// <summary>A stream whose content is sent to the peer in chunks (see RpcConnection.AddSourceStream).</summary>
    public interface IRpcBytesSourceStream
    {
        int Id { get; }
        Stream Stream { get; }
        System.Threading.Tasks.Task Completion { get; }
    }

    /// <summary>A stream that the peer's chunks for one id are written to.</summary>
    public interface IRpcBytesTargetStream
    {
        int Id { get; }
        Stream Stream { get; }
        System.Threading.Tasks.Task Completion { get; }
    }

    /// <summary>What a reply inspector sees of a finished call.</summary>
    public interface IRpcReplyInfo
    {
        IDictionary<string, string> ReplyHeaders { get; }
        object Result { get; }
        Exception Exception { get; }
    }

    public interface IRpcReplyInInspector
    {
        void OnReplyIn(IRpcReplyInfo replyInfo);
    }

    /// <summary>
    /// The reply being inspected, while a reply inspector runs.
    /// </summary>
    public static class RpcContext
    {
        internal static readonly AsyncLocal<IRpcReplyInfo> _current = new AsyncLocal<IRpcReplyInfo>();

        public static IRpcReplyInfo CurrentReply => _current.Value;
    }

    /// <summary>
    /// Per-call context: while a service method runs, the request's headers and connection; before
    /// a proxy call, the headers and reply inspector to send it with (used once, then cleared).
    /// </summary>
    public sealed class RpcRequestContext
    {
        private static readonly AsyncLocal<RpcRequestContext> s_current = new AsyncLocal<RpcRequestContext>();

        public RpcConnection Connection { get; private set; }
        public IDictionary<string, string> InboundHeaders { get; private set; }
        public IDictionary<string, string> OutboundHeaders { get; set; }
        public IRpcReplyInInspector ReplyInInspector { get; set; }

        /// <summary>The context of this flow, created if there is none.</summary>
        public static RpcRequestContext Current
        {
            get
            {
                var context = s_current.Value;
                if (context == null) s_current.Value = context = new RpcRequestContext();
                return context;
            }
        }

        internal static RpcRequestContext Get() => s_current.Value;

        internal static void Set(RpcWorkItem rpcWorkItem)
        {
            s_current.Value = new RpcRequestContext { Connection = rpcWorkItem.Connection, InboundHeaders = rpcWorkItem.Request?.Headers };
        }

        internal static void Clear() => s_current.Value = null;
    }

    /// <summary>A call still waiting for its reply.</summary>
    public sealed class OutstandingCall
    {
        internal OutstandingCall(ResultHandlerBase resultHandler)
        {
            Connection = resultHandler.Connection;
            MessageId = resultHandler.Request.MessageId;
            ServiceId = resultHandler.Request.ServiceId;
            OperationId = resultHandler.Request.OperationId;
            Elapsed = resultHandler.SendStopwatch.Elapsed;
        }

        public RpcConnection Connection { get; }
        public string MessageId { get; }
        public string ServiceId { get; }
        public string OperationId { get; }
        public TimeSpan Elapsed { get; }

        public override string ToString() => string.Format(null, "[MessageId={0}, ServiceId=\"{1}\", OperationId=\"{2}\", Elapsed={3}]", MessageId, ServiceId, OperationId, Elapsed);
    }

    /// <summary>A fault that the peer sent back, other than an application fault.</summary>
    [Serializable]
    public class RpcForwardedException : Exception
    {
        public RpcForwardedException() { }
        public RpcForwardedException(string message) : base(message) { }
        public RpcForwardedException(string message, Exception innerException) : base(message, innerException) { }
    }
}

namespace Obrotro.Networking.WebSocket.Core
{
    public interface IRpcEncoder
    {
        void Encode(Stream stream, object graph);
    }

    public interface IRpcDecoder
    {
        T Decode<T>(Stream stream);
        /// <summary>Decodes to readable text (for dumps); the stream is read to its end.</summary>
        string ToText<T>(Stream stream);
    }

    /// <summary>A decoder that can pick the item ids out of a packet it failed to decode.</summary>
    public interface IRpcDecoderRecovery
    {
        IEnumerable<RpcDecoderRecoveryItem> Recover(Stream stream);
    }

    public class RpcDecoderRecoveryItem
    {
        /// <summary>Null for a request, whose item type is not written.</summary>
        public string ItemType { get; set; }
        public string MessageId { get; set; }
        public string ServiceId { get; set; }
        public string OperationId { get; set; }
    }

    /// <summary>Wraps the encoder's streams, e.g. to compress them.</summary>
    public interface IRpcEncoderStreamHook
    {
        Stream InsertWriterStream(Stream stream);
        Stream InsertReaderStream(Stream stream);
    }

    public class RpcEncoders
    {
        public IRpcEncoder Encoder { get; set; }
        public IRpcDecoder Decoder { get; set; }
    }

    public class RpcEncodersCreationParamters
    {
        public Type EncoderRootType { get; set; }
        public Type DecoderRootType { get; set; }
    }
}
