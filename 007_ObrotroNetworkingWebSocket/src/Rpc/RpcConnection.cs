/*
 * Runs one RPC connection over a WebSocket transport. Outgoing requests, replies and byte blobs
 * are queued per connection, and a send worker scheduled on the owner's thread pool drains them in
 * batches. Incoming datagrams are acknowledged for flow control, routed through gateway headers,
 * and dispatched to service invokers, pending result handlers or byte streams. Outgoing calls
 * register a result handler under a message id in a table the owner shares with all its
 * connections, and the reply path removes the handler and completes it. When unacknowledged sends
 * pass the configured maximum, the worker pushes the queue counter billions below zero so no new
 * worker is scheduled until acks bring it back. Teardown clears the send queue reference, cancels
 * or faults this connection's calls, disposes service targets and closes the transport.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Runtime.CompilerServices;
using System.ServiceModel;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using System.Reflection;
using Obrotro.Networking.WebSocket.Core;
using Obrotro.Networking.WebSocket.Tracing;
using Obrotro.Diagnostics.Tracing;

namespace Obrotro.Networking.WebSocket.Rpc
{
    /// <summary>
    /// Implements IDatagramHandler, so the transport delivers received datagrams, sent-byte counts
    /// and disconnection here. Each instance belongs to one transport and is created by its
    /// RpcClient owner. It shares the owner's result handler table, proxy factories, thread pools,
    /// encoder and decoder with sibling connections.
    /// </summary>
    [SuppressMessage("Microsoft.Maintainability", "CA1506:AvoidExcessiveClassCoupling")]
    public sealed class RpcConnection : IDatagramHandler
    {
        #region Properties
        /// <summary>
        /// Timeout used by the public DisconnectAsync overloads that do not take one.
        /// </summary>
        public static TimeSpan DefaultDisconnectTimeout
        {
            get { return TimeSpan.FromSeconds(10d); }
        }

        public RpcClient Owner
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get { return m_owner; }
        }

        public bool IsClient
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get { return m_isClient; }
        }

        public string ConnectionId
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get { return m_connectionId; }
        }

        public bool IsClosedOrClosing
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get
            {
                // InternalDisconnectedAsync swaps m_sendQueue to null, so a null queue means
                // teardown has started even if a transport is still referenced.
                if (m_sendQueue == null)
                    return true;
                var webSocketTransport = m_webSocketTransport;
                return webSocketTransport == null || webSocketTransport.IsClosedOrClosing;
            }
        }

        public object Tag
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get { return m_tag; }
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            set { m_tag = value; }
        }

        /// <summary>
        /// Count of sent messages the peer has not acknowledged yet. It is only updated when
        /// m_maxPendingAcks is not negative, so virtual connections leave it at zero.
        /// </summary>
        public int PendingAcks
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get { return m_pendingAcks; }
        }

        /// <summary>
        /// Virtual connections skip closing, flow control and the owner's OnDisconnectedAsync in
        /// the teardown code below.
        /// </summary>
        public bool IsVirtual
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get
            {
                var webSocketTransport = m_webSocketTransport;
                return webSocketTransport != null && webSocketTransport.IsVirtual;
            }
        }

        /// <summary>
        /// Taken from the transport each time, so it reads null once the transport has been
        /// released.
        /// </summary>
        internal RpcConnection Gateway
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get { return m_webSocketTransport?.Gateway; }
        }

        /// <summary>
        /// Holds one slot per proxy factory of the owner. GetProxy reads the slot at the factory's
        /// ServiceIndex and falls back to the factory when the slot is null.
        /// </summary>
        public IReadOnlyList<object> Proxies
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get { return m_proxies; }
        }

        /// <summary>
        /// Lists the targets of this connection's service invokers. A target shared by several
        /// service ids appears once per id.
        /// </summary>
        public IEnumerable<object> Services
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get { return m_serviceInvokers.Select(i => i.Value.Target); }
        }
        #endregion

        #region Public methods
        /// <summary>
        /// Returns the cached proxy when the owner has a factory for serviceId and this
        /// connection's slot is already filled. Otherwise it delegates to the owner's factory for
        /// TContract and serviceId.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public TContract GetProxy<TContract>(string serviceId)
        {
            ProxyFactoryAndServiceIndex factoryAndIndex;
            if (m_owner.m_proxyFactories.TryGetValue(serviceId, out factoryAndIndex))
            {
                var proxy = m_proxies[factoryAndIndex.ServiceIndex];
                if (proxy != null)
                    return (TContract)proxy;
            }
            return m_owner.GetProxyFactory<TContract>(serviceId).GetProxy(this);
        }

        /// <summary>
        /// Same lookup as the serviceId overload, with the contract type's simple name
        /// (typeof(TContract).Name) as the key.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public TContract GetProxy<TContract>()
        {
            ProxyFactoryAndServiceIndex factoryAndIndex;
            if (m_owner.m_proxyFactories.TryGetValue(typeof(TContract).Name, out factoryAndIndex))
            {
                var proxy = m_proxies[factoryAndIndex.ServiceIndex];
                if (proxy != null)
                    return (TContract)proxy;
            }
            return m_owner.GetProxyFactory<TContract>().GetProxy(this);
        }

        /// <summary>
        /// Dynamic proxies are not read from m_proxies here; each call goes straight to the
        /// factory.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [SuppressMessage("Microsoft.Design", "CA1004:GenericMethodsShouldProvideTypeParameter")]
        public object GetDynamicProxy<TContract>(string serviceId)
        {
            return m_owner.GetProxyFactory<TContract>(serviceId).GetDynamicProxy(this);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [SuppressMessage("Microsoft.Design", "CA1004:GenericMethodsShouldProvideTypeParameter")]
        public object GetDynamicProxy<TContract>()
        {
            return m_owner.GetProxyFactory<TContract>().GetDynamicProxy(this);
        }

        /// <summary>
        /// The owner's result handler table is shared by all its connections, so calls are filtered
        /// to handlers that point at this connection. The query is lazy and reads the live
        /// concurrent dictionary only when enumerated.
        /// </summary>
        public IEnumerable<OutstandingCall> EnumerateCalls()
        {
            var resultHandlers = m_owner.m_resultHandlers;
            if (resultHandlers == null)
                return Enumerable.Empty<OutstandingCall>();
            return resultHandlers.Where(pair => pair.Value.Connection == this).Select(pair => new OutstandingCall(pair.Value));
        }

        /// <summary>
        /// Counts only handlers for which TrySetCanceled reports success. This loop does not remove
        /// them from the owner's table.
        /// </summary>
        public int CancelCalls()
        {
            var resultHandlers = m_owner.m_resultHandlers;
            if (resultHandlers == null)
                return 0;
            var cancelled = 0;
            foreach (var pair in resultHandlers)
            {
                if (pair.Value.Connection == this && pair.Value.TrySetCanceled())
                    cancelled++;
            }
            return cancelled;
        }

        [SuppressMessage("Microsoft.Reliability", "CA2000:Dispose objects before losing scope")]
        public unsafe void SendBytesOneWay(Action<Stream> fillInData)
        {
            // m_notifyAckedQueue exists only when the owner enabled bytes, so its presence is the
            // check that the RpcPlusBytes sub-protocol is active.
            if (m_notifyAckedQueue == null)
                throw new InvalidOperationException("RpcPlusBytes sub-protocol was not configured or negotiated.");
            SendStream sendStream = null;
            try
            {
                sendStream = new SendStream();
                var segments = sendStream.GetSegments();
                // fixed pins the segment's array so the transport can write the header through a
                // raw pointer.
                fixed (byte* buffer = &segments[0].Array[segments[0].Offset])
                {
                    sendStream.SetStartingPosition(m_webSocketTransport.InitForBlob(buffer));
                }
                fillInData(sendStream);
                sendStream.Seal();
                EnqueueWorkItem(new RpcWorkItem() { BytesStream = sendStream });
            }
            catch (Exception exception)
            {
                // On failure the pooled segments are released. If the failure came from teardown
                // nulling the transport or queue, ObjectDisposedException is thrown instead of the
                // original.
                if (sendStream != null)
                    sendStream.Cleanup();
                ThrowObjectDisposedExceptionIApplicable(exception);
                throw;
            }
        }

        [SuppressMessage("Microsoft.Reliability", "CA2000:Dispose objects before losing scope")]
        public unsafe Task SendBytesAsync(Action<Stream> fillInData)
        {
            if (m_notifyAckedQueue == null)
                throw new InvalidOperationException("RpcPlusBytes sub-protocol was not configured or negotiated.");
            SendStream sendStream = null;
            try
            {
                sendStream = new SendStream();
                var segments = sendStream.GetSegments();
                fixed (byte* buffer = &segments[0].Array[segments[0].Offset])
                {
                    sendStream.SetStartingPosition(m_webSocketTransport.InitForBlob(buffer));
                }
                // AckedTcs is set before the stream is queued because the worker may pick the
                // stream up at once.
                sendStream.AckedTcs = new TaskCompletionSource<object>();
                fillInData(sendStream);
                sendStream.Seal();
                EnqueueWorkItem(new RpcWorkItem() { BytesStream = sendStream });
                return sendStream.AckedTcs.Task;
            }
            catch (Exception exception)
            {
                if (sendStream != null)
                    sendStream.Cleanup();
                ThrowObjectDisposedExceptionIApplicable(exception);
                throw;
            }
        }

        [SuppressMessage("Microsoft.Reliability", "CA2002:DoNotLockOnObjectsWithWeakIdentity")]
        [SuppressMessage("Microsoft.Design", "CA1024:UsePropertiesWhereAppropriate")]
        public IReadOnlyList<IRpcBytesSourceStream> GetSourceStreams()
        {
            lock (m_connectionId)
            {
                return Array.AsReadOnly(m_sourceStreams ?? new RpcBytesSourceStream[0]);
            }
        }

        [SuppressMessage("Microsoft.Reliability", "CA2002:DoNotLockOnObjectsWithWeakIdentity")]
        public IRpcBytesSourceStream AddSourceStream(int id, Stream sourceStream, Action<IRpcBytesSourceStream> init = null)
        {
            if (m_notifyAckedQueue == null)
                throw new InvalidOperationException("RpcPlusBytes sub-protocol was not configured or negotiated.");
            lock (m_connectionId)
            {
                RpcBytesSourceStream rpcSourceStream;
                if (m_sourceStreams == null)
                {
                    // The id is narrowed to a byte, so only its low eight bits are stored on the
                    // stream.
                    rpcSourceStream = new RpcBytesSourceStream(this, (byte)id, sourceStream);
                    init?.Invoke(rpcSourceStream);
                    // Publishing a whole new array with Interlocked.Exchange lets
                    // GetNextSourceStream read m_sourceStreams without the lock and always see a
                    // complete array.
                    Interlocked.Exchange(ref m_sourceStreams, new[] { rpcSourceStream });
                }
                else
                {
                    var index = Array.FindLastIndex(m_sourceStreams, item => item.m_id == id);
                    if (index != -1)
                        throw new ArgumentException("id is currently in use", nameof(id));
                    rpcSourceStream = new RpcBytesSourceStream(this, (byte)id, sourceStream);
                    init?.Invoke(rpcSourceStream);
                    index = m_sourceStreams.Length;
                    var sourceStreams = new RpcBytesSourceStream[index + 1];
                    Array.Copy(m_sourceStreams, sourceStreams, index);
                    sourceStreams[index] = rpcSourceStream;
                    Interlocked.Exchange(ref m_sourceStreams, sourceStreams);
                }
                // An empty work item counts as a streaming request, which wakes the send worker so
                // it starts reading from the new stream.
                EnqueueWorkItem(new RpcWorkItem());
                return rpcSourceStream;
            }
        }

        [SuppressMessage("Microsoft.Reliability", "CA2002:DoNotLockOnObjectsWithWeakIdentity")]
        public IRpcBytesSourceStream TryRemoveSourceStream(int id)
        {
            if (m_notifyAckedQueue == null)
                throw new InvalidOperationException("RpcPlusBytes sub-protocol was not configured or negotiated.");
            lock (m_connectionId)
            {
                if (m_sourceStreams == null)
                    return null;
                var index = Array.FindIndex(m_sourceStreams, item => item.m_id == id);
                if (index == -1)
                    return null;
                var removed = m_sourceStreams[index];
                if (m_sourceStreams.Length == 1)
                    Interlocked.Exchange(ref m_sourceStreams, null);
                else
                {
                    // Copies the entries before index, then skips index and shifts the rest down
                    // by one.
                    var sourceStreams = new RpcBytesSourceStream[m_sourceStreams.Length - 1];
                    var i = 0;
                    for (; i < index; i++)
                        sourceStreams[i] = m_sourceStreams[i];
                    for (i++; i < m_sourceStreams.Length; i++)
                        sourceStreams[i - 1] = m_sourceStreams[i];
                    Interlocked.Exchange(ref m_sourceStreams, sourceStreams);
                }
                return removed;
            }
        }

        [SuppressMessage("Microsoft.Design", "CA1024:UsePropertiesWhereAppropriate")]
        public IReadOnlyList<IRpcBytesTargetStream> GetTargetStreams()
        {
            try
            {
                lock (m_sendQueue)
                {
                    return Array.AsReadOnly(m_targetStreams ?? new RpcBytesTargetStream[0]);
                }
            }
            catch (Exception exception)
            {
                ThrowObjectDisposedExceptionIApplicable(exception);
                throw;
            }
        }

        /// <summary>
        /// A target stream's slot index is its id: incoming chunks carry it as the second short,
        /// and DispatchDatagram indexes m_targetStreams with it. Freed slots are reused before the
        /// array grows, so [a, null, c] gives the new stream id 1.
        /// </summary>
        public IRpcBytesTargetStream AddTargetStream(Stream targetStream)
        {
            if (m_notifyAckedQueue == null)
                throw new InvalidOperationException("RpcPlusBytes sub-protocol was not configured or negotiated.");
            try
            {
                lock (m_sendQueue)
                {
                    RpcBytesTargetStream rpcTargetStream;
                    if (m_targetStreams == null)
                    {
                        rpcTargetStream = new RpcBytesTargetStream(this, 0, targetStream);
                        Interlocked.Exchange(ref m_targetStreams, new[] { rpcTargetStream });
                        return rpcTargetStream;
                    }
                    var index = Array.FindIndex(m_targetStreams, t => t == null);
                    if (index == -1)
                    {
                        index = m_targetStreams.Length;
                        rpcTargetStream = new RpcBytesTargetStream(this, (byte)index, targetStream);
                        var targetStreams = new RpcBytesTargetStream[index + 1];
                        Array.Copy(m_targetStreams, targetStreams, index);
                        targetStreams[index] = rpcTargetStream;
                        Interlocked.Exchange(ref m_targetStreams, targetStreams);
                        return rpcTargetStream;
                    }
                    rpcTargetStream = new RpcBytesTargetStream(this, (byte)index, targetStream);
                    Interlocked.Exchange(ref m_targetStreams[index], rpcTargetStream);
                    return rpcTargetStream;
                }
            }
            catch (Exception exception)
            {
                ThrowObjectDisposedExceptionIApplicable(exception);
                throw;
            }
        }

        public IRpcBytesTargetStream TryRemoveTargetStream(int id)
        {
            if (m_notifyAckedQueue == null)
                throw new InvalidOperationException("RpcPlusBytes sub-protocol was not configured or negotiated.");
            try
            {
                lock (m_sendQueue)
                {
                    if (m_targetStreams == null)
                        return null;
                    // Ids at or beyond the array length are unknown and give null.
                    if (id >= m_targetStreams.Length)
                        return null;
                    // The slot is cleared first, then trailing empty slots are trimmed. Removing
                    // id 2 from [a, null, c] leaves [a], and removing the last live stream leaves
                    // null. Middle slots stay null so other ids keep their indexes.
                    var removed = Interlocked.Exchange(ref m_targetStreams[id], null);
                    var length = Array.FindLastIndex(m_targetStreams, t => t != null) + 1;
                    if (length < m_targetStreams.Length)
                    {
                        if (length == 0)
                            Interlocked.Exchange(ref m_targetStreams, null);
                        else
                        {
                            var targetStreams = new RpcBytesTargetStream[length];
                            Array.Copy(m_targetStreams, targetStreams, length);
                            Interlocked.Exchange(ref m_targetStreams, targetStreams);
                        }
                    }
                    return removed;
                }
            }
            catch (Exception exception)
            {
                ThrowObjectDisposedExceptionIApplicable(exception);
                throw;
            }
        }

        /// <summary>
        /// Closes with LocalClose and DefaultDisconnectTimeout, which is ten seconds.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public Task<bool> DisconnectAsync(string statusDescription = null)
        {
            return DisconnectAsync(DisconnectedReason.LocalClose, DefaultDisconnectTimeout, statusDescription);
        }
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public Task<bool> DisconnectAsync(TimeSpan timeout, string statusDescription = null)
        {
            return DisconnectAsync(DisconnectedReason.LocalClose, timeout, statusDescription);
        }
        #endregion

        #region Internal methods
        /// <summary>
        /// Returns false when there was never a transport, or when another caller already took or
        /// closed it. Returns true after a close completes. Virtual connections keep their
        /// transport and report true without closing anything.
        /// </summary>
        internal async Task<bool> DisconnectAsync(DisconnectedReason reason, TimeSpan timeout, string statusDescription = null)
        {
            if (m_webSocketTransport == null) // If we are calling Disconnect without ever calling connect (Client-Side).  Do nothing.
                return false;
            if (m_webSocketTransport.IsVirtual) // Do nothing for this one.
                return true;
            // Taking the transport with Interlocked.Exchange means only one concurrent caller gets
            // to close it.
            var webSocketTransport = Interlocked.Exchange(ref m_webSocketTransport, null);
            if (webSocketTransport == null || webSocketTransport.IsClosedOrClosing)
                return false;
            await webSocketTransport.CloseAsync(reason, timeout, statusDescription).ConfigureAwait(false);
            return true;
        }
        /// <summary>
        /// Teardown clears m_sendQueue and m_webSocketTransport, so code racing with a disconnect
        /// hits null references or a lock on null. This maps those cases to
        /// ObjectDisposedException. In every other case it returns, and the caller rethrows the
        /// original exception.
        /// </summary>
        private void ThrowObjectDisposedExceptionIApplicable(Exception exception)
        {
            if (exception is NullReferenceException || exception is ArgumentNullException)
            {
                if (m_sendQueue == null || m_webSocketTransport == null)
                    throw new ObjectDisposedException(ToString(), "Disconnected");
            }
        }

        /// <summary>
        /// Offset added to m_queueCount by the non-bytes worker and by RpcOpenFlowControl. It is
        /// large enough that a count carrying a negative offset stays far below any real number of
        /// queued items.
        /// </summary>
        private const int OneB = 1000000000;

        /// <summary>
        /// Two billion, which still fits in an int (maximum about 2.147 billion). Closing flow
        /// control subtracts it, and the bytes path adds it back in one step when reopening.
        /// </summary>
        private const int TwoB = OneB * 2;

        /// <summary>
        /// Synchronous call. It registers a ResultHandler under a new message id, queues it, and
        /// blocks for up to sendTimeout. The result is cast to TResult and a stored exception is
        /// rethrown. A timeout removes the handler and throws TimeoutException.
        /// </summary>
        internal TResult Send<TResult>(TimeSpan sendTimeout, string serviceId, string operationId, object[] args)
        {
            // Message ids come from a counter on the owner, so they are unique across the owner's
            // shared result handler table.
            var messageId = Interlocked.Increment(ref m_owner.m_messageId).ToString(CultureInfo.InvariantCulture);
            try
            {
                var resultHandler = new ResultHandler(new RpcItem()
                                                                {
                                                                    ServiceId = serviceId,
                                                                    MessageId = messageId,
                                                                    OperationId = operationId,
                                                                    Args = args,
                                                                    Headers = RpcRequestContext.Get()?.OutboundHeaders
                                                                }, this);
                // The caller's outbound headers are attached once, then the context is cleared so
                // they are not attached to a later call.
                RpcRequestContext.Clear();
                // The lock is taken before queuing. Monitor.Wait releases it while waiting, and
                // any Pulse on resultHandler from another thread needs this same lock, so it
                // cannot happen before the wait starts.
                lock (resultHandler)
                {
                    m_owner.m_resultHandlers.TryAdd(messageId, resultHandler);
                    EnqueueWorkItem(resultHandler);
                    try
                    {
                        if (Monitor.Wait(resultHandler, sendTimeout))
                        {
                            if (resultHandler.Exception == null)
                                return (TResult)resultHandler.Result;
                            throw resultHandler.Exception;
                        }
                    }
                    catch
                    {
                        // Any exception, including the rethrown call fault, removes the handler
                        // from the shared table before it propagates.
                        m_owner.m_resultHandlers.TryRemove(messageId, out _);
                        throw;
                    }
                }
                m_owner.m_resultHandlers.TryRemove(messageId, out _);
            }
            catch (Exception exception)
            {
                ThrowObjectDisposedExceptionIApplicable(exception);
                throw;
            }
            throw new TimeoutException(string.Format(CultureInfo.InvariantCulture, "RpcConnection.Send - [MessageId={0}, ServiceId=\"{1}\", OperationId=\"{2}\"] Timed out!", messageId, serviceId, operationId));
        }

        /// <summary>
        /// Non-blocking call that returns the handler's Tcs task. The reply path or
        /// TimeoutAsyncCall completes the task; TimeoutAsyncCall is scheduled sendTimeout after
        /// queuing, and the scheduled item is stored on the handler.
        /// </summary>
        internal Task<TResult> SendAsync<TResult>(TimeSpan sendTimeout, string serviceId, string operationId, object[] args)
        {
            try
            {
                var messageId = Interlocked.Increment(ref m_owner.m_messageId).ToString(CultureInfo.InvariantCulture);
                var asyncResultHandler = new AsyncResultHandler<TResult>(new RpcItem()
                                                                                               {
                                                                                                   ServiceId = serviceId,
                                                                                                   MessageId = messageId,
                                                                                                   OperationId = operationId,
                                                                                                   Args = args,
                                                                                                   Headers = RpcRequestContext.Get()?.OutboundHeaders
                                                                                               }, this);
                RpcRequestContext.Clear();
                m_owner.m_resultHandlers.TryAdd(messageId, asyncResultHandler);
                EnqueueWorkItem(asyncResultHandler);
                asyncResultHandler.WorkItem = StaticThreadPoolDeferredScheduler.Instance.ScheduleIn(sendTimeout, new WaitCallback(TimeoutAsyncCall), asyncResultHandler);
                return asyncResultHandler.Tcs.Task;
            }
            catch (Exception exception)
            {
                ThrowObjectDisposedExceptionIApplicable(exception);
                throw;
            }
        }

        /// <summary>
        /// APM form, where the proxy passes callback and state as the last two arguments. For
        /// example, args [x, y, callback, state] gives that state and callback and newArgs [x, y].
        /// Without a callback a plain AsyncResultHandler is used, and the returned task doubles as
        /// the IAsyncResult.
        /// </summary>
        internal IAsyncResult BeginSend<TResult>(TimeSpan sendTimeout, string serviceId, string operationId, object[] args)
        {
            try
            {
                var length = args.Length;
                var state = args[--length];
                AsyncCallback callback = (AsyncCallback)args[--length];
                var newArgs = new object[length];
                while (--length >= 0)
                    newArgs[length] = args[length];
                var messageId = Interlocked.Increment(ref m_owner.m_messageId).ToString(CultureInfo.InvariantCulture);
                var rpcItem = new RpcItem()
                                                                   {
                                                                       ServiceId = serviceId,
                                                                       MessageId = messageId,
                                                                       OperationId = operationId,
                                                                       Args = newArgs,
                                                                       Headers = RpcRequestContext.Get()?.OutboundHeaders
                                                                   };
                AsyncResultHandler<TResult> asyncResultHandler = callback == null ? new AsyncResultHandler<TResult>(rpcItem, this, state) : new ApmResultHandler<TResult>(rpcItem, this, callback, state);
                RpcRequestContext.Clear();
                m_owner.m_resultHandlers.TryAdd(messageId, asyncResultHandler);
                EnqueueWorkItem(asyncResultHandler);
                asyncResultHandler.WorkItem = StaticThreadPoolDeferredScheduler.Instance.ScheduleIn(sendTimeout, new WaitCallback(TimeoutAsyncCall), asyncResultHandler);
                return asyncResultHandler.Tcs.Task;
            }
            catch (Exception exception)
            {
                ThrowObjectDisposedExceptionIApplicable(exception);
                throw;
            }
        }

        /// <summary>
        /// Runs on the deferred scheduler after sendTimeout and faults the handler with a
        /// TimeoutException naming the call. The reply item is null because no reply arrived.
        /// Errors are only logged, since no caller waits on this thread.
        /// </summary>
        private void TimeoutAsyncCall(object state)
        {
            try
            {
                ResultHandlerBase resultHandler = (ResultHandlerBase)state;
                var message = string.Format(CultureInfo.InvariantCulture, "RpcConnection.TimeoutAsyncCall - [MessageId={0}, ServiceId=\"{1}\", OperationId=\"{2}\"] Timed out!", resultHandler.Request.MessageId, resultHandler.Request.ServiceId, resultHandler.Request.OperationId);
                resultHandler.TrySetException(null, new TimeoutException(message));
            }
            catch (Exception exception)
            {
                Log.Rpc.TraceError("RpcConnection.TimeoutAsyncCall - Error: {0}", exception);
            }
        }

        /// <summary>
        /// Queues a bare ResultHandlerBase that is never added to the result handler table, so no
        /// reply is matched and no timeout is scheduled.
        /// </summary>
        internal void SendOneWay(string serviceId, string operationId, object[] args)
        {
            try
            {
                var messageId = Interlocked.Increment(ref m_owner.m_messageId).ToString(CultureInfo.InvariantCulture);
                EnqueueWorkItem(new ResultHandlerBase(new RpcItem()
                                                                   {
                                                                       ServiceId = serviceId,
                                                                       MessageId = messageId,
                                                                       OperationId = operationId,
                                                                       Args = args,
                                                                       Headers = RpcRequestContext.Get()?.OutboundHeaders
                                                                   }));
                RpcRequestContext.Clear();
            }
            catch (Exception exception)
            {
                ThrowObjectDisposedExceptionIApplicable(exception);
                throw;
            }
        }

        /// <summary>
        /// m_queueCount counts queued work, and only the increment from 0 to 1 schedules the send
        /// worker. While flow control is closed the count sits billions below zero, so increments
        /// never reach 1 and items just wait. After disconnect m_sendQueue is null, and the
        /// resulting NullReferenceException is mapped by callers to ObjectDisposedException.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        internal void EnqueueWorkItem(RpcWorkItem rpcWorkItem)
        {
            m_sendQueue.Enqueue(rpcWorkItem);
            if (Interlocked.Increment(ref m_queueCount) == 1)
                m_owner.m_sendQueueThreadPool.Enqueue(m_sendWorkItem);
        }

        /// <summary>
        /// Tears the connection down once: the first caller to swap m_sendQueue to null continues,
        /// and later callers return at once. Outstanding calls are cancelled after a clean
        /// disconnect, or faulted with RpcDisconnectedException when an exception caused it.
        /// </summary>
        internal async Task InternalDisconnectedAsync(DisconnectedReason reason, Exception exceptionCaught)
        {
            if (exceptionCaught == null)
                Log.Rpc.TraceEntry("RpcConnection.InternalDisconnectedAsync - Reason: {0}", reason);
            else
                Log.Rpc.TraceEntry("RpcConnection.InternalDisconnectedAsync - Reason: {0}, Caused by: {1}", reason, exceptionCaught.GetBaseException().Message);
            try
            {
                var sendQueue = m_sendQueue != null ? Interlocked.Exchange(ref m_sendQueue, null) : null;
                if (sendQueue == null)
                    return;
                RpcDisconnectedException disconnectedException = null;
                // When the owner itself is stopping, this connection leaves the shared result
                // handlers alone.
                var resultHandlers = reason != DisconnectedReason.OwnerStop ? m_owner.m_resultHandlers : null;
                if (resultHandlers != null)
                {
                    if (exceptionCaught == null)
                        CancellAllCalls(resultHandlers);
                    else
                    {
                        disconnectedException = new RpcDisconnectedException("Disconnected.", reason, exceptionCaught);
                        FaultAllCalls(resultHandlers, disconnectedException);
                    }
                }
                // Targets flagged DisposeTarget are disposed one by one, and a failing Dispose is
                // logged while the rest still run. Nulling m_serviceInvokers afterwards also makes
                // DatagramReceived treat later null reference errors as teardown.
                try
                {
                    if (m_serviceInvokers != null)
                    {
                        foreach (var serviceInvoker in m_serviceInvokers.Values)
                        {
                            if (serviceInvoker.DisposeTarget)
                            {
                                var disposable = serviceInvoker.Target as IDisposable;
                                if (disposable != null)
                                {
                                    try
                                    {
                                        disposable.Dispose();
                                    }
                                    catch (Exception exception)
                                    {
                                        Log.Rpc.TraceError("RpcConnection.InternalDisconnectedAsync - Disposing ServiceId: \"{0}\", Type: \"{1}\" failed.  Error: {2}", serviceInvoker.RpcService.ServiceId, serviceInvoker.Target.GetType().FullName, exception);
                                    }
                                }
                            }
                        }
                        m_serviceInvokers = null;
                    }
                }
                catch (Exception exception)
                {
                    Log.Rpc.TraceError("RpcConnection.InternalDisconnectedAsync - Error disposing service invokers: {0}", exception);
                }
                // Virtual connections keep their transport and skip the owner's
                // OnDisconnectedAsync. For real connections the transport is swapped out first, so
                // it is closed only once even if DisconnectAsync runs concurrently.
                var isVirtual = false;
                var webSocketTransport = m_webSocketTransport;
                if (webSocketTransport != null)
                {
                    isVirtual = webSocketTransport.IsVirtual;
                    if (!isVirtual)
                    {
                        webSocketTransport = Interlocked.Exchange(ref m_webSocketTransport, null);
                        if (webSocketTransport != null)
                        {
                            try
                            {
                                await webSocketTransport.CloseAsync(reason, null).ConfigureAwait(false);
                            }
                            catch (Exception exception)
                            {
                                Log.Rpc.TraceError("RpcConnection.InternalDisconnectedAsync - WebSocketTransport.CloseAsync failed. Error: {0}", exception);
                            }
                        }
                    }
                }
                if (!isVirtual)
                {
                    try
                    {
                        await m_owner.OnDisconnectedAsync(this, reason, exceptionCaught).ConfigureAwait(false);
                    }
                    catch (Exception exception)
                    {
                        Log.Rpc.TraceError("RpcConnection.Disconnected - OnDisconnected failed. Error: {0}", exception);
                    }
                }
                // The cancel or fault pass runs a second time after the transport closed and the
                // owner was notified. This covers handlers for this connection that were still
                // registered during those awaits.
                if (resultHandlers != null)
                {
                    if (disconnectedException == null)
                    {
                        CancellAllCalls(resultHandlers);
                        return;
                    }
                    FaultAllCalls(resultHandlers, disconnectedException);
                }
            }
            finally
            {
                Log.Rpc.TraceExit("RpcConnection.InternalDisconnectedAsync");
            }
        }

        /// <summary>
        /// Client-side connect notice. Service targets implementing IRpcClientService get
        /// Connected, and so does the bytes receiver if it implements IRpcClientBytesService. Each
        /// failure is logged and does not stop the others.
        /// </summary>
        internal void OnConnected(RpcClientConnectedEventArgs eventArgs)
        {
            try
            {
                if (m_serviceInvokers != null)
                {
                    foreach (var serviceInvoker in m_serviceInvokers.Values)
                    {
                        var clientService = serviceInvoker.Target as IRpcClientService;
                        if (clientService != null)
                        {
                            try
                            {
                                clientService.Connected(serviceInvoker.RpcService, eventArgs);
                            }
                            catch (Exception exception)
                            {
                                Log.Rpc.TraceError("RpcConnection.OnConnected - Error: {0}", exception);
                            }
                        }
                    }
                }
                if (m_bytesReceiver != null)
                {
                    var clientBytesService = m_bytesReceiver as IRpcClientBytesService;
                    if (clientBytesService != null)
                    {
                        try
                        {
                            clientBytesService.Connected(eventArgs);
                        }
                        catch (Exception exception)
                        {
                            Log.Rpc.TraceError("RpcConnection.OnConnected - Error: {0}", exception);
                        }
                    }
                }
            }
            catch (Exception exception)
            {
                Log.Rpc.TraceError("RpcConnection.OnConnected - Error: {0}", exception);
            }
        }

        /// <summary>
        /// Server-side counterpart of OnConnected. It notifies IRpcServerService targets and an
        /// IRpcServerBytesService receiver with the server event args.
        /// </summary>
        internal void OnConnecting(RpcServerConnectedEventArgs eventArgs)
        {
            try
            {
                if (m_serviceInvokers != null)
                {
                    foreach (var serviceInvoker in m_serviceInvokers.Values)
                    {
                        var serverService = serviceInvoker.Target as IRpcServerService;
                        if (serverService != null)
                        {
                            try
                            {
                                serverService.Connected(serviceInvoker.RpcService, eventArgs);
                            }
                            catch (Exception exception)
                            {
                                Log.Rpc.TraceError("RpcConnection.OnConnected - Error: {0}", exception);
                            }
                        }
                    }
                }
                if (m_bytesReceiver != null)
                {
                    var serverBytesService = m_bytesReceiver as IRpcServerBytesService;
                    if (serverBytesService != null)
                    {
                        try
                        {
                            serverBytesService.Connected(eventArgs);
                        }
                        catch (Exception exception)
                        {
                            Log.Rpc.TraceError("RpcConnection.OnConnected - Error: {0}", exception);
                        }
                    }
                }
            }
            catch (Exception exception)
            {
                Log.Rpc.TraceError("RpcConnection.OnConnected - Error: {0}", exception);
            }
        }
        #endregion

        #region Private methods
        /// <summary>
        /// Send worker used when bytes are not enabled. It drains up to maxBatchSize replies and
        /// requests into one RpcPacket, encodes it, and hands it to the transport. It then uses
        /// m_queueCount to decide whether to reschedule itself, counting one pending ack per packet
        /// and closing flow control past the limit.
        /// </summary>
        [SuppressMessage("Microsoft.Reliability", "CA2000:Dispose objects before losing scope")]
        [SuppressMessage("Microsoft.Performance", "CA1809:AvoidExcessiveLocals")]
        [SuppressMessage("Microsoft.Maintainability", "CA1505:AvoidUnmaintainableCode")]
        [SuppressMessage("Microsoft.Usage", "CA2219:DoNotRaiseExceptionsInExceptionClauses")]
        [SuppressMessage("Microsoft.Maintainability", "CA1506:AvoidExcessiveClassCoupling")]
        [SuppressMessage("Microsoft.Maintainability", "CA1502:AvoidExcessiveComplexity")]
        private void RpcSendWorker()
        {
            List<RpcItem> rpcItems = null;
            SendStream sendStream = null;
            try
            {
                var requests = 0;
                var replies = 0;
                RpcWorkItem workItem;
                var maxBatchSize = m_owner.m_options.m_maxBatchSize;
                if (m_sendQueue.TryDequeue(out workItem))
                {
                    // The current queue count is only a capacity hint; more items may arrive while
                    // draining.
                    rpcItems = new List<RpcItem>(m_sendQueue.Count);
                    do
                    {
                        // A work item with Reply set answers a peer request and also still holds
                        // that request, so Reply is checked first. DispatchTime records how long
                        // the reply took from request arrival to being batched here.
                        if (workItem.Reply != null)
                        {
                            replies++;
                            rpcItems.Add(workItem.Reply);
                            workItem.Reply.DispatchTime = workItem.ReplyStopwatch.Elapsed;
                        }
                        else if (workItem.Request != null)
                        {
                            requests++;
                            rpcItems.Add(workItem.Request);
                            // SendTime is the elapsed time on the call's SendStopwatch when the
                            // request is batched, used later in the round-trip breakdown.
                            workItem.SendTime = workItem.SendStopwatch.Elapsed;
                        }
                        if (rpcItems.Count >= maxBatchSize)
                            break;
                    } while (m_sendQueue.TryDequeue(out workItem));
                }
                else
                {
                    // The counter said work was pending but nothing could be dequeued. While the
                    // transport is alive, the worker pauses a millisecond and requeues itself
                    // instead of dropping the count.
                    if (m_webSocketTransport != null)
                    {
                        Thread.Sleep(1);
                        m_owner.m_sendQueueThreadPool.Enqueue(m_sendWorkItem);
                    }
                    return;
                }
                var itemCount = rpcItems.Count;
                sendStream = new SendStream();
                var rpcPacket = new RpcPacket() { Items = rpcItems };
                try
                {
                    m_owner.m_encoder.Encode(sendStream, rpcPacket);
                }
                catch (Exception exception)
                {
                    // Encoding the whole batch failed. The partial stream is discarded, and
                    // HandleEncodeException re-encodes the items one by one into a fresh stream,
                    // faulting failed requests and replacing failed replies with an RpcFault.
                    sendStream.Cleanup();
                    sendStream = new SendStream();
                    HandleEncodeException(sendStream, rpcPacket, exception);
                    // Nothing could be encoded, so the stream is dropped, the dequeued items are
                    // released from the counter, and the worker reschedules if more work arrived.
                    if (rpcPacket.Items == null)
                    {
                        sendStream.Cleanup();
                        if (Interlocked.Add(ref m_queueCount, -itemCount) > 0)
                            m_owner.m_sendQueueThreadPool.Enqueue(m_sendWorkItem);
                        return;
                    }
                }
                sendStream.Seal();
                // With flow control on, each packet adds one pending ack. When m_maxPendingAcks is
                // negative, pendingAcks is -1; for the -1 used by virtual connections it is never
                // greater, so the close branch is skipped.
                var pendingAcks = m_maxPendingAcks >= 0 ? Interlocked.Increment(ref m_pendingAcks) : -1;
                // Closing flow control: subtracting TwoB keeps later EnqueueWorkItem increments
                // far below 1, so no worker starts. The packet is still sent, then OneB minus the
                // items just sent is added back, and the peer's reopening ack adds the other OneB
                // in RpcOpenFlowControl. Whichever of the two lands last restores the real count
                // and schedules the worker if work waits.
                if (pendingAcks > m_maxPendingAcks)
                {
                    Interlocked.Add(ref m_queueCount, -TwoB);
                    m_webSocketTransport.EnqueueStream(sendStream);
                    var sb = ThreadStaticStringBuilder.Acquire("RpcConnection.RpcSendWorker - Out: ", 512);
                    PrettyPrintRequestsAndReplies(sb, requests, replies, sendStream.Length, pendingAcks);
                    // Logs the items still queued. Example: 5 queued, 3 sent, no ack yet gives a
                    // counter of 5 - 2B, so 5 - 2B + 1B - 3 is negative and adding OneB gives 2.
                    // If the ack already arrived, the first sum is already 2.
                    var remaining = m_queueCount + OneB - itemCount;
                    if (remaining < 0)
                        remaining += OneB;
                    sb.Append("  Close (with ").Append(remaining.ToString(CultureInfo.InvariantCulture)).Append(')');
                    Log.Rpc.TraceVerbose(ThreadStaticStringBuilder.ReleaseToString(sb));
                    if (Interlocked.Add(ref m_queueCount, OneB - itemCount) > 0)
                        m_owner.m_sendQueueThreadPool.Enqueue(m_sendWorkItem);
                }
                else
                {
                    // Open path: the sent items are released from the counter, and the worker runs
                    // again if more work arrived meanwhile.
                    m_webSocketTransport.EnqueueStream(sendStream);
                    var sb = ThreadStaticStringBuilder.Acquire("RpcConnection.RpcSendWorker - Out: ", 512);
                    PrettyPrintRequestsAndReplies(sb, requests, replies, sendStream.Length, pendingAcks);
                    Log.Rpc.TraceVerbose(ThreadStaticStringBuilder.ReleaseToString(sb));
                    if (Interlocked.Add(ref m_queueCount, -itemCount) > 0)
                        m_owner.m_sendQueueThreadPool.Enqueue(m_sendWorkItem);
                }
            }
            catch (Exception exception)
            {
                // Fatal path. Segments are released, and the error becomes a
                // CommunicationException if teardown has begun. Requests in the batch are removed
                // from the result table and faulted. If the connection is still up, the owner is
                // restarted on a pool thread.
                try
                {
                    try
                    {
                        if (sendStream != null)
                            sendStream.Cleanup();
                        if (m_sendQueue == null || m_webSocketTransport == null)
                            exception = new CommunicationException("The remote endpoint has closed the connection.");
                        else
                        {
                            try
                            {
                                Log.Rpc.TraceError("RpcConnection.RpcSendWorker - Error: {0}", exception);
                            }
                            catch
                            {
                            }
                        }
                        var resultHandlers = m_owner.m_resultHandlers;
                        if (resultHandlers != null)
                        {
                            // Reply item passed to TrySetException with the error, since no real
                            // reply exists.
                            var reply = new RpcItem() { ItemType = RpcItemType.Reply };
                            if (rpcItems != null)
                            {
                                foreach (var rpcItem in rpcItems)
                                {
                                    ResultHandlerBase resultHandler;
                                    if (rpcItem.ItemType == RpcItemType.Request && resultHandlers.TryRemove(rpcItem.MessageId, out resultHandler))
                                        resultHandler.TrySetException(reply, exception);
                                }
                            }
                        }
                    }
                    catch (Exception innerException)
                    {
                        Log.Rpc.TraceError("RpcConnection.RpcSendWorker - Error: {0}", innerException);
                    }
                }
                finally
                {
                    if (m_sendQueue != null && m_webSocketTransport != null)
                    {
                        try
                        {
                            Log.Rpc.TraceWarning("RpcConnection.RpcSendWorker - Restarting owner to recover from a fatal condition...");
                        }
                        catch
                        {
                        }
                        ThreadPool.UnsafeQueueUserWorkItem(new WaitCallback(RestartOwner), null);
                    }
                }
            }
        }

        [SuppressMessage("Microsoft.Reliability", "CA2000:Dispose objects before losing scope")]
        [SuppressMessage("Microsoft.Performance", "CA1809:AvoidExcessiveLocals")]
        [SuppressMessage("Microsoft.Maintainability", "CA1505:AvoidUnmaintainableCode")]
        [SuppressMessage("Microsoft.Usage", "CA2219:DoNotRaiseExceptionsInExceptionClauses")]
        [SuppressMessage("Microsoft.Maintainability", "CA1506:AvoidExcessiveClassCoupling")]
        [SuppressMessage("Microsoft.Maintainability", "CA1502:AvoidExcessiveComplexity")]
        private unsafe void RpcPlusBytesSendWorker(SegmentedStream state)
        {
            int itemCount;
            List<RpcItem> rpcItems = null;
            SegmentedStream sendStream = null;
            try
            {
                var requests = 0;
                var replies = 0;
                RpcWorkItem workItem;
                var maxBatchSize = m_owner.m_options.m_maxBatchSize;
                int ackCount;
                SegmentedStream bytesHead = null;
                StringBuilder sb;
                int pendingAcks;
                bool lockTaken;
                if (state == null)
                {
                    rpcItems = new List<RpcItem>(m_sendQueue.Count);
                    SegmentedStream bytesTail = null;
                    var bytesCount = 0;
                    var streamingRequests = 0;
                    // Work items with no reply, request or blob are streaming requests that only
                    // wake the worker for source streams; they are counted, not sent.
                    while (m_sendQueue.TryDequeue(out workItem))
                    {
                        if (workItem.Reply != null)
                        {
                            replies++;
                            rpcItems.Add(workItem.Reply);
                            workItem.Reply.DispatchTime = workItem.ReplyStopwatch.Elapsed;
                            // RPC items and blobs are counted separately, and the drain stops when
                            // either count reaches maxBatchSize.
                            if (rpcItems.Count == maxBatchSize)
                                break;
                        }
                        else if (workItem.Request != null)
                        {
                            requests++;
                            rpcItems.Add(workItem.Request);
                            workItem.SendTime = workItem.SendStopwatch.Elapsed;
                            if (rpcItems.Count == maxBatchSize)
                                break;
                        }
                        else if (workItem.BytesStream != null)
                        {
                            // Blob streams are chained through Next in queue order, and bytesTail
                            // tracks the end of the chain for appending.
                            if (bytesHead == null)
                                bytesTail = bytesHead = workItem.BytesStream;
                            else
                            {
                                bytesTail.Next = workItem.BytesStream;
                                bytesTail = bytesTail.Next;
                            }
                            bytesCount++;
                            if (bytesCount == maxBatchSize)
                                break;
                        }
                        else
                            streamingRequests++;
                    }
                    itemCount = rpcItems.Count;
                    if (itemCount > 0)
                    {
                        var rpcPacket = new RpcPacket() { Items = rpcItems };
                        // Pending streaming requests add one chunk from the next source stream to
                        // the end of the chain. The chunk is counted in bytesCount, which is later
                        // added to itemCount, so one is subtracted here to keep itemCount equal to
                        // the work items dequeued.
                        if (streamingRequests > 0)
                        {
                            var sourceStream = GetNextSourceStream();
                            if (sourceStream != null)
                            {
                                if (bytesHead == null)
                                {
                                    bytesHead = sourceStream;
                                    bytesTail = sourceStream;
                                }
                                else
                                    bytesTail.Next = sourceStream;
                                bytesCount++;
                                itemCount += streamingRequests - 1;
                            }
                            else
                                itemCount += streamingRequests;
                        }
                        var rpcStream = new SendStream();
                        sendStream = rpcStream;
                        var segments = rpcStream.GetSegments();
                        fixed (byte* buffer = &segments[0].Array[segments[0].Offset])
                        {
                            // The RPC packet stream gets its transport header first, and the blob
                            // chain hangs off its Next, so the packet heads the send.
                            rpcStream.SetStartingPosition(m_webSocketTransport.InitForRpcPacket(buffer));
                        }
                        if (bytesHead != null)
                        {
                            itemCount += bytesCount;
                            rpcStream.Next = bytesHead;
                        }
                        // One ack is expected per message: each blob or chunk, plus the packet
                        // itself.
                        ackCount = bytesCount + 1;
                        try
                        {
                            m_owner.m_encoder.Encode(rpcStream, rpcPacket);
                        }
                        catch (Exception exception)
                        {
                            rpcStream.Cleanup();
                            rpcStream = new SendStream();
                            sendStream = rpcStream;
                            segments = rpcStream.GetSegments();
                            fixed (byte* buffer = &segments[0].Array[segments[0].Offset])
                            {
                                rpcStream.SetStartingPosition(m_webSocketTransport.InitForRpcPacket(buffer));
                            }
                            if (bytesHead != null)
                                rpcStream.Next = bytesHead;
                            HandleEncodeException(rpcStream, rpcPacket, exception);
                            // If no item could be encoded and there are no blobs, the packet is
                            // dropped and its items are released. With blobs, the chain is still
                            // sent with the packet stream at its head, but one ack fewer is
                            // counted.
                            if (rpcPacket.Items == null)
                            {
                                if (bytesHead == null)
                                {
                                    rpcStream.Cleanup();
                                    if (Interlocked.Add(ref m_queueCount, -itemCount) > 0)
                                        m_owner.m_sendQueueThreadPool.Enqueue(m_sendWorkItem);
                                    return;
                                }
                                ackCount--;
                            }
                        }
                        rpcStream.Seal();
                    }
                    else if (bytesHead != null)
                    {
                        // Blobs only, with no RPC items: the chain starts at the first blob, and
                        // each blob or chunk counts one ack.
                        itemCount = bytesCount;
                        if (streamingRequests > 0)
                        {
                            var sourceStream = GetNextSourceStream();
                            if (sourceStream != null)
                            {
                                bytesTail.Next = sourceStream;
                                bytesCount++;
                            }
                            itemCount += streamingRequests;
                        }
                        sendStream = bytesHead;
                        ackCount = bytesCount;
                    }
                    else if (streamingRequests > 0)
                    {
                        // Only streaming requests: one chunk is sent. If no source stream yields a
                        // chunk, those requests are just released from the counter.
                        sendStream = GetNextSourceStream();
                        if (sendStream == null)
                        {
                            if (Interlocked.Add(ref m_queueCount, -streamingRequests) > 0)
                                m_owner.m_sendQueueThreadPool.Enqueue(m_sendWorkItem);
                            return;
                        }
                        itemCount = streamingRequests;
                        ackCount = 1;
                    }
                    else
                    {
                        // Nothing was dequeued although the counter said otherwise, so the worker
                        // pauses and requeues itself while the transport is alive.
                        if (m_webSocketTransport != null)
                        {
                            Thread.Sleep(1);
                            m_owner.m_sendQueueThreadPool.Enqueue(m_sendWorkItem);
                        }
                        return;
                    }
                }
                else
                {
                    // A streaming target brings a chunk read by the previous pass, which kept one
                    // count in m_queueCount reserved for it, so the chunk counts as one item.
                    itemCount = 1;
                    sendStream = state;
                    ackCount = 1;
                }
                sb = ThreadStaticStringBuilder.Acquire("RpcConnection.RpcPlusBytesSendWorker - Out: ", 512);
                lockTaken = false;
                try
                {
                    // The lock on m_notifyAckedQueue makes the pending-ack update and the close
                    // decision atomic with the ack handling in DatagramReceived, which reopens
                    // flow under the same lock.
                    Monitor.Enter(m_notifyAckedQueue, ref lockTaken);
                    if (m_maxPendingAcks >= 0)
                    {
                        m_pendingAcks += ackCount;
                        pendingAcks = m_pendingAcks;
                    }
                    else
                        pendingAcks = -1;
                    // Closing: the blob chain is parked in m_notifyAckedQueue so its AckedTcs
                    // complete only on reopen. TwoB plus the items sent come off the counter in
                    // one step, and the reopening ack adds TwoB back. The log shows the count as
                    // it was before this step.
                    if (pendingAcks > m_maxPendingAcks)
                    {
                        if (bytesHead != null)
                            m_notifyAckedQueue.Enqueue(bytesHead);
                        var queueCount = Interlocked.Add(ref m_queueCount, -(TwoB + itemCount));
                        Monitor.Exit(m_notifyAckedQueue);
                        lockTaken = false;
                        m_webSocketTransport.EnqueueStream(sendStream);
                        PrettyPrintRequestsAndReplies(sb, requests, replies, sendStream.Length, pendingAcks);
                        sb.Append("  Close (with ").Append((queueCount + TwoB + itemCount).ToString(CultureInfo.InvariantCulture)).Append(')');
                        Log.Rpc.TraceVerbose(ThreadStaticStringBuilder.ReleaseToString(sb));
                        return;
                    }
                }
                finally
                {
                    if (lockTaken)
                        Monitor.Exit(m_notifyAckedQueue);
                }
                m_webSocketTransport.EnqueueStream(sendStream);
                PrettyPrintRequestsAndReplies(sb, requests, replies, sendStream.Length, pendingAcks);
                Log.Rpc.TraceVerbose(ThreadStaticStringBuilder.ReleaseToString(sb));
                // Open path: the blobs' SendBytesAsync tasks complete as soon as the chain has
                // been handed to the transport.
                if (bytesHead != null)
                {
                    do
                    {
                        if (bytesHead.AckedTcs != null)
                            bytesHead.AckedTcs.SetResult(null);
                        bytesHead = bytesHead.Next;
                    } while (bytesHead != null);
                }
                // Releasing all but one sent item keeps one count reserved. Example: 4 queued and
                // 4 sent leaves the counter at 1, so nothing else waits. A value above 1 means new
                // work arrived, so the reserve is dropped and the worker requeued.
                if (Interlocked.Add(ref m_queueCount, 1 - itemCount) > 1)
                {
                    Interlocked.Decrement(ref m_queueCount);
                    m_owner.m_sendQueueThreadPool.Enqueue(m_sendWorkItem);
                }
                else
                {
                    // The queue is empty, so the reserved count stays while one more source chunk
                    // goes out through the streaming pool, and EnqueueWorkItem cannot start a
                    // second worker meanwhile. With no chunk, the reserve is dropped and the
                    // worker requeued if work arrived.
                    sendStream = GetNextSourceStream();
                    if (sendStream != null)
                        m_owner.m_streamingQueueThreadPool.Enqueue(new RpcPlusBytesStreamingTarget(this, sendStream));
                    else if (Interlocked.Decrement(ref m_queueCount) > 0)
                        m_owner.m_sendQueueThreadPool.Enqueue(m_sendWorkItem);
                }
            }
            catch (Exception exception)
            {
                try
                {
                    try
                    {
                        // Releases every stream in the chain, including blobs and any source
                        // chunk.
                        for (; sendStream != null; sendStream = sendStream.Next)
                            sendStream.Cleanup();
                        if (m_sendQueue == null || m_webSocketTransport == null)
                            exception = new CommunicationException("The remote endpoint has closed the connection.");
                        else
                        {
                            try
                            {
                                Log.Rpc.TraceError("RpcConnection.RpcPlusBytesSendWorker - Error: {0}", exception);
                            }
                            catch
                            {
                            }
                        }
                        var resultHandlers = m_owner.m_resultHandlers;
                        if (resultHandlers != null)
                        {
                            var reply = new RpcItem() { ItemType = RpcItemType.Reply };
                            if (rpcItems != null)
                            {
                                foreach (var rpcItem in rpcItems)
                                {
                                    ResultHandlerBase resultHandler;
                                    if (rpcItem.ItemType == RpcItemType.Request && resultHandlers.TryRemove(rpcItem.MessageId, out resultHandler))
                                        resultHandler.TrySetException(reply, exception);
                                }
                            }
                        }
                    }
                    catch (Exception innerException)
                    {
                        Log.Rpc.TraceError("RpcConnection.RpcPlusBytesSendWorker - Error: {0}", innerException);
                    }
                }
                finally
                {
                    if (m_sendQueue != null && m_webSocketTransport != null)
                    {
                        try
                        {
                            Log.Rpc.TraceWarning("RpcConnection.RpcPlusBytesSendWorker - Restarting owner to recover from a fatal condition...");
                        }
                        catch
                        {
                        }
                        ThreadPool.UnsafeQueueUserWorkItem(new WaitCallback(RestartOwner), null);
                    }
                }
            }
        }

        [SuppressMessage("Microsoft.Reliability", "CA2000:Dispose objects before losing scope")]
        private unsafe SendStream GetNextSourceStream()
        {
            // Snapshot of the copy-on-write array, read without taking the lock.
            var sourceStreams = m_sourceStreams;
            if (sourceStreams == null)
                return null;
            var sourceStream = sourceStreams[m_sourceStreamSlot++ % sourceStreams.Length];
            var sendStream = new SendStream();
            try
            {
                var segments = sendStream.GetSegments();
                var buffer = segments[0].Array;
                var offset = segments[0].Offset;
                int headerLength;
                int bytesRead;
                fixed (byte* pointer = &buffer[offset])
                {
                    headerLength = m_webSocketTransport.InitForStreaming(pointer, sourceStream.m_id);
                }
                bytesRead = sourceStream.m_stream.Read(buffer, offset + headerLength, ArraySegmentPool.SegmentByteSize - headerLength);
                sendStream.Seal(headerLength + bytesRead);
                if (bytesRead == 0)
                    sourceStream.TrySetResult(null);
                return sendStream;
            }
            catch (Exception exception)
            {
                // A read failure releases the chunk, is logged, and makes the method return null.
                sendStream.Cleanup();
                Log.Rpc.TraceError("RpcConnection.GetNextSourceStream - Error: {0}", exception);
            }
            return null;
        }

        /// <summary>
        /// Runs on a pool thread after a fatal send error. It does nothing if teardown has begun;
        /// otherwise it blocks on the owner's RestartAsync and logs any failure.
        /// </summary>
        private void RestartOwner(object state)
        {
            using (Log.Rpc.TraceEntryExit("RpcConnection.ReStartOwner"))
            {
                if (m_sendQueue == null || m_webSocketTransport == null)
                {
                    Log.Rpc.TraceWarning("RpcConnection.ReStartOwner - Connection disposed. ReStartOwner cancelled.");
                    return;
                }
                try
                {
                    m_owner.RestartAsync().Wait();
                }
                catch (Exception exception)
                {
                    Log.Rpc.TraceError("RpcConnection.ReStartOwner - Error: {0}", exception);
                }
            }
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private void RpcOpenFlowControl(int pendingAcks)
        {
            var queueCount = Interlocked.Add(ref m_queueCount, OneB);
            if (queueCount > 0 && queueCount < OneB)
            {
                Log.Core.TraceInformation("RpcConnection.RpcOpenFlowControl - In: Ack [PA={0}] Launch (with {1})", pendingAcks, queueCount);
                m_owner.m_sendQueueThreadPool.Enqueue(m_sendWorkItem);
                return;
            }
            if (queueCount == 0 || queueCount == OneB)
            {
                Log.Core.TraceInformation("RpcConnection.RpcOpenFlowControl - In: Ack [PA={0}] Open (with 0)", pendingAcks);
                return;
            }
            if (queueCount > OneB)
            {
                Log.Core.TraceInformation("RpcConnection.RpcOpenFlowControl - In: Ack [PA={0}] Open (with {1})", pendingAcks, queueCount - OneB);
                return;
            }
            if (queueCount >= -OneB)
            {
                Log.Core.TraceInformation("RpcConnection.RpcOpenFlowControl - In: Ack [PA={0}] Open (with {1})", pendingAcks, queueCount >= -OneB);
                return;
            }
            Log.Core.TraceInformation("RpcConnection.RpcOpenFlowControl - In: Ack [PA={0}] Open (with {1})", pendingAcks, queueCount >= -TwoB);
        }

        /// <summary>
        /// Runs after the reopening ack added TwoB back under the lock. A positive count launches
        /// the worker; if nothing is queued but source streams exist, an empty work item restarts
        /// streaming. Then every blob chain parked while flow was closed gets its AckedTcs
        /// completed.
        /// </summary>
        private void RpcPlusBytesFlowControlOpened(int pendingAcks, int queueCount)
        {
            if (queueCount > 0)
            {
                Log.Core.TraceInformation("RpcConnection.RpcPlusBytesFlowControlOpened - In: Ack [PA={0}] Launch (with {1})", pendingAcks, queueCount);
                m_owner.m_sendQueueThreadPool.Enqueue(m_sendWorkItem);
            }
            else if (m_sourceStreams != null)
            {
                Log.Core.TraceInformation("RpcConnection.RpcPlusBytesFlowControlOpened - In: Ack [PA={0}] Open (with Streaming)", pendingAcks);
                EnqueueWorkItem(new RpcWorkItem());
            }
            else
                Log.Core.TraceInformation("RpcConnection.RpcPlusBytesFlowControlOpened - In: Ack [PA={0}] Open (with 0)", pendingAcks);
            if (m_notifyAckedQueue != null)
            {
                SegmentedStream segmentedStream;
                while (m_notifyAckedQueue.TryDequeue(out segmentedStream))
                {
                    do
                    {
                        if (segmentedStream.AckedTcs != null)
                            segmentedStream.AckedTcs.SetResult(null);
                        segmentedStream = segmentedStream.Next;
                    } while (segmentedStream != null);
                }
            }
        }

        [SuppressMessage("Microsoft.Maintainability", "CA1502:AvoidExcessiveComplexity")]
        unsafe void IDatagramHandler.DatagramReceived(ReceiveStream receiveStream)
        {
            try
            {
                var length = receiveStream.GetLength();
                int secondShort;
                if (m_maxPendingAcks >= 0)
                {
                    if (length == 0L)
                    {
                        if (m_notifyAckedQueue != null)
                        {
                            var lockTaken = false;
                            try
                            {
                                Monitor.Enter(m_notifyAckedQueue, ref lockTaken);
                                // Example with a maximum of 8: pending acks dropping from 9 to 8
                                // is exactly the way out of the closed state, so flow reopens once
                                // per crossing.
                                var pendingAcks = --m_pendingAcks;
                                if (pendingAcks == m_maxPendingAcks)
                                {
                                    var queueCount = Interlocked.Add(ref m_queueCount, TwoB);
                                    Monitor.Exit(m_notifyAckedQueue);
                                    lockTaken = false;
                                    RpcPlusBytesFlowControlOpened(pendingAcks, queueCount);
                                }
                                else
                                    Log.Core.TraceInformation("RpcConnection.DatagramReceived - In: Ack [PA={0}]", pendingAcks);
                            }
                            finally
                            {
                                if (lockTaken)
                                    Monitor.Exit(m_notifyAckedQueue);
                            }
                        }
                        else
                        {
                            var pendingAcks = Interlocked.Decrement(ref m_pendingAcks);
                            if (pendingAcks == m_maxPendingAcks)
                                RpcOpenFlowControl(pendingAcks);
                            else
                                Log.Core.TraceInformation("RpcConnection.DatagramReceived - In: Ack [PA={0}]", pendingAcks);
                        }
                        return;
                    }
                    if (length == 1L)
                    {
                        // The single byte is the number of acks batched into this message.
                        var ackCount = receiveStream.PeekFirstByte();
                        if (m_notifyAckedQueue != null)
                        {
                            var lockTaken = false;
                            try
                            {
                                Monitor.Enter(m_notifyAckedQueue, ref lockTaken);
                                var previousPendingAcks = m_pendingAcks;
                                m_pendingAcks -= ackCount;
                                var pendingAcks = m_pendingAcks;
                                // Flow reopens only when this batch crossed the limit: with a
                                // maximum of 8, three acks on 10 pending give 7, down from 10.
                                if (pendingAcks <= m_maxPendingAcks && previousPendingAcks > m_maxPendingAcks)
                                {
                                    var queueCount = Interlocked.Add(ref m_queueCount, TwoB);
                                    Monitor.Exit(m_notifyAckedQueue);
                                    lockTaken = false;
                                    RpcPlusBytesFlowControlOpened(pendingAcks, queueCount);
                                }
                                else
                                    Log.Core.TraceInformation("RpcConnection.DatagramReceived - In: {0} ACKS [PA={1}]", ackCount, pendingAcks);
                            }
                            finally
                            {
                                if (lockTaken)
                                    Monitor.Exit(m_notifyAckedQueue);
                            }
                        }
                        else
                        {
                            var pendingAcks = Interlocked.Add(ref m_pendingAcks, -ackCount);
                            var previousPendingAcks = pendingAcks + ackCount;
                            if (pendingAcks <= m_maxPendingAcks && previousPendingAcks > m_maxPendingAcks)
                                RpcOpenFlowControl(pendingAcks);
                            else
                                Log.Core.TraceInformation("RpcConnection.DatagramReceived - In: {0} ACKS [PA={1}]", ackCount, pendingAcks);
                        }
                        Interlocked.Add(ref m_owner.m_transportBytesReceived, 1L);
                        return;
                    }
                    // Every other message is acknowledged right away. A NullReferenceException
                    // with the transport already cleared means teardown raced this call, and the
                    // message is then dropped quietly.
                    try
                    {
                        m_webSocketTransport.SendAck();
                    }
                    catch (NullReferenceException)
                    {
                        if (m_webSocketTransport != null)
                            throw;
                        return;
                    }
                }
                Interlocked.Add(ref m_owner.m_transportBytesReceived, length);
                // Without bytes every message is an RPC packet, marked by channel 65535.
                if (m_notifyAckedQueue == null)
                    secondShort = 65535;
                else
                {
                    var segments = receiveStream.GetSegments();
                    // Fast path when the first segment holds the leading short, a whole
                    // GatewayHeader and the channel short. Otherwise the shorts and header are
                    // read through the stream.
                    if (segments[0].Count >= 2 + sizeof(GatewayHeader) + 2)
                    {
                        var buffer = segments[0].Array;
                        var offset = segments[0].Offset;
                        // A leading short of 0 means no gateway header. The next short is the
                        // channel: 65535 for RPC packets, 65534 for blobs, and anything else is a
                        // target stream id.
                        if ((buffer[offset] << 8 | buffer[offset + 1]) == 0)
                        {
                            secondShort = buffer[offset + 2] << 8 | buffer[offset + 3];
                            receiveStream.PositionAfterTwoShorts();
                        }
                        else
                        {
                            fixed (byte* headerBytes = &buffer[offset + 2])
                            {
                                var header = (GatewayHeader*)headerBytes;
                                // With Flags 0 the payload is forwarded to the connection found by
                                // the header's Subject: the transport rewrites the header and the
                                // receive buffer is reused as that connection's outgoing blob.
                                // With other flags it is dispatched on the virtual connection
                                // named by Subject, after the header.
                                if (header->Flags == 0)
                                {
                                    var connection = m_owner.LookupConnectionForForwarding(header->Subject);
                                    if (connection == null)
                                    {
                                        Log.Rpc.TraceError("RpcConnection.DatagramReceived - Unable to forward request to: {0} via: {1}. InterGateway connection not found.", ConnectionId, header->Subject);
                                        m_owner.HandleInterGatewayNotFound(this, header->Subject.ToString());
                                    }
                                    else
                                    {
                                        Log.Rpc.TraceVerbose("RpcConnection.DatagramReceived - Forwarding payload to: {0} via: {1}", ConnectionId, header->Subject);
                                        m_webSocketTransport.OverwriteHeader(header);
                                        receiveStream.ReuseForSend();
                                        connection.EnqueueWorkItem(new RpcWorkItem() { BytesStream = receiveStream });
                                    }
                                }
                                else
                                {
                                    var connection = m_owner.LookupConnectionForForwarding(header->Subject);
                                    if (connection == null)
                                    {
                                        Log.Rpc.TraceError("RpcConnection.DatagramReceived - Unable to dispatch forwarded payload to: {0} via: {1}. Virtual connection not found.", header->Subject, ConnectionId);
                                        m_owner.HandleGatewayDestinationNotFound(this, header->Subject.ToString());
                                    }
                                    else
                                    {
                                        Log.Rpc.TraceVerbose("RpcConnection.DatagramReceived - Dispatching forwarded payload to: {0} via: {1}", header->Subject, ConnectionId);
                                        // The channel short follows directly after the gateway
                                        // header.
                                        secondShort = headerBytes[sizeof(GatewayHeader)] << 8 | headerBytes[sizeof(GatewayHeader) + 1];
                                        receiveStream.PositionAfterGatewayHeader();
                                        connection.DispatchDatagram(secondShort, receiveStream);
                                    }
                                }
                            }
                            return;
                        }
                    }
                    else if (((receiveStream.ReadByte() & 255) << 8 | receiveStream.ReadByte() & 255) == 0)
                        secondShort = (receiveStream.ReadByte() & 255) << 8 | receiveStream.ReadByte() & 255;
                    else
                    {
                        // Slow path for a header split across segments: the header is copied out,
                        // and forwarding writes it back into the stream before reuse.
                        var headerData = receiveStream.ReadGatewayHeader();
                        fixed (byte* headerBytes = headerData)
                        {
                            var header = (GatewayHeader*)headerBytes;
                            if (header->Flags == 0)
                            {
                                var connection = m_owner.LookupConnectionForForwarding(header->Subject);
                                if (connection == null)
                                {
                                    Log.Rpc.TraceError("RpcConnection.DatagramReceived - Unable to forward request to: {0} via: {1}. InterGateway connection not found.", ConnectionId, header->Subject);
                                    m_owner.HandleInterGatewayNotFound(this, header->Subject.ToString());
                                }
                                else
                                {
                                    Log.Rpc.TraceVerbose("RpcConnection.DatagramReceived - Forwarding payload to: {0} via: {1}", ConnectionId, header->Subject);
                                    m_webSocketTransport.OverwriteHeader(header);
                                    receiveStream.WriteGatewayHeaderAndReuseForSend(headerData);
                                    connection.EnqueueWorkItem(new RpcWorkItem() { BytesStream = receiveStream });
                                }
                            }
                            else
                            {
                                var connection = m_owner.LookupConnectionForForwarding(header->Subject);
                                if (connection == null)
                                {
                                    Log.Rpc.TraceError("RpcConnection.DatagramReceived - Unable to dispatch forwarded payload to: {0} via: {1}. Virtual connection not found.", header->Subject, ConnectionId);
                                    m_owner.HandleGatewayDestinationNotFound(this, header->Subject.ToString());
                                }
                                else
                                {
                                    Log.Rpc.TraceVerbose("RpcConnection.DatagramReceived - Dispatching forwarded payload to: {0} via: {1}", header->Subject, ConnectionId);
                                    secondShort = (receiveStream.ReadByte() & 255) << 8 | receiveStream.ReadByte() & 255;
                                    connection.DispatchDatagram(secondShort, receiveStream);
                                }
                            }
                        }
                        return;
                    }
                }
                DispatchDatagram(secondShort, receiveStream);
            }
            catch (Exception exception)
            {
                // A NullReferenceException after teardown nulled the queue or invokers is expected
                // and dropped. Other errors are logged, but only while a transport is still
                // present.
                if (!(exception is NullReferenceException) || m_sendQueue != null && m_serviceInvokers != null)
                {
                    if (m_webSocketTransport != null)
                        Log.Rpc.TraceError("RpcConnection.DatagramReceived - Error: {0}", exception);
                }
            }
        }

        [SuppressMessage("Microsoft.Maintainability", "CA1506:AvoidExcessiveClassCoupling")]
        [SuppressMessage("Microsoft.Maintainability", "CA1502:AvoidExcessiveComplexity")]
        private void DispatchDatagram(int secondShort, ReceiveStream receiveStream)
        {
            if (secondShort == 65535)
            {
                // The position is saved so a failed decode can rewind and let the decoder attempt
                // recovery from the same start.
                var position = receiveStream.GetPosition();
                RpcPacket rpcPacket;
                try
                {
                    rpcPacket = m_owner.m_decoder.Decode<RpcPacket>(receiveStream);
                }
                catch (Exception exception)
                {
                    receiveStream.Position = position;
                    rpcPacket = HandleDecodeException(receiveStream, exception);
                    if (rpcPacket == null)
                        return;
                }
                Stopwatch replyStopwatch = null;
                var requests = 0;
                var replies = 0;
                foreach (var rpcItem in rpcPacket.Items)
                {
                    if (rpcItem.ItemType == RpcItemType.Request)
                    {
                        requests++;
                        // One stopwatch per packet, started at its first request, times each reply
                        // from arrival to send.
                        if (replyStopwatch == null)
                            replyStopwatch = Stopwatch.StartNew();
                        ServiceInvoker serviceInvoker;
                        OperationInvoker operationInvoker;
                        // An unknown service or operation id gets a Fault reply with the matching
                        // code instead of an invocation.
                        if (!m_serviceInvokers.TryGetValue(rpcItem.ServiceId, out serviceInvoker))
                        {
                            var message = string.Format(CultureInfo.InvariantCulture, "Invalid ServiceId: \"{0}\".", rpcItem.ServiceId);
                            Log.Rpc.TraceError("RpcConnection.DispatchDatagram - Error: {0}", message);
                            EnqueueWorkItem(new RpcWorkItem()
                                            {
                                                Connection = this,
                                                Request = rpcItem,
                                                ReplyStopwatch = replyStopwatch,
                                                Reply = new RpcItem()
                                                        {
                                                            MessageId = rpcItem.MessageId,
                                                            ItemType = RpcItemType.Fault,
                                                            Result = new RpcFault() { Code = RpcFaultCode.InvalidServiceId, Message = message }
                                                        }
                                            });
                        }
                        else if (!serviceInvoker.OperationInvokers.TryGetValue(rpcItem.OperationId, out operationInvoker))
                        {
                            var message = string.Format(CultureInfo.InvariantCulture, "Invalid OperationId: \"{0}\".", rpcItem.OperationId);
                            Log.Rpc.TraceError("RpcConnection.DispatchDatagram - Error: {0}", message);
                            EnqueueWorkItem(new RpcWorkItem()
                                            {
                                                Connection = this,
                                                Request = rpcItem,
                                                ReplyStopwatch = replyStopwatch,
                                                Reply = new RpcItem()
                                                        {
                                                            MessageId = rpcItem.MessageId,
                                                            ItemType = RpcItemType.Fault,
                                                            Result = new RpcFault() { Code = RpcFaultCode.InvalidOperationId, Message = message }
                                                        }
                                            });
                        }
                        else if (operationInvoker.ContinuationFunction == null)
                        {
                            // Operations without a ContinuationFunction run synchronously: one-way
                            // ones on their own pool with nothing sent back, the others queuing a
                            // reply when done. Operations with a ContinuationFunction go to the
                            // async pool.
                            if (operationInvoker.IsOneWay)
                                m_owner.m_oneWaydispatchThreadPool.Enqueue(new OneWayReceiveWorkItem() { Connection = this, Request = rpcItem, ReplyStopwatch = replyStopwatch, Invoker = operationInvoker, Target = serviceInvoker.Target });
                            else
                                m_owner.m_dispatchThreadPool.Enqueue(new SynchronousReceiveWorkItem() { Connection = this, Request = rpcItem, ReplyStopwatch = replyStopwatch, Invoker = operationInvoker, Target = serviceInvoker.Target });
                        }
                        else
                            m_owner.m_asyncDispatchThreadPool.Enqueue(new AsyncReceiveWorkItem() { Connection = this, Request = rpcItem, ReplyStopwatch = replyStopwatch, Invoker = operationInvoker, Target = serviceInvoker.Target });
                    }
                    else
                    {
                        replies++;
                        ResultHandlerBase resultHandler;
                        // Replies and faults are matched by message id. Removing the handler means
                        // a second reply with the same id finds nothing and is logged.
                        if (m_owner.m_resultHandlers.TryRemove(rpcItem.MessageId, out resultHandler))
                        {
                            if (rpcItem.ItemType == RpcItemType.Fault)
                            {
                                if (!resultHandler.TrySetException(rpcItem, ConvertResultToException(rpcItem.Result)))
                                    Log.Rpc.TraceWarning("RpcConnection.DispatchDatagram - TrySetException returned false for [MessageId={0}]", rpcItem.MessageId);
                            }
                            else if (!resultHandler.TrySetResult(rpcItem))
                                Log.Rpc.TraceWarning("RpcConnection.DispatchDatagram - TrySetResult returned false for [MessageId={0}]", rpcItem.MessageId);
                            // Timing breakdown, for example: round trip 50 ms, method 20 ms, reply
                            // DispatchTime 25 ms and SendTime 3 ms give transport 30 ms, dispatch
                            // 5 ms and network 30 - (5 + 3) = 22 ms.
                            var roundtripTime = resultHandler.SendStopwatch.Elapsed;
                            var transportTime = roundtripTime - rpcItem.MethodTime;
                            var dispatchTime = rpcItem.DispatchTime - rpcItem.MethodTime;
                            var networkTime = transportTime - (dispatchTime + resultHandler.SendTime);
                            m_owner.OnRpcRoundtrip(this, rpcItem.MessageId, resultHandler.Request.ServiceId, resultHandler.Request.OperationId, roundtripTime, rpcItem.MethodTime, resultHandler.SendTime, networkTime, dispatchTime, transportTime);
                        }
                        else
                            Log.Rpc.TraceError("RpcConnection.DispatchDatagram - TryRemove returned false for [MessageId={0}]", rpcItem.MessageId);
                    }
                }
                var sb = ThreadStaticStringBuilder.Acquire("RpcConnection.DispatchDatagram - In: ", 512);
                PrettyPrintRequestsAndReplies(sb, requests, replies, receiveStream.Length, m_pendingAcks);
                Log.Rpc.TraceVerbose(ThreadStaticStringBuilder.ReleaseToString(sb));
                return;
            }
            if (secondShort == 65534)
            {
                // Ownership of the segments passes to BytesWorkItem, which releases them after the
                // receiver runs.
                receiveStream.IsSegmentsOwner = true;
                m_owner.m_bytesDispatchThreadPool.Enqueue(new BytesWorkItem() { Connection = this, Bytes = receiveStream });
                return;
            }
            // Snapshot of the target array. The catch blocks check the same snapshot to tell an
            // unknown id apart from a fault inside BytesReceived.
            var targetStreams = m_targetStreams;
            if (targetStreams != null)
            {
                try
                {
                    var targetStream = targetStreams[secondShort];
                    receiveStream.IsSegmentsOwner = true;
                    targetStream.BytesReceived(receiveStream);
                }
                catch (NullReferenceException)
                {
                    // A null slot is a removed stream and is only warned about; a
                    // NullReferenceException thrown by a live stream is rethrown.
                    if (targetStreams[secondShort] != null)
                        throw;
                    Log.Rpc.TraceWarning("RpcConnection.DispatchDatagram - Streaming id not found: {0}", secondShort);
                }
                catch (IndexOutOfRangeException)
                {
                    if (secondShort < targetStreams.Length)
                        throw;
                    Log.Rpc.TraceWarning("RpcConnection.DispatchDatagram - Streaming idnot found: {0}", secondShort);
                }
            }
        }

        /// <summary>
        /// Called by the transport when it closes. The owner's OnDisconnectingAsync runs first,
        /// with any failure logged, and then the shared teardown runs.
        /// </summary>
        async Task IDatagramHandler.DisconnectedAsync(DisconnectedReason reason, Exception exceptionCaught)
        {
            try
            {
                await m_owner.OnDisconnectingAsync(this, reason, exceptionCaught).ConfigureAwait(false);
            }
            catch (Exception exception)
            {
                Log.Rpc.TraceError("RpcConnection.Disconnected - OnDisconnected failed. Error: {0}", exception);
            }
            await InternalDisconnectedAsync(reason, exceptionCaught).ConfigureAwait(false);
        }

        /// <summary>
        /// Adds bytes the transport sent to the owner's running total.
        /// </summary>
        void IDatagramHandler.AddBytesSent(long count)
        {
            Interlocked.Add(ref m_owner.m_transportBytesSent, count);
        }

        /// <summary>
        /// Cancels every handler of this connection in the owner's shared table. Errors are logged
        /// so that teardown continues.
        /// </summary>
        private void CancellAllCalls(ConcurrentDictionary<string, ResultHandlerBase> resultHandlers)
        {
            try
            {
                foreach (var pair in resultHandlers)
                {
                    if (pair.Value.Connection == this)
                        pair.Value.TrySetCanceled();
                }
            }
            catch (Exception exception)
            {
                Log.Rpc.TraceError("RpcConnection.CancellAllCalls - Error: {0}", exception);
            }
        }

        /// <summary>
        /// Faults every handler of this connection with the same disconnection exception and no
        /// reply item.
        /// </summary>
        private void FaultAllCalls(ConcurrentDictionary<string, ResultHandlerBase> resultHandlers, RpcDisconnectedException disconnectedException)
        {
            try
            {
                foreach (var pair in resultHandlers)
                {
                    if (pair.Value.Connection == this)
                        pair.Value.TrySetException(null, disconnectedException);
                }
            }
            catch (Exception exception)
            {
                Log.Rpc.TraceError("RpcConnection.FaultAllCalls - Error: {0}", exception);
            }
        }

        /// <summary>
        /// Invokes a one-way operation with the request installed as RpcRequestContext. The result
        /// is discarded, and failures are only logged.
        /// </summary>
        [SuppressMessage("Microsoft.Performance", "CA1822:MarkMembersAsStatic")]
        private void OneWayDispatch(RpcWorkItem rpcWorkItem)
        {
            RpcRequestContext.Set(rpcWorkItem);
            try
            {
                rpcWorkItem.Invoker.MethodInvoker.Invoke(rpcWorkItem.Target, rpcWorkItem.Request.Args);
                RpcRequestContext.Clear();
            }
            catch (Exception exception)
            {
                Log.Rpc.TraceError("RpcConnection.OneWayDispatch - Error: {0}", exception);
            }
        }

        /// <summary>
        /// Invokes a two-way operation on a dispatch pool thread, then puts the same work item back
        /// on the send queue with Reply set. MethodTime uses the packet's ReplyStopwatch, and an
        /// exception becomes a Fault reply through ConvertExceptionToResult.
        /// </summary>
        private void SynchronousDispatch(RpcWorkItem rpcWorkItem)
        {
            var request = rpcWorkItem.Request;
            RpcRequestContext.Set(rpcWorkItem);
            var beginInvokeTime = rpcWorkItem.ReplyStopwatch.Elapsed;
            try
            {
                rpcWorkItem.Reply = new RpcItem()
                                    {
                                        Result = rpcWorkItem.Invoker.MethodInvoker.Invoke(rpcWorkItem.Target, request.Args),
                                        MethodTime = rpcWorkItem.ReplyStopwatch.Elapsed - beginInvokeTime,
                                        MessageId = request.MessageId,
                                        ItemType = RpcItemType.Reply
                                    };
                RpcRequestContext.Clear();
            }
            catch (Exception exception)
            {
                Log.Rpc.TraceError("RpcConnection.SynchronousDispatch - Error: {0}", exception);
                rpcWorkItem.Reply = new RpcItem()
                                    {
                                        MethodTime = rpcWorkItem.ReplyStopwatch.Elapsed - beginInvokeTime,
                                        MessageId = request.MessageId,
                                        ItemType = RpcItemType.Fault,
                                        Result = ConvertExceptionToResult(exception)
                                    };
                RpcRequestContext.Clear();
            }
            EnqueueWorkItem(rpcWorkItem);
        }

        /// <summary>
        /// Invokes a task-returning operation; ContinuationFunction turns the task into its result
        /// task, and a second continuation builds the reply or fault and queues it. Both
        /// continuations run synchronously on the default scheduler. A synchronous throw from the
        /// invoke or the cast gets a fault reply at once.
        /// </summary>
        private void AsyncDispatch(RpcWorkItem rpcWorkItem)
        {
            var request = rpcWorkItem.Request;
            RpcRequestContext.Set(rpcWorkItem);
            var beginInvokeTime = rpcWorkItem.ReplyStopwatch.Elapsed;
            try
            {
                var invoker = rpcWorkItem.Invoker;
                ((Task)invoker.MethodInvoker.Invoke(rpcWorkItem.Target, request.Args))
                    .ContinueWith(invoker.ContinuationFunction, CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default)
                    .ContinueWith(task =>
                                  {
                                      var reply = new RpcItem() { MethodTime = rpcWorkItem.ReplyStopwatch.Elapsed - beginInvokeTime };
                                      reply.MessageId = request.MessageId;
                                      if (task.IsFaulted)
                                      {
                                          Log.Rpc.TraceError("RpcConnection.AsyncDispatch - Error: {0}", task.Exception);
                                          reply.ItemType = RpcItemType.Fault;
                                          // GetBaseException unwraps the AggregateException, so a
                                          // FaultException<T> still reaches
                                          // ConvertExceptionToResult and its detail can be sent.
                                          reply.Result = ConvertExceptionToResult(task.Exception.GetBaseException());
                                      }
                                      else
                                      {
                                          reply.ItemType = RpcItemType.Reply;
                                          reply.Result = task.Result;
                                      }
                                      RpcRequestContext.Clear();
                                      rpcWorkItem.Reply = reply;
                                      EnqueueWorkItem(rpcWorkItem);
                                  }, CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
            }
            catch (Exception exception)
            {
                Log.Rpc.TraceError("RpcConnection.AsyncDispatch - Error: {0}", exception);
                rpcWorkItem.Reply = new RpcItem()
                                    {
                                        MethodTime = rpcWorkItem.ReplyStopwatch.Elapsed - beginInvokeTime,
                                        MessageId = request.MessageId,
                                        ItemType = RpcItemType.Fault,
                                        Result = ConvertExceptionToResult(exception)
                                    };
                RpcRequestContext.Clear();
                EnqueueWorkItem(rpcWorkItem);
            }
        }

        /// <summary>
        /// Builds the per-connection service table in two passes. First, services with their own
        /// target get one from GetTarget. Then services with m_sharedTargetService reuse the target
        /// created at that service's m_serviceIndex. Ids compare ordinally, and a duplicate
        /// ServiceId makes Dictionary.Add throw.
        /// </summary>
        private Dictionary<string, ServiceInvoker> CreateServiceInvokers(RpcService[] rpcServices, object acceptData, object acceptTag)
        {
            var serviceInvokers = new Dictionary<string, ServiceInvoker>(rpcServices.Length, StringComparer.Ordinal);
            var targets = new object[rpcServices.Length];
            for (var index = rpcServices.Length - 1; index >= 0; index--)
            {
                var rpcService = rpcServices[index];
                if (rpcService.m_sharedTargetService == null)
                {
                    object target;
                    targets[index] = target = rpcService.GetTarget(this, acceptData, acceptTag);
                    serviceInvokers.Add(rpcService.ServiceId, new ServiceInvoker(rpcService, target, rpcService.DisposeTarget));
                }
            }
            // The second pass is needed only when some service shares another's target.
            if (serviceInvokers.Count < rpcServices.Length)
            {
                for (var index = rpcServices.Length - 1; index >= 0; index--)
                {
                    var rpcService = rpcServices[index];
                    if (rpcService.m_sharedTargetService != null)
                    {
                        var target = targets[rpcService.m_sharedTargetService.m_serviceIndex];
                        serviceInvokers.Add(rpcService.ServiceId, new ServiceInvoker(rpcService, target, rpcService.DisposeTarget));
                    }
                }
            }
            return serviceInvokers;
        }

        /// <summary>
        /// Recovers from a failed batch encode by encoding each item as a one-item packet into the
        /// given stream. A request that fails faults its caller's handler and is left out. A reply
        /// that fails has its Result replaced by an RpcFault with the error text. Items becomes
        /// null when nothing was kept, which both send workers treat as nothing to send.
        /// </summary>
        private void HandleEncodeException(SendStream sendStream, RpcPacket rpcPacket, Exception exception)
        {
            using (Log.Rpc.TraceEntryExit("RpcConnection.HandleEncodeException - Error: {0}", exception))
            {
                var singleItemPacket = new RpcPacket() { Items = new List<RpcItem>() { null } };
                var encodedItems = new List<RpcItem>(rpcPacket.Items.Count);
                foreach (var rpcItem in rpcPacket.Items)
                {
                    try
                    {
                        singleItemPacket.Items[0] = rpcItem;
                        m_owner.m_encoder.Encode(sendStream, singleItemPacket);
                        encodedItems.Add(rpcItem);
                    }
                    catch (Exception itemException)
                    {
                        if (rpcItem.ItemType == RpcItemType.Request)
                        {
                            ResultHandlerBase resultHandler;
                            if (m_owner.m_resultHandlers.TryRemove(rpcItem.MessageId, out resultHandler))
                                resultHandler.TrySetException(rpcItem, itemException);
                        }
                        else
                        {
                            rpcItem.Result = new RpcFault() { Code = RpcFaultCode.Other, Message = itemException.ToString() };
                            encodedItems.Add(rpcItem);
                        }
                    }
                }
                rpcPacket.Items = encodedItems.Count > 0 ? rpcPacket.Items : null;
            }
        }

        /// <summary>
        /// When the decoder implements IRpcDecoderRecovery, it is asked for the ids of the items in
        /// the broken packet. Items with no ItemType are treated as incoming requests and answered
        /// with a Fault reply. The rest are replies to local calls, whose handlers are removed and
        /// faulted. Always returns null, so the packet is not dispatched further.
        /// </summary>
        private RpcPacket HandleDecodeException(ReceiveStream receiveStream, Exception exception)
        {
            using (Log.Rpc.TraceEntryExit("RpcConnection.HandleDecodeException - Error: {0}", exception))
            {
                var decoderRecovery = m_owner.m_decoder as IRpcDecoderRecovery;
                if (decoderRecovery != null)
                {
                    IEnumerable<RpcDecoderRecoveryItem> recoveryItems;
                    try
                    {
                        recoveryItems = decoderRecovery.Recover(receiveStream);
                    }
                    catch
                    {
                        recoveryItems = null;
                    }
                    if (recoveryItems != null)
                    {
                        var result = ConvertExceptionToResult(exception);
                        foreach (var recoveryItem in recoveryItems)
                        {
                            var request = new RpcItem()
                                          {
                                              ItemType = RpcItemType.Request,
                                              MessageId = recoveryItem.MessageId,
                                              ServiceId = recoveryItem.ServiceId,
                                              OperationId = recoveryItem.OperationId
                                          };
                            if (recoveryItem.ItemType == null)
                            {
                                EnqueueWorkItem(new RpcWorkItem()
                                                {
                                                    Connection = this,
                                                    Request = request,
                                                    ReplyStopwatch = Stopwatch.StartNew(),
                                                    Reply = new RpcItem() { MessageId = recoveryItem.MessageId, ItemType = RpcItemType.Fault, Result = result }
                                                });
                            }
                            else
                            {
                                ResultHandlerBase resultHandler;
                                if (m_owner.m_resultHandlers.TryRemove(recoveryItem.MessageId, out resultHandler))
                                    resultHandler.TrySetException(request, exception);
                            }
                        }
                    }
                }
                return null;
            }
        }

        /// <summary>
        /// Appends a trace summary such as "2 REQUESTS, 1 Reply (512 bytes)  [InCall=3, PA=4]",
        /// then the owner's pool statistics. PA is left out when pendingAcks is -1, meaning flow
        /// control is off.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private void PrettyPrintRequestsAndReplies(StringBuilder sb, int requests, int replies, long bytes, int pendingAcks)
        {
            if (requests > 0)
            {
                if (requests == 1)
                    sb.Append("1 Request");
                else
                {
                    sb.Append(requests.ToString(CultureInfo.InvariantCulture));
                    sb.Append(" REQUESTS");
                }
            }
            if (replies > 0)
            {
                if (requests != 0)
                    sb.Append(", ");
                if (replies == 1)
                    sb.Append("1 Reply");
                else
                {
                    sb.Append(replies.ToString(CultureInfo.InvariantCulture));
                    sb.Append(" REPLIES");
                }
            }
            sb.Append(" (");
            sb.Append(bytes.ToString(CultureInfo.InvariantCulture));
            sb.Append(" bytes)  [InCall=");
            sb.Append(m_owner.m_resultHandlers.Count.ToString(CultureInfo.InvariantCulture));
            if (pendingAcks >= 0)
            {
                sb.Append(", PA=");
                sb.Append(pendingAcks.ToString(CultureInfo.InvariantCulture));
            }
            sb.Append("]");
            m_owner.PrettyPrintThreadPools(sb);
        }

        /// <summary>
        /// Maps a server exception to the reply payload. A generic FaultException&lt;T&gt; sends
        /// its Detail object itself, read through the get_Detail accessor. A plain FaultException
        /// becomes an ApplicationFault with its message, and anything else becomes an Other fault
        /// with the full exception text.
        /// </summary>
        private static object ConvertExceptionToResult(Exception exception)
        {
            var faultException = exception as FaultException;
            if (faultException == null)
                return new RpcFault() { Code = RpcFaultCode.Other, Message = exception.ToString() };
            try
            {
                var type = faultException.GetType();
                if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(FaultException<>))
                    return type.GetMethod("get_Detail", BindingFlags.Instance | BindingFlags.Public).Invoke(faultException, null);
            }
            catch
            {
            }
            return new RpcFault() { Code = RpcFaultCode.ApplicationFault, Message = faultException.Message };
        }

        /// <summary>
        /// Reverse of ConvertExceptionToResult on the caller side. A result that is not an RpcFault
        /// is rewrapped as FaultException&lt;T&gt; of its runtime type. Known fault codes map to
        /// their exception types, and other codes become RpcForwardedException with the remote
        /// message.
        /// </summary>
        [SuppressMessage("Microsoft.Globalization", "CA1304:SpecifyCultureInfo", MessageId = "System.ServiceModel.FaultReason.#ctor(System.String)")]
        private static Exception ConvertResultToException(object result)
        {
            if (result == null)
                return new RpcForwardedException("Null fault received.");
            var rpcFault = result as RpcFault;
            if (rpcFault == null)
            {
                try
                {
                    return (Exception)Activator.CreateInstance(typeof(FaultException<>).MakeGenericType(result.GetType()), result);
                }
                catch
                {
                    return new RpcForwardedException("Unable to recreate the application fault received.");
                }
            }
            if (rpcFault.Code == RpcFaultCode.InvalidOperationId)
                return new RpcOperationIdNotFoundException(rpcFault.Message ?? RpcFaultCode.InvalidOperationId.ToString());
            if (rpcFault.Code == RpcFaultCode.InvalidServiceId)
                return new RpcServiceIdNotFoundException(rpcFault.Message ?? RpcFaultCode.InvalidServiceId.ToString());
            if (rpcFault.Code == RpcFaultCode.ApplicationFault)
                return new FaultException(new FaultReason(string.IsNullOrWhiteSpace(rpcFault.Message) ? "Fault reply of type FaultResultType.ApplicationFault has no message." : rpcFault.Message), new FaultCode("Sender"), null);
            return new RpcForwardedException(rpcFault.Message);
        }
        #endregion

        #region Constructor
        /// <summary>
        /// Wires the connection to its owner's options. Virtual transports get a maximum of -1
        /// pending acks, which turns flow control off, and owners with bytes enabled get the notify
        /// queue and the bytes send worker. Proxy slots and service invokers exist only when the
        /// owner has factories or services, but the bytes receiver target is always requested.
        /// </summary>
        internal RpcConnection(RpcClient rpcClient, bool isClient, string connectionId, IRpcWebSocketTransport webSocketTransport, object acceptDataThatWillBeSentToClient, object acceptTag)
        {
            m_owner = rpcClient;
            m_isClient = isClient;
            m_connectionId = connectionId;
            m_webSocketTransport = webSocketTransport;
            m_maxPendingAcks = m_webSocketTransport.IsVirtual ? (short)-1 : m_owner.m_options.m_maxPendingAcks;
            if (m_owner.m_bytesEnabled)
            {
                m_notifyAckedQueue = new ConcurrentQueue<SegmentedStream>();
                m_sendWorkItem = new RpcPlusBytesSendTarget(this);
            }
            else
                m_sendWorkItem = new RpcSendTarget(this);
            if (m_owner.m_proxyFactories != null)
                m_proxies = new object[m_owner.m_proxyFactories.Count];
            if (m_owner.m_rpcServices != null)
                m_serviceInvokers = CreateServiceInvokers(m_owner.m_rpcServices, acceptDataThatWillBeSentToClient, acceptTag);
            m_bytesReceiver = m_owner.m_bytesService.GetTarget(this, acceptDataThatWillBeSentToClient, acceptTag);
            m_replyInInspector = m_owner.m_options.m_replyInInspector;
        }
        #endregion
        #region Fields
        private readonly RpcClient m_owner;
        private readonly bool m_isClient;
        private readonly string m_connectionId;
        /// <summary>
        /// Cleared on disconnect or teardown; most methods treat null as disconnected.
        /// </summary>
        private IRpcWebSocketTransport m_webSocketTransport;
        /// <summary>
        /// Keyed by ServiceId, and set to null once teardown has disposed the targets.
        /// </summary>
        private Dictionary<string, ServiceInvoker> m_serviceInvokers;
        internal object[] m_proxies;
        /// <summary>
        /// Thread pool target that runs the send worker matching the owner's bytes setting.
        /// </summary>
        private readonly IDispatchThreadPoolTarget m_sendWorkItem;
        /// <summary>
        /// Set to null by InternalDisconnectedAsync. It is also the lock for target stream changes.
        /// </summary>
        private ConcurrentQueue<RpcWorkItem> m_sendQueue = new ConcurrentQueue<RpcWorkItem>();
        /// <summary>
        /// Queued work count shared by EnqueueWorkItem and the workers. While flow control is
        /// closed it carries the OneB or TwoB offsets, so it is a plain count only when between 0
        /// and OneB.
        /// </summary>
        private int m_queueCount;
        private readonly IRpcBytesReceiver m_bytesReceiver;
        /// <summary>
        /// Non-null only when bytes are enabled. It is also the lock for bytes-mode ack accounting,
        /// and it holds blob chains whose AckedTcs wait for flow to reopen.
        /// </summary>
        private readonly ConcurrentQueue<SegmentedStream> m_notifyAckedQueue;
        /// <summary>
        /// Round-robin position for GetNextSourceStream, advanced on each chunk read.
        /// </summary>
        private int m_sourceStreamSlot;
        /// <summary>
        /// Copy-on-write array, replaced under the lock on m_connectionId; null when there are no
        /// source streams.
        /// </summary>
        private RpcBytesSourceStream[] m_sourceStreams;
        /// <summary>
        /// Indexed by stream id. It may hold null slots, but never at the end.
        /// </summary>
        private RpcBytesTargetStream[] m_targetStreams;
        /// <summary>
        /// Unacknowledged messages, updated under m_notifyAckedQueue's lock in bytes mode and with
        /// Interlocked otherwise.
        /// </summary>
        private int m_pendingAcks;
        /// <summary>
        /// Limit on pending acks above which sending pauses; -1 for virtual connections.
        /// </summary>
        private readonly short m_maxPendingAcks;
        private object m_tag;
        internal readonly IRpcReplyInInspector m_replyInInspector;
        #endregion

        #region Nested types
        /// <summary>
        /// Adapts the connection to the owner's send pool, so each dispatch runs one RpcSendWorker
        /// pass.
        /// </summary>
        private sealed class RpcSendTarget : IDispatchThreadPoolTarget
        {
            private readonly RpcConnection m_connection;

            public RpcSendTarget(RpcConnection connection)
            {
                m_connection = connection;
            }

            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            void IDispatchThreadPoolTarget.Dispatch()
            {
                m_connection.RpcSendWorker();
            }
        }

        /// <summary>
        /// Bytes-mode counterpart, running RpcPlusBytesSendWorker with no prepared chunk.
        /// </summary>
        private sealed class RpcPlusBytesSendTarget : IDispatchThreadPoolTarget
        {
            private readonly RpcConnection m_connection;

            public RpcPlusBytesSendTarget(RpcConnection connection)
            {
                m_connection = connection;
            }

            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            void IDispatchThreadPoolTarget.Dispatch()
            {
                m_connection.RpcPlusBytesSendWorker(null);
            }
        }

        /// <summary>
        /// Queued on the streaming pool with a chunk already read by GetNextSourceStream, which the
        /// worker sends as its single item.
        /// </summary>
        private sealed class RpcPlusBytesStreamingTarget : IDispatchThreadPoolTarget
        {
            private readonly RpcConnection m_connection;
            private readonly SegmentedStream m_state;

            public RpcPlusBytesStreamingTarget(RpcConnection connection, SegmentedStream state)
            {
                m_connection = connection;
                m_state = state;
            }

            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            void IDispatchThreadPoolTarget.Dispatch()
            {
                m_connection.RpcPlusBytesSendWorker(m_state);
            }
        }

        /// <summary>
        /// Queued on the one-way pool; no reply follows.
        /// </summary>
        private sealed class OneWayReceiveWorkItem : RpcWorkItem, IDispatchThreadPoolTarget
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            void IDispatchThreadPoolTarget.Dispatch()
            {
                Connection.OneWayDispatch(this);
            }
        }

        /// <summary>
        /// Queued on the dispatch pool. After SynchronousDispatch the same object goes back on the
        /// send queue carrying the reply.
        /// </summary>
        private sealed class SynchronousReceiveWorkItem : RpcWorkItem, IDispatchThreadPoolTarget
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            void IDispatchThreadPoolTarget.Dispatch()
            {
                Connection.SynchronousDispatch(this);
            }
        }

        /// <summary>
        /// Queued on the async pool for operations that have a ContinuationFunction.
        /// </summary>
        private sealed class AsyncReceiveWorkItem : RpcWorkItem, IDispatchThreadPoolTarget
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            void IDispatchThreadPoolTarget.Dispatch()
            {
                Connection.AsyncDispatch(this);
            }
        }

        /// <summary>
        /// Runs the bytes receiver on its own pool for one blob. The receive stream's segments are
        /// owned by this item and are cleaned up whatever the outcome.
        /// </summary>
        internal sealed class BytesWorkItem : IDispatchThreadPoolTarget
        {
            public RpcConnection Connection;
            public ReceiveStream Bytes;

            public void Dispatch()
            {
                try
                {
                    Connection.m_bytesReceiver.BytesReceived(Connection, Bytes);
                }
                catch (Exception exception)
                {
                    Log.Rpc.TraceError("BytesWorkItem.Dispatch - Error: {0}", exception);
                }
                finally
                {
                    Bytes.Cleanup();
                }
            }
        }
        #endregion
    }
}
