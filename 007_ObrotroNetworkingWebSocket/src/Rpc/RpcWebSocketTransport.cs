/*
 * Sends RPC traffic over a WebSocket through a dispatch loop that runs on a shared thread pool.
 * EnqueueStream and SendAck add work and increment m_queueCount. Only the call that moves that
 * count from 0 to 1 schedules Dispatch, and later work is picked up by the send already running.
 * Dispatch sends pending acks first; otherwise DequeueStreams sends one queued stream. Each
 * completion subtracts what it sent from m_queueCount and, if anything is left, continues the
 * loop. The InitFor methods write the 4-byte prefix that marks a packet as RPC, blob or stream
 * data.
 */
using Obrotro.Networking.WebSocket.Core;
using System;
using System.Net.WebSockets;
using System.Threading;
using System.Threading.Tasks;
using Obrotro.Networking.WebSocket.Tracing;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;

namespace Obrotro.Networking.WebSocket.Rpc
{
    /// <summary>
    /// Transport for an RPC connection with a client.
    /// </summary>
    internal class RpcWebSocketTransport : WebSocketTransport, IDispatchThreadPoolTarget, IRpcWebSocketTransport
    {
        /// <summary>
        /// Acks still to be sent. They are also counted in m_queueCount, so Dispatch must subtract
        /// the same amount from both.
        /// </summary>
        private int m_acksToSend = 0;
        /// <summary>
        /// When true, a batch of acks is sent as one one-byte message holding the count; when
        /// false, each ack is its own empty message.
        /// </summary>
        private readonly bool m_sendMultipleAcks;

        #region IRpcWebSocketTransport
        bool IRpcWebSocketTransport.IsVirtual { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => false; }
        bool IRpcWebSocketTransport.IsGateway { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => false; }
        /// <summary>
        /// On a little-endian machine this stores the bytes 00 00 FF FF, and the return value tells
        /// the caller where the payload starts.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        unsafe int IRpcWebSocketTransport.InitForRpcPacket(byte* p)
        {
            *(int*)(p) = unchecked((int)0xFFFF0000);            
            return sizeof(int);
        }
        /// <summary>
        /// Stored as 00 00 FF FE on a little-endian machine; only the last byte differs from the
        /// RPC prefix.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        unsafe int IRpcWebSocketTransport.InitForBlob(byte* p)
        {
            *(int*)(p) = unchecked((int)0xFEFF0000);
            return sizeof(int);
        }
        /// <summary>
        /// Two zero bytes, then the stream id high byte first: id 0x0102 gives 00 00 01 02, and
        /// bits above 16 are dropped.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        unsafe int IRpcWebSocketTransport.InitForStreaming(byte* p, int id)
        {
            *(short*)(p) = 0;
            p[2] = (byte)(0xFF & (id >> 8));
            p[3] = (byte)(0xFF & id);
            return sizeof(int);
        }
        unsafe void IRpcWebSocketTransport.OverwriteHeader(GatewayHeader* p) { throw new NotSupportedException(); }        
        RpcConnection IRpcWebSocketTransport.Gateway => null;
        #endregion

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public RpcWebSocketTransport(System.Net.WebSockets.WebSocket webSocket, bool sendMultipleAcks, IDispatchThreadPool sendQueueThreadPool)
            : base(webSocket, sendQueueThreadPool)
        {
            m_sendMultipleAcks = sendMultipleAcks;
        }

        /// <summary>
        /// Does nothing here; the gateway subclass overrides it to build its header.
        /// </summary>
        public virtual void InitGatewayHeader(string connectionId) { }

        /// <summary>
        /// The stream is queued before the count is raised, so a dispatch that sees the new count
        /// can already dequeue it.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        void IRpcWebSocketTransport.EnqueueStream(SegmentedStream segmentedStream)
        {
            m_sendQueue.Enqueue(segmentedStream);
            if (Interlocked.Increment(ref m_queueCount) == 1)
            {
                m_sendQueueThreadPool.Enqueue(this);
            }
        }

        /// <summary>
        /// The ack counter is raised before m_queueCount, so a Dispatch scheduled by this call sees
        /// m_acksToSend above zero.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        void IRpcWebSocketTransport.SendAck()
        {
            Interlocked.Increment(ref m_acksToSend);
            if (Interlocked.Increment(ref m_queueCount) == 1)
            {
                m_sendQueueThreadPool.Enqueue(this);
            }
        }

