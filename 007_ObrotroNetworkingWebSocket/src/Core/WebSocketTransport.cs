using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Obrotro.Networking.WebSocket.Tracing;

namespace Obrotro.Networking.WebSocket.Core
{
    /// <summary>
    /// Receives what a WebSocketTransport reads: one call per WebSocket message, then one
    /// DisconnectedAsync when the socket is gone.
    /// </summary>
    internal interface IDatagramHandler
    {
        bool IsClient { get; }
        void DatagramReceived(ReceiveStream receiveStream);
        Task DisconnectedAsync(DisconnectedReason reason, Exception exceptionCaught);
        void AddBytesSent(long count);
    }

    /// <summary>
    /// A message held in pool segments (StaticArraySegmentPool). Streams can be chained through
    /// Next; Cleanup gives the segments back.
    /// </summary>
    internal abstract class SegmentedStream : Stream
    {
        protected List<ArraySegment<byte>> m_segments = new List<ArraySegment<byte>>(1);
        protected long m_length;
        protected long m_position;

        public SegmentedStream Next;
        /// <summary>Completed once the peer has acknowledged the message (bytes sub-protocol).</summary>
        public TaskCompletionSource<object> AckedTcs;
        /// <summary>A text message (WebSocketMessageType.Text) rather than a binary one.</summary>
        public bool IsText { get; set; }

        /// <summary>The segments, each trimmed to the bytes it holds.</summary>
        public IList<ArraySegment<byte>> GetSegments() => m_segments;

        public long GetLength() => m_length;

        public long GetPosition() => m_position;

        public void Cleanup()
        {
            var segments = Interlocked.Exchange(ref m_segments, new List<ArraySegment<byte>>(0));
            for (var i = 0; i < segments.Count; i++)
            {
                var segment = segments[i];
                StaticArraySegmentPool.Instance.Release(ref segment);
            }
            m_length = 0;
            m_position = 0;
        }

        public override bool CanSeek => true;
        public override long Length => m_length;
        public override long Position
        {
            get => m_position;
            set
            {
                if (value < 0 || value > m_length) throw new ArgumentOutOfRangeException(nameof(value));
                m_position = value;
            }
        }

        public override long Seek(long offset, SeekOrigin origin)
        {
            Position = origin == SeekOrigin.Begin ? offset : origin == SeekOrigin.Current ? m_position + offset : m_length + offset;
            return m_position;
        }

        public override void Flush() { }

        /// <summary>Finds the segment and the offset in it of a stream position.</summary>
        protected int Locate(long position, out int offsetInSegment)
        {
            for (var i = 0; i < m_segments.Count; i++)
            {
                if (position < m_segments[i].Count || i == m_segments.Count - 1)
                {
                    offsetInSegment = (int)position;
                    return i;
                }
                position -= m_segments[i].Count;
            }
            offsetInSegment = 0;
            return -1;
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            var read = 0;
            while (count > 0 && m_position < m_length)
            {
                var index = Locate(m_position, out var inSegment);
                var segment = m_segments[index];
                var n = Math.Min(count, segment.Count - inSegment);
                if (n <= 0) break;
                Buffer.BlockCopy(segment.Array, segment.Offset + inSegment, buffer, offset, n);
                offset += n;
                count -= n;
                read += n;
                m_position += n;
            }
            return read;
        }

        public override int ReadByte()
        {
            if (m_position >= m_length) return -1;
            var index = Locate(m_position, out var inSegment);
            var segment = m_segments[index];
            m_position++;
            return segment.Array[segment.Offset + inSegment];
        }

        protected override void Dispose(bool disposing)
        {
            // The segments belong to the transport or the consumer; they are given back by Cleanup.
        }
    }

    /// <summary>
    /// A message being written: segments are taken from the pool as it grows. Seal fixes its length.
    /// </summary>
    internal sealed class SendStream : SegmentedStream
    {
        private int m_sizeInLast;

        public SendStream()
        {
            StaticArraySegmentPool.Instance.Acquire(out var segment);
            m_segments.Add(segment);
        }

        public override bool CanRead => false;
        public override bool CanWrite => true;

