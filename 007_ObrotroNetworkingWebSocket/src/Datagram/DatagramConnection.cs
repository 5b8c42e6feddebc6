/*
 * Sends and receives plain text or binary WebSocket messages for a DatagramClient. Send and
 * SendText fill and seal a SendStream and queue it on DatagramWebSocketTransport. The transport
 * puts itself on a dispatch thread pool only when its queue goes from empty to non-empty. It then
 * sends one stream at a time, and each finished send starts the next. Incoming messages arrive
 * through IDatagramHandler.DatagramReceived, are counted on the owner, and go to the receiver
 * chosen once per connection by the owner's DatagramService.
 */
using System;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Obrotro.Networking.WebSocket.Core;
using Obrotro.Networking.WebSocket.Tracing;

namespace Obrotro.Networking.WebSocket.Datagram
{
    /// <summary>Receives the messages of datagram connections.</summary>
    public interface IDatagramReceiver
    {
        void DatagramReceived(DatagramConnection datagramConnection, Stream stream, bool isText);
    }

    /// <summary>The receiver that the selector picks for each connection.</summary>
    public sealed class DatagramService<T> : DatagramService where T : IDatagramReceiver
    {
        /// <summary>
        /// Called once per connection, from the DatagramConnection constructor, so every message of
        /// that connection goes to the same receiver.
        /// </summary>
        private readonly Func<DatagramConnection, T> m_selector;

        public DatagramService(Func<DatagramConnection, T> selector)
        {
            m_selector = selector ?? throw new ArgumentNullException(nameof(selector));
        }

        public override Type ServiceType => typeof(T);

        protected internal override IDatagramReceiver GetTarget(DatagramConnection datagramConnection) => m_selector(datagramConnection);
    }

    public class DatagramOptions
    {
        public static Encoding DefaultEncoding => Encoding.UTF8;

        internal DatagramService m_datagramService;
        internal Encoding m_encoding;

        /// <summary>Set while the owner is started.</summary>
        public bool IsReadOnly { get; internal set; }

        /// <summary>Where received messages go; the client's DatagramReceived event when not set.</summary>
        public DatagramService Inbound { get => m_datagramService; set { CheckWritable(); m_datagramService = value; } }

        /// <summary>The encoding of text messages; UTF-8 when not set.</summary>
        public Encoding Encoding { get => m_encoding; set { CheckWritable(); m_encoding = value; } }

        private void CheckWritable()
        {
            // Both setters call this, so Inbound and Encoding can only change while IsReadOnly is
            // false.
            if (IsReadOnly) throw new InvalidOperationException("DatagramOptions cannot be changed while the owner is started.");
        }
    }

    public sealed class DatagramDisconnectedEventArgs : DatagramConnectionEventArgs
    {
        internal DatagramDisconnectedEventArgs(DatagramConnection datagramConnection, Exception exceptionCaught)
            : base(datagramConnection)
        {
            ExceptionCaught = exceptionCaught;
        }

        public Exception ExceptionCaught { get; }
    }

    /// <summary>
    /// A WebSocket carrying plain messages (text or binary), without RPC.
    /// </summary>
    public sealed class DatagramConnection : IDatagramHandler
    {
        internal readonly DatagramClient m_owner;
        private readonly DatagramWebSocketTransport m_transport;
        private readonly IDatagramReceiver m_receiver;

        internal DatagramConnection(DatagramClient owner, bool isClient, DatagramWebSocketTransport transport)
        {
            m_owner = owner;
            IsClient = isClient;
            m_transport = transport;
            // The receiver is resolved once here and kept for the connection's lifetime; the
            // owner's m_datagramService is dereferenced, so it must be non-null when a connection
            // is built.
            m_receiver = owner.m_datagramService.GetTarget(this);
        }

        public DatagramClient Owner => m_owner;

        public bool IsClient { get; }

        public bool IsClosedOrClosing => m_transport.IsClosedOrClosing;

        public object Tag { get; set; }

        /// <summary>Queues a binary message.</summary>
        public void Send(byte[] data)
        {
            var sendStream = new SendStream();
            // A null data array throws here, before anything is queued.
            sendStream.Write(data, 0, data.Length);
            // The stream is sealed before it is queued, so the send worker only ever sees a
            // finished message.
            sendStream.Seal();
            m_transport.Enqueue(sendStream);
        }