        /// <summary>
        /// Runs on the thread pool and sends one unit of work: a single ack, a batch of acks, or
        /// one queued stream. The next unit is started from that send's completion, not from a
        /// loop.
        /// </summary>
        [SuppressMessage("Microsoft.Maintainability", "CA1502:AvoidExcessiveComplexity")]
        public void Dispatch()
        {
            try
            {
                if (m_acksToSend > 0)
                {
                    // This is a snapshot; acks added after it stay in m_acksToSend for a later
                    // pass because only the snapshot is subtracted.
                    var acksToSend = m_acksToSend;
                    if (acksToSend == 1)
                    {
                        Interlocked.Decrement(ref m_acksToSend);
                        // An empty binary message stands for one ack. The completion takes one off
                        // m_queueCount, then tries a stream, and calls Dispatch again only if no
                        // stream was dequeued.
                        m_webSocket.SendAsync(EmptyArraySegment, WebSocketMessageType.Binary, true, CancellationToken.None)
                            .ContinueWith(
                                task =>
                                {
                                    Log.Core.TraceInformation("RpcWebSocketTransport.Dispatch - Out: 1 Ack");
                                    if (Interlocked.Decrement(ref m_queueCount) > 0 && !DequeueStreams())
                                    {
                                        Dispatch();
                                    }
                                }
                                , CancellationToken.None
                                , TaskContinuationOptions.ExecuteSynchronously
                                , TaskScheduler.Default);
                    }
                    else
                    {
                        // The count must fit in one byte: with 300 pending, 255 are sent now and
                        // 45 stay for a later Dispatch.
                        if (acksToSend > byte.MaxValue) { acksToSend = byte.MaxValue; }
                        Interlocked.Add(ref m_acksToSend, -acksToSend);
                        // The same capped count is subtracted from m_queueCount when the send
                        // completes.
                        if (m_sendMultipleAcks)
                        {
                            // TCP - Fit as many acks as possible into a single Send
                            m_webSocket.SendAsync(new ArraySegment<byte>(new[] { (byte)acksToSend }), WebSocketMessageType.Binary, true, CancellationToken.None)
                                .ContinueWith(
                                    task =>
                                    {
                                        Log.Core.TraceInformation("RpcWebSocketTransport.Dispatch - Out: {0} ACKS", acksToSend);
                                        if (Interlocked.Add(ref m_queueCount, -acksToSend) > 0 && !DequeueStreams())
                                        {
                                            Dispatch();
                                        }
                                    }
                                    , CancellationToken.None
                                    , TaskContinuationOptions.ExecuteSynchronously
                                    , TaskScheduler.Default);
                        }
                        else
                        {
                            // UDP - Maximum number of ACKS in a message is 'unknown'
                            var t = m_webSocket.SendAsync(EmptyArraySegment, WebSocketMessageType.Binary, true, CancellationToken.None)
                                .ContinueWith(
                                    task =>
                                    {
                                        Log.Core.TraceInformation("RpcWebSocketTransport.Dispatch - Out: 1 Ack (1 of {0})", acksToSend);
                                    }
                                    , CancellationToken.None
                                    , TaskContinuationOptions.ExecuteSynchronously
                                    , TaskScheduler.Default);
                            // The first send, one send for each i from 2 to acksToSend-1, and the
                            // final send make acksToSend empty messages in all; with 3 acks there
                            // is one loop pass. Each send starts only after the one before it, and
                            // Unwrap flattens the nested task.
                            for (var i = 2; i < acksToSend; i++)
                            {
                                // j copies the loop variable so each log line shows its own index
                                // rather than the value i has when the send finishes.
                                var j = i;
                                t = t.ContinueWith(
                                        task =>
                                        {
                                            return m_webSocket.SendAsync(EmptyArraySegment, WebSocketMessageType.Binary, true, CancellationToken.None)
                                                .ContinueWith(
                                                    task2 => { Log.Core.TraceInformation("RpcWebSocketTransport.Dispatch - Out: 1 Ack ({0} of {1})", j, acksToSend); }
                                                    , CancellationToken.None
                                                    , TaskContinuationOptions.ExecuteSynchronously
                                                    , TaskScheduler.Default);
                                        }
                                        , CancellationToken.None
                                        , TaskContinuationOptions.ExecuteSynchronously
                                        , TaskScheduler.Default).Unwrap();
                            }
                            // Only this last send gives back the whole batch to m_queueCount and
                            // resumes the loop, so nothing else is dispatched while the chain
                            // runs.
                            t.ContinueWith(
                                    task =>
                                    {
                                        return m_webSocket.SendAsync(EmptyArraySegment, WebSocketMessageType.Binary, true, CancellationToken.None)
                                            .ContinueWith(
                                                task2 =>
                                                {
                                                    Log.Core.TraceInformation("RpcWebSocketTransport.Dispatch - Out: 1 Ack ({0} of {0})", acksToSend);
                                                    if (Interlocked.Add(ref m_queueCount, -acksToSend) > 0 && !DequeueStreams())
                                                    {
                                                        Dispatch();
                                                    }
                                                }
                                                , CancellationToken.None
                                                , TaskContinuationOptions.ExecuteSynchronously
                                                , TaskScheduler.Default);
                                    }
                                    , CancellationToken.None
                                    , TaskContinuationOptions.ExecuteSynchronously
                                    , TaskScheduler.Default).Unwrap();
                        }
                    }
                }
                else if (m_webSocket != null && !DequeueStreams())
                {
                    // Avoid 'looping' with aborted dispatches - 
                    // if we couldn't do anything this time around, sleep for a millisecond to free our lock on the threadpool.
                    Thread.Sleep(1);
                    // When m_webSocket is null this branch is skipped, so the transport stops
                    // rescheduling itself.
                    m_sendQueueThreadPool.Enqueue(this);
                }
            }
            catch (Exception e)
            {
                // This catches only the synchronous part of Dispatch. Failures after m_webSocket
                // has been cleared are dropped without a log entry.
                if (m_webSocket != null)
                {
                    Log.Core.TraceError("RpcWebSocketTransport.Dispatch - Error: {0}", e);
                }
            }
        }