        /// <summary>The first bytes (a header written in place) are kept; writing goes on after them.</summary>
        public void SetStartingPosition(int headerLength)
        {
            m_sizeInLast = headerLength;
            m_length = m_position = headerLength;
        }

        public override void SetLength(long value) => throw new NotSupportedException();

        public override void Write(byte[] buffer, int offset, int count)
        {
            while (count > 0)
            {
                var last = m_segments[m_segments.Count - 1];
                var free = last.Count - m_sizeInLast;
                if (free == 0)
                {
                    StaticArraySegmentPool.Instance.Acquire(out last);
                    m_segments.Add(last);
                    m_sizeInLast = 0;
                    free = last.Count;
                }
                var n = Math.Min(free, count);
                Buffer.BlockCopy(buffer, offset, last.Array, last.Offset + m_sizeInLast, n);
                m_sizeInLast += n;
                offset += n;
                count -= n;
                m_length += n;
                m_position = m_length;
            }
        }

        public override void WriteByte(byte value) => Write(new[] { value }, 0, 1);

        /// <summary>Trims every segment to the bytes written.</summary>
        public void Seal()
        {
            var last = m_segments.Count - 1;
            var segment = m_segments[last];
            m_segments[last] = new ArraySegment<byte>(segment.Array, segment.Offset, m_sizeInLast);
            m_position = 0;
        }

        /// <summary>Seals a single-segment message written directly into its buffer.</summary>
        public void Seal(int length)
        {
            m_sizeInLast = length;
            m_length = length;
            Seal();
        }
    }

    /// <summary>
    /// A received message. The transport gives its segments back after DatagramReceived unless the
    /// consumer took them over (IsSegmentsOwner).
    /// </summary>
    internal sealed class ReceiveStream : SegmentedStream
    {
        public ReceiveStream(List<ArraySegment<byte>> segments, bool isText)
        {
            m_segments = segments;
            IsText = isText;
            foreach (var segment in segments) m_length += segment.Count;
        }

        /// <summary>True once the consumer owns the segments and is the one to call Cleanup.</summary>
        public bool IsSegmentsOwner { get; set; }

        public override bool CanRead => true;
        public override bool CanWrite => false;
        public override void SetLength(long value) => throw new NotSupportedException();
        public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();

        public int PeekFirstByte() => m_length == 0 ? -1 : m_segments[0].Array[m_segments[0].Offset];

        /// <summary>Skips the two leading shorts of a plain frame.</summary>
        public void PositionAfterTwoShorts() => m_position = 4;

        /// <summary>Skips the size short, the gateway header and the kind short.</summary>
        public unsafe void PositionAfterGatewayHeader() => m_position = 2 + sizeof(Rpc.GatewayHeader) + 2;

        public unsafe byte[] ReadGatewayHeader()
        {
            var header = new byte[sizeof(Rpc.GatewayHeader)];
            if (Read(header, 0, header.Length) != header.Length) throw new EndOfStreamException();
            return header;
        }

        /// <summary>The whole message, as received, is to be sent again on another connection.</summary>
        public void ReuseForSend()
        {
            IsSegmentsOwner = true;
            m_position = 0;
        }

        /// <summary>Writes a rewritten gateway header back after the size short, then ReuseForSend.</summary>
        public void WriteGatewayHeaderAndReuseForSend(byte[] headerData)
        {
            for (var i = 0; i < headerData.Length; i++)
            {
                var index = Locate(2 + i, out var inSegment);
                var segment = m_segments[index];
                segment.Array[segment.Offset + inSegment] = headerData[i];
            }
            ReuseForSend();
        }
    }

    /// <summary>
    /// One WebSocket: a receive loop that hands each message to DatagramHandler, and a send queue
    /// of SegmentedStreams dispatched on a thread pool, one message at a time.
    /// </summary>
    internal abstract class WebSocketTransport
    {
        protected static readonly ArraySegment<byte> EmptyArraySegment = new ArraySegment<byte>(new byte[0]);

        public static TimeSpan DefaultCloseTimeout => TimeSpan.FromSeconds(10);