        /// <summary>Queues a text message, in the owner's encoding.</summary>
        public void SendText(string text)
        {
            // Falls back to UTF-8 when the owner has no encoding; for example "é" becomes the two
            // bytes C3 A9.
            var data = (m_owner.m_encoding ?? DatagramOptions.DefaultEncoding).GetBytes(text);
            var sendStream = new SendStream { IsText = true };
            sendStream.Write(data, 0, data.Length);
            sendStream.Seal();
            m_transport.Enqueue(sendStream);
        }

        public Task<bool> DisconnectAsync(string statusDescription = null)
        {
            return m_transport.CloseAsync(DisconnectedReason.LocalClose, statusDescription);
        }

        public Task<bool> DisconnectAsync(TimeSpan timeout, string statusDescription)
        {
            return m_transport.CloseAsync(DisconnectedReason.LocalClose, timeout, statusDescription);
        }

        void IDatagramHandler.DatagramReceived(ReceiveStream receiveStream)
        {
            // The length is added atomically because the byte counters sit on the owner and are
            // shared by all of its connections; it is counted before the receiver runs.
            Interlocked.Add(ref m_owner.m_transportBytesReceived, receiveStream.GetLength());
            try
            {
                // Exceptions from the receiver are logged and not rethrown, so they never reach
                // the transport.
                m_receiver.DatagramReceived(this, receiveStream, receiveStream.IsText);
            }
            catch (Exception exception)
            {
                Log.Datagram.TraceError("DatagramConnection.DatagramReceived - Error: {0}", exception);
            }
        }

        Task IDatagramHandler.DisconnectedAsync(DisconnectedReason reason, Exception exceptionCaught)
        {
            return m_owner.OnDisconnectedAsync(this, exceptionCaught);
        }

        void IDatagramHandler.AddBytesSent(long count)
        {
            // Also atomic, since any connection of the owner may add to the same counter.
            Interlocked.Add(ref m_owner.m_transportBytesSent, count);
        }
    }

    /// <summary>The transport of a DatagramConnection: its queued messages are sent one at a time.</summary>
    internal sealed class DatagramWebSocketTransport : WebSocketTransport, IDispatchThreadPoolTarget
    {
        public DatagramWebSocketTransport(System.Net.WebSockets.WebSocket webSocket, IDispatchThreadPool sendQueueThreadPool)
            : base(webSocket, sendQueueThreadPool)
        {
        }

        public void Enqueue(SegmentedStream segmentedStream)
        {
            m_sendQueue.Enqueue(segmentedStream);
            // Only the enqueue that raises the count from 0 to 1 schedules Dispatch; later ones
            // rely on the running chain. For example, three quick sends take the count to 1, 2, 3
            // with one schedule; the decrements after each send leave 2, 1, 0, so Dispatch runs
            // twice more and then stops.
            if (Interlocked.Increment(ref m_queueCount) == 1)
            {
                m_sendQueueThreadPool.Enqueue(this);
            }
        }

        public void Dispatch()
        {
            if (!m_sendQueue.TryDequeue(out var segmentedStream))
            {
                // The count was raised before the item became visible; try again shortly.
                Thread.Sleep(1);
                m_sendQueueThreadPool.Enqueue(this);
                return;
            }
            // The continuation runs synchronously on the default scheduler, so it never needs a
            // captured context.
            SendStreamSegmentsAsync(segmentedStream).ContinueWith(task =>
            {
                try
                {
                    m_datagramHandler.AddBytesSent(segmentedStream.GetLength());
                    // Wait rethrows the send's failure, wrapped in an AggregateException, into the
                    // catch.
                    task.Wait();
                }
                catch (Exception exception)
                {
                    SendQueueWorkerCatch(exception, segmentedStream);
                }
                finally
                {
                    segmentedStream.Cleanup();
                    // The count is lowered only after the stream is cleaned up; while items
                    // remain, the next one is dispatched directly from this continuation instead
                    // of going back to the thread pool.
                    if (Interlocked.Decrement(ref m_queueCount) > 0) Dispatch();
                }
            }, CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
        }
    }
}