        /// <summary>
        /// Starts sending one queued stream and returns true if one was dequeued; the send's
        /// completion then decrements m_queueCount once and re-dispatches if work remains. Returns
        /// false when the queue is empty or dequeuing throws.
        /// </summary>
        [SuppressMessage("Microsoft.Maintainability", "CA1502:AvoidExcessiveComplexity")]
        private bool DequeueStreams()
        {
            try
            {
                SegmentedStream segmentedStream;
                if (m_sendQueue.TryDequeue(out segmentedStream))
                {
                    try
                    {
                        // A stream with no Next is a single segment and needs no chaining.
                        if (segmentedStream.Next == null)
                        {
                            SendStreamSegmentsAsync(segmentedStream)
                                .ContinueWith(
                                    task =>
                                    {
                                        try
                                        {
                                            // Bytes are counted and the segment is cleaned up
                                            // before Wait, so both happen even when the send
                                            // failed; Wait then rethrows the failure into the
                                            // catch.
                                            m_datagramHandler.AddBytesSent(segmentedStream.GetLength());
                                            segmentedStream.Cleanup();
                                            task.Wait();
                                        }
                                        catch (Exception e)
                                        {
                                            SendQueueWorkerCatch(e, segmentedStream);
                                        }
                                        finally
                                        {
                                            // The decrement sits in finally so the loop continues
                                            // whether the send succeeded or failed.
                                            if (Interlocked.Decrement(ref m_queueCount) > 0) { Dispatch(); }
                                        }
                                    }
                                    , CancellationToken.None
                                    , TaskContinuationOptions.ExecuteSynchronously
                                    , TaskScheduler.Default);
                        }
                        else
                        {
                            // For a chain of segments, the head's send is followed by one
                            // continuation for each later segment, so segments go out strictly in
                            // order.
                            var continuation = SendStreamSegmentsAsync(segmentedStream).ContinueWith(
                                   task =>
                                   {
                                       m_datagramHandler.AddBytesSent(segmentedStream.GetLength());
                                       segmentedStream.Cleanup();
                                       task.Wait();
                                   }
                                    , CancellationToken.None
                                    , TaskContinuationOptions.ExecuteSynchronously
                                    , TaskScheduler.Default);

                            var segment = segmentedStream.Next;
                            do
                            {
                                // A copy is taken because the lambda runs later, after segment has
                                // moved on to the next element.
                                var enqueueSegment = segment;
                                continuation = continuation.ContinueWith(
                                    task =>
                                    {
                                        // Waiting on the previous step first means that if one
                                        // segment fails, every later step rethrows and sends
                                        // nothing, and the failure reaches the final continuation.
                                        task.Wait();
                                        return SendStreamSegmentsAsync(enqueueSegment).ContinueWith(
                                            task2 =>
                                            {
                                                m_datagramHandler.AddBytesSent(enqueueSegment.GetLength());
                                                enqueueSegment.Cleanup();
                                                task2.Wait();
                                            }
                                            , CancellationToken.None
                                            , TaskContinuationOptions.ExecuteSynchronously
                                            , TaskScheduler.Default);
                                    }
                                    , CancellationToken.None
                                    , TaskContinuationOptions.ExecuteSynchronously
                                    , TaskScheduler.Default).Unwrap();

                                segment = segment.Next;
                            }
                            while (segment != null);

                            // The whole chain counts as one queue item, so m_queueCount drops by
                            // one here regardless of how many segments there were.
                            continuation.ContinueWith(
                                task =>
                                {
                                    try
                                    {
                                        task.Wait();
                                    }
                                    catch (Exception e)
                                    {
                                        // Errors are reported against the head stream, even when a
                                        // later segment failed.
                                        SendQueueWorkerCatch(e, segmentedStream);
                                    }
                                    finally
                                    {
                                        if (Interlocked.Decrement(ref m_queueCount) > 0) { Dispatch(); }
                                    }
                                }
                                , CancellationToken.None
                                , TaskContinuationOptions.ExecuteSynchronously
                                , TaskScheduler.Default);
                        }
                    }
                    catch (Exception e)
                    {
                        // A synchronous failure still consumes the queue item, so the count is
                        // released here and the method returns true.
                        SendQueueWorkerCatch(e, segmentedStream);
                        if (Interlocked.Decrement(ref m_queueCount) > 0) { Dispatch(); }
                    }
                    return true;
                }
            }
            catch (Exception e)
            {
                if (m_webSocket != null)
                {
                    Log.Core.TraceError("RpcWebSocketTransport.SendItems - Error: {0}", e);
                }
            }
            return false;
        }
    }
}