        protected System.Net.WebSockets.WebSocket m_webSocket;
        protected readonly ConcurrentQueue<SegmentedStream> m_sendQueue = new ConcurrentQueue<SegmentedStream>();
        protected int m_queueCount;
        protected readonly IDispatchThreadPool m_sendQueueThreadPool;
        protected IDatagramHandler m_datagramHandler;
        private Task m_receiveTask;
        private int m_closing;
        private DisconnectedReason m_closeReason = DisconnectedReason.LocalClose;

        protected WebSocketTransport(System.Net.WebSockets.WebSocket webSocket, IDispatchThreadPool sendQueueThreadPool)
        {
            m_webSocket = webSocket;
            m_sendQueueThreadPool = sendQueueThreadPool ?? StaticClrDispatchThreadPool.Instance;
        }

        public IDatagramHandler DatagramHandler
        {
            get => m_datagramHandler;
            set => m_datagramHandler = value;
        }

        public bool IsClosedOrClosing
        {
            get
            {
                var webSocket = m_webSocket;
                return m_closing != 0 || webSocket == null || webSocket.State != WebSocketState.Open;
            }
        }

        public void Start()
        {
            m_receiveTask = Task.Run(ReceiveLoopAsync);
        }

        /// <summary>Sends a message outside the queue (only before Start, e.g. a handshake reply).</summary>
        public Task SendDirectAsync(SegmentedStream segmentedStream) => SendStreamSegmentsAsync(segmentedStream);

        protected async Task SendStreamSegmentsAsync(SegmentedStream segmentedStream)
        {
            var segments = segmentedStream.GetSegments();
            var last = segments.Count - 1;
            var type = segmentedStream.IsText ? WebSocketMessageType.Text : WebSocketMessageType.Binary;
            for (var i = 0; i <= last; i++)
            {
                await m_webSocket.SendAsync(segments[i], type, i == last, CancellationToken.None).ConfigureAwait(false);
            }
        }

        protected void SendQueueWorkerCatch(Exception exception, SegmentedStream segmentedStream)
        {
            for (var s = segmentedStream; s != null; s = s.Next)
            {
                s.AckedTcs?.TrySetException(exception);
            }
            if (m_closing == 0)
            {
                Log.Core.TraceError("WebSocketTransport.SendQueueWorkerCatch - Error: {0}", exception);
                // The socket state is unknown after a failed send; aborting ends the receive loop,
                // which reports the disconnection.
                try { m_webSocket?.Abort(); } catch { }
            }
        }

        private async Task ReceiveLoopAsync()
        {
            Exception exceptionCaught = null;
            var reason = DisconnectedReason.RemoteClose;
            try
            {
                while (true)
                {
                    var segments = new List<ArraySegment<byte>>(1);
                    StaticArraySegmentPool.Instance.Acquire(out var segment);
                    var filled = 0;
                    WebSocketReceiveResult result;
                    try
                    {
                        do
                        {
                            if (filled == segment.Count)
                            {
                                segments.Add(segment);
                                StaticArraySegmentPool.Instance.Acquire(out segment);
                                filled = 0;
                            }
                            result = await m_webSocket.ReceiveAsync(new ArraySegment<byte>(segment.Array, segment.Offset + filled, segment.Count - filled), CancellationToken.None).ConfigureAwait(false);
                            filled += result.Count;
                        }
                        while (!result.EndOfMessage && result.MessageType != WebSocketMessageType.Close);
                        segments.Add(new ArraySegment<byte>(segment.Array, segment.Offset, filled));
                    }
                    catch
                    {
                        StaticArraySegmentPool.Instance.Release(ref segment);
                        new ReceiveStream(segments, false).Cleanup();
                        throw;
                    }
                    var receiveStream = new ReceiveStream(segments, result.MessageType == WebSocketMessageType.Text);
                    if (result.MessageType == WebSocketMessageType.Close)
                    {
                        receiveStream.Cleanup();
                        if (m_webSocket.State == WebSocketState.CloseReceived)
                        {
                            await m_webSocket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None).ConfigureAwait(false);
                        }
                        break;
                    }
                    try
                    {
                        m_datagramHandler.DatagramReceived(receiveStream);
                    }
                    finally
                    {
                        if (!receiveStream.IsSegmentsOwner)
                        {
                            receiveStream.Cleanup();
                        }
                    }
                }
            }
            catch (Exception exception)
            {
                if (m_closing == 0)
                {
                    exceptionCaught = exception;
                    reason = DisconnectedReason.Error;
                }
            }
            if (m_closing != 0)
            {
                reason = m_closeReason;
            }
            Interlocked.Exchange(ref m_closing, 1);
            try
            {
                await m_datagramHandler.DisconnectedAsync(reason, exceptionCaught).ConfigureAwait(false);
            }
            catch (Exception exception)
            {
                Log.Core.TraceError("WebSocketTransport.ReceiveLoopAsync - DisconnectedAsync failed. Error: {0}", exception);
            }
            finally
            {
                m_webSocket.Dispose();
            }
        }

