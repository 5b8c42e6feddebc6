using System;
using System.IO;
using System.Threading.Tasks;
using Obrotro.Networking.WebSocket.Core;
using Obrotro.Networking.WebSocket.Tracing;

namespace Obrotro.Networking.WebSocket.Rpc
{
    /// <summary>
    /// Gives each connection the receiver of its raw bytes (RpcPlusBytes sub-protocol).
    /// </summary>
    public abstract class RpcBytesService
    {
        public abstract Type ServiceType { get; }

        internal abstract IRpcBytesReceiver GetTarget(RpcConnection rpcConnection, object acceptData, object acceptTag);
    }

    /// <summary>A new T per connection, or the one that the selector picks.</summary>
    public sealed class RpcBytesService<T> : RpcBytesService where T : class, IRpcBytesReceiver
    {
        private readonly Func<RpcConnection, T> m_selector;

        public RpcBytesService() : this(c => (T)Activator.CreateInstance(typeof(T), true)) { }

        public RpcBytesService(Func<RpcConnection, T> selector)
        {
            m_selector = selector ?? throw new ArgumentNullException(nameof(selector));
        }

        public override Type ServiceType => typeof(T);

        internal override IRpcBytesReceiver GetTarget(RpcConnection rpcConnection, object acceptData, object acceptTag) => m_selector(rpcConnection);
    }

    /// <summary>
    /// A local stream streamed to the peer: RpcConnection reads it chunk by chunk; an empty chunk
    /// ends it and completes the task.
    /// </summary>
    internal sealed class RpcBytesSourceStream : TaskCompletionSource<object>, IRpcBytesSourceStream
    {
        internal readonly RpcConnection m_connection;
        internal readonly byte m_id;
        internal readonly Stream m_stream;

        public RpcBytesSourceStream(RpcConnection connection, byte id, Stream stream)
        {
            m_connection = connection;
            m_id = id;
            m_stream = stream;
        }

        public int Id => m_id;
        public Stream Stream => m_stream;
        public Task Completion => Task;
    }

    /// <summary>
    /// The local stream that the peer's chunks with this id are written to; an empty chunk ends it.
    /// </summary>
    internal sealed class RpcBytesTargetStream : IRpcBytesTargetStream
    {
        internal readonly RpcConnection m_connection;
        internal readonly byte m_id;
        internal readonly Stream m_stream;
        private readonly TaskCompletionSource<object> m_completion = new TaskCompletionSource<object>(TaskCreationOptions.RunContinuationsAsynchronously);

        public RpcBytesTargetStream(RpcConnection connection, byte id, Stream stream)
        {
            m_connection = connection;
            m_id = id;
            m_stream = stream;
        }

        public int Id => m_id;
        public Stream Stream => m_stream;
        public Task Completion => m_completion.Task;

        /// <summary>Writes a chunk; the chunk's segments are given back here.</summary>
        internal void BytesReceived(ReceiveStream receiveStream)
        {
            try
            {
                if (receiveStream.Position == receiveStream.Length)
                {
                    m_stream.Flush();
                    m_completion.TrySetResult(null);
                    return;
                }
                receiveStream.CopyTo(m_stream);
            }
            catch (Exception exception)
            {
                Log.Rpc.TraceError("RpcBytesTargetStream.BytesReceived - [Id={0}] Error: {1}", m_id, exception);
                m_completion.TrySetException(exception);
            }
            finally
            {
                receiveStream.Cleanup();
            }
        }
    }
}