        public Task<bool> CloseAsync(DisconnectedReason reason, string statusDescription)
        {
            return CloseAsync(reason, DefaultCloseTimeout, statusDescription);
        }

        /// <summary>
        /// Starts the close handshake and waits, up to timeout, for the receive loop to end; then
        /// aborts. Only the first call closes and returns true.
        /// </summary>
        public async Task<bool> CloseAsync(DisconnectedReason reason, TimeSpan timeout, string statusDescription)
        {
            if (Interlocked.CompareExchange(ref m_closing, 1, 0) != 0)
            {
                return false;
            }
            m_closeReason = reason;
            var webSocket = m_webSocket;
            try
            {
                if (webSocket.State == WebSocketState.Open || webSocket.State == WebSocketState.CloseReceived)
                {
                    using (var cts = new CancellationTokenSource(timeout))
                    {
                        var status = reason == DisconnectedReason.ErrorConnecting ? WebSocketCloseStatus.PolicyViolation : WebSocketCloseStatus.NormalClosure;
                        await webSocket.CloseOutputAsync(status, statusDescription, cts.Token).ConfigureAwait(false);
                    }
                }
                var receiveTask = m_receiveTask;
                if (receiveTask != null)
                {
                    await Task.WhenAny(receiveTask, Task.Delay(timeout)).ConfigureAwait(false);
                }
            }
            catch (Exception exception)
            {
                Log.Core.TraceWarning("WebSocketTransport.CloseAsync - Error: {0}", exception.GetBaseException().Message);
            }
            finally
            {
                if (m_receiveTask == null || !m_receiveTask.IsCompleted)
                {
                    webSocket.Abort();
                }
            }
            return true;
        }
    }
}

namespace Obrotro.Networking.WebSocket.Rpc
{
    internal enum GatewayFlags : byte
    {
        /// <summary>A packet passing through a gateway on its way to another gateway.</summary>
        Forward = 0,
        /// <summary>A packet for the connection that Subject names.</summary>
        Request = 1,
    }

    /// <summary>
    /// The 20-byte header that routes a packet through a gateway: the connection id, then the
    /// flags and three reserved bytes.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1, Size = 20)]
    internal struct GatewayHeader
    {
        public Guid Subject;
        public GatewayFlags Flags;
        public byte Reserved1;
        public byte Reserved2;
        public byte Reserved3;
    }

    /// <summary>
    /// The transport an RpcConnection sends through: a real WebSocket, a gateway link, or a
    /// virtual connection carried by a gateway.
    /// </summary>
    internal unsafe interface IRpcWebSocketTransport
    {
        bool IsVirtual { get; }
        bool IsGateway { get; }
        bool IsClosedOrClosing { get; }
        RpcConnection Gateway { get; }
        /// <summary>Writes the frame header of an RPC packet and returns its length.</summary>
        int InitForRpcPacket(byte* p);
        /// <summary>Writes the frame header of a bytes blob and returns its length.</summary>
        int InitForBlob(byte* p);
        /// <summary>Writes the frame header of a streaming chunk and returns its length.</summary>
        int InitForStreaming(byte* p, int id);
        void OverwriteHeader(GatewayHeader* p);
        void EnqueueStream(Core.SegmentedStream segmentedStream);
        void SendAck();
        Task<bool> CloseAsync(Core.DisconnectedReason reason, string statusDescription);
        Task<bool> CloseAsync(Core.DisconnectedReason reason, TimeSpan timeout, string statusDescription);
    }
}
