/*
 * Runs the client side of an RPC-over-WebSocket link. On first connect it builds the encoders,
 * proxy factories, service dispatchers and dispatch pools. It then performs a handshake for each
 * outbound connection and tracks live connections until stop or dispose. Start and stop state
 * lives in m_internalStopAsyncTask under ThisLock: null means started, and a non-null task means
 * stopped or stopping. ConnectExAsync lets a private ConnectHandler read the server's accept
 * packet, then hands the transport to an RpcConnection and raises the accepted, connecting and
 * connected events in that order. StopAsync disconnects a snapshot of the connections, cancels
 * pending calls and clears per-start state, and Dispose runs a stop and then resets the state so
 * the client can start again.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.WebSockets;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Obrotro.Networking.WebSocket.Core;
using Obrotro.Networking.WebSocket.Resources;
using Obrotro.Networking.WebSocket.Tracing;

namespace Obrotro.Networking.WebSocket.Rpc
{
    /// <summary>
    /// RPC client.
    /// </summary>
    [SuppressMessage("Microsoft.Maintainability", "CA1506:AvoidExcessiveClassCoupling")]
    public class RpcClient : IRpcBytesReceiver, IDisposable
    {
        internal const string ObrotroRpcConnectionId = "X-Obrotro-Rpc-ConnectionId";
        /// <summary>
        /// Offered before RpcSubProtocol when bytes are enabled in the options; m_bytesEnabled
        /// becomes true after a connect only if the server selects this name.
        /// </summary>
        internal const string RpcPlusBytesSubProtocol = "RpcPlusBytes";
        /// <summary>
        /// Offered on every connect, so a server without bytes support can still pick plain RPC.
        /// </summary>
        internal const string RpcSubProtocol = "Rpc";

        /// <summary>
        /// The encoder and decoder are built by CreateEncoders at start and set to null by
        /// ResetNonDisposables on stop; the handshake decoder in ConnectExAsync reads m_decoder, so
        /// it must be set before a connect.
        /// </summary>
        internal IRpcEncoder m_encoder;
        internal IRpcDecoder m_decoder;
        /// <summary>
        /// Set back to 0 by ResetNonDisposables on every stop.
        /// </summary>
        internal int m_messageId;
        /// <summary>
        /// Created with an ordinal comparer at start and set to null on stop; CancelCalls and
        /// EnumerateCalls treat null as no outstanding calls.
        /// </summary>
        internal ConcurrentDictionary<string, ResultHandlerBase> m_resultHandlers;
        /// <summary>
        /// Keyed by proxy ServiceId with ordinal comparison; null before the first start and again
        /// after each stop.
        /// </summary>
        internal Dictionary<string, ProxyFactoryAndServiceIndex> m_proxyFactories;
        /// <summary>
        /// Sorted ordinally by ServiceId, and each entry's m_serviceIndex equals its position in
        /// this array.
        /// </summary>
        internal RpcService[] m_rpcServices;
        /// <summary>
        /// Each pool falls back to StaticClrDispatchThreadPool.Instance when RpcOptions leaves it
        /// null; EnsureStartedAsync assigns all six.
        /// </summary>
        internal IDispatchThreadPool m_oneWaydispatchThreadPool;
        internal IDispatchThreadPool m_dispatchThreadPool;
        internal IDispatchThreadPool m_asyncDispatchThreadPool;
        internal IDispatchThreadPool m_bytesDispatchThreadPool;
        internal IDispatchThreadPool m_sendQueueThreadPool;
        internal IDispatchThreadPool m_streamingQueueThreadPool;
        /// <summary>
        /// Keyed by the connection id from the server's accept packet; InternalStopAsync replaces
        /// the whole dictionary rather than clearing it.
        /// </summary>
        internal ConcurrentDictionary<string, RpcConnection> m_connections;
        /// <summary>
        /// Wraps whichever dictionary m_connections currently holds, and is rebuilt each time
        /// m_connections is replaced so that Connections follows the live set.
        /// </summary>
        private ReadOnlyDictionary<string, RpcConnection> m_readOnlyConnections;
        internal RpcBytesService m_bytesService;
        /// <summary>
        /// Both counters are updated with Interlocked.Add by ConnectHandler during the handshake,
        /// while the public getters read them with plain loads.
        /// </summary>
        internal long m_transportBytesReceived;
        internal long m_transportBytesSent;
        internal TimeSpan m_sendTimeout = DefaultSendTimeout;
        internal RpcOptions m_options;
        /// <summary>
        /// Starts from the options default, but each successful connect overwrites it with whether
        /// the server chose RpcPlusBytesSubProtocol, so it reflects the most recent connection.
        /// </summary>
        internal bool m_bytesEnabled = RpcOptions.DefaultBytesEnabled;
        internal TimeSpan m_connectTimeout = DefaultConnectTimeout;
        /// <summary>
        /// Null leaves the ClientWebSocket's own keep-alive default in place.
        /// </summary>
        private TimeSpan? m_keepAliveInterval;
        private object m_tag;
        /// <summary>
        /// Null means started, a completed task means stopped, and an unfinished task means a stop
        /// is running. The initial completed result marks a new client as stopped, so StopAsync on
        /// it returns false.
        /// </summary>
        private Task<bool> m_internalStopAsyncTask = Task.FromResult(false);

        /// <summary>
        /// Gets the default stop timeout.
        /// </summary>
        public static TimeSpan DefaultStopTimeout
        {
            get { return TimeSpan.FromSeconds(10); }
        }

        /// <summary>
        /// Gets the default send timeout.
        /// </summary>
        public static TimeSpan DefaultSendTimeout
        {
            get { return TimeSpan.FromMinutes(60); }
        }

        /// <summary>
        /// Gets the lowest send timeout.
        /// </summary>
        public static TimeSpan LowestSendTimeout
        {
            get { return TimeSpan.FromSeconds(1); }
        }

        /// <summary>
        /// Gets the highest send timeout.
        /// </summary>
        public static TimeSpan HighestSendTimeout
        {
            // Int32.MaxValue milliseconds, about 24.8 days.
            get { return TimeSpan.FromMilliseconds(Int32.MaxValue); }
        }

        /// <summary>
        /// Gets or sets the Send Timeout.
        /// </summary>
        public TimeSpan SendTimeout
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get { return m_sendTimeout; }
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            set
            {
                // Out-of-range values are clamped rather than rejected: 500 ms becomes 1 s, and
                // anything above HighestSendTimeout becomes HighestSendTimeout.
                if (value < LowestSendTimeout)
                {
                    value = LowestSendTimeout;
                }
                if (value > HighestSendTimeout)
                {
                    value = HighestSendTimeout;
                }
                m_sendTimeout = value;
            }
        }

        /// <summary>
        /// Gets a value indicating whether this <see cref="RpcClient"/> is started.
        /// </summary>
        public bool IsStarted
        {
            // MarkAsStarted sets the stop task to null, and StopAsync stores a new task before the
            // stop runs, so this turns false as soon as a stop begins, not when it ends.
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get { return m_internalStopAsyncTask == null; }
        }

        /// <summary>
        /// Gets RPCOptions.
        /// </summary>
        public RpcOptions Options
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get { return m_options; }
            set
            {
                // Options are frozen while started; EnsureStartedAsync also sets IsReadOnly on the
                // options object, and ResetNonDisposables clears it on stop.
                if (IsStarted)
                {
                    throw new InvalidOperationException("Options cannot be changed while started.");
                }
                m_options = value;
            }
        }

        /// <summary>
        /// Gets the collection of connections.
        /// </summary>
        public IReadOnlyDictionary<string, RpcConnection> Connections
        {
            // Returns the view that exists at the moment of the call; after a stop replaces the
            // dictionary, a view obtained earlier keeps showing the old connections.
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get { return m_readOnlyConnections; }
        }

        /// <summary>
        /// Occurs when bytes arrive.
        /// </summary>
        public event EventHandler<RpcBytesReceivedEventArgs> BytesReceived;

        /// <summary>
        /// Occurs when restarted.
        /// </summary>
        [SuppressMessage("Microsoft.Naming", "CA1710:IdentifiersShouldHaveCorrectSuffix")]
        [SuppressMessage("Microsoft.Design", "CA1009:DeclareEventHandlersCorrectly")]
        public event AsyncEventHandler<EventArgs> RestartedAsync;

        /// <summary>
        /// Occurs when stopped.
        /// </summary>
        [SuppressMessage("Microsoft.Naming", "CA1710:IdentifiersShouldHaveCorrectSuffix")]
        [SuppressMessage("Microsoft.Design", "CA1009:DeclareEventHandlersCorrectly")]
        public event AsyncEventHandler<EventArgs> StoppedAsync;

        /// <summary>
        /// Gets or sets a tag associated with this object.
        /// </summary>
        public object Tag
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get { return m_tag; }
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            set { m_tag = value; }
        }

        /// <summary>
        /// Number of transport bytes received
        /// This value can be read from any thread and is not synchronized.
        /// </summary>
        public long TransportBytesReceived
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get { return m_transportBytesReceived; }
        }

        /// <summary>
        /// Number of transport bytes sent
        /// This value can be read from any thread and is not synchronized.
        /// </summary>
        public long TransportBytesSent
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get { return m_transportBytesSent; }
        }

        /// <summary>
        /// Gets the default connect timeout.
        /// </summary>
        public static TimeSpan DefaultConnectTimeout
        {
            get { return TimeSpan.FromSeconds(60); }
        }

        /// <summary>
        /// Gets the lowest connect timeout.
        /// </summary>
        public static TimeSpan LowestConnectTimeout
        {
            get { return TimeSpan.FromSeconds(1); }
        }

        /// <summary>
        /// Gets or sets the connect timeout.
        /// </summary>
        public TimeSpan ConnectTimeout
        {
            get => m_connectTimeout;
            set
            {
                // Only a lower bound applies: values under 1 s become 1 s, and there is no upper
                // clamp.
                if (value < LowestConnectTimeout)
                {
                    value = LowestConnectTimeout;
                }
                
                m_connectTimeout = value;
            }
        }

        /// <summary>
        /// Gets or sets the KeepAlive interval.
        /// </summary>
        public TimeSpan? KeepAliveInterval
        {
            get => m_keepAliveInterval;
            set
            {
                // The value is copied into each ClientWebSocket when ConnectExAsync creates it, so
                // it cannot change while started.
                if (IsStarted)
                {
                    throw new InvalidOperationException("KeepAliveInterval cannot be changed after started.");
                }
                m_keepAliveInterval = value;
            }
        }

        /// <summary>
        /// OnClientConnectionAcceptedAsync logs and swallows handler exceptions, so a throwing
        /// handler does not refuse the connection. Setting RejectReason on the arguments does
        /// refuse it: ConnectExAsync then throws ConnectionRejectedException and closes the
        /// transport.
        /// </summary>
        [SuppressMessage("Microsoft.Naming", "CA1710:IdentifiersShouldHaveCorrectSuffix")]
        [SuppressMessage("Microsoft.Design", "CA1009:DeclareEventHandlersCorrectly")]
        /// <summary>
        /// Occurs after the ACCEPT packet from the server is received and the application has a chance to reject the connection.
        /// Note that this does not allow the application to modify the AcceptData since the client has already send back a
        /// CONNECT-ACK packet (i.e. acting as the client and sending the final packet).
        ///
        /// </summary>
        public event AsyncEventHandler<RpcClientConnectionAcceptedEventArgs> ClientConnectionAcceptedAsync;

        /// <summary>
        /// Raised after the transport's handler is switched to the RpcConnection, but before the
        /// connection is added to Connections and before RpcConnection.OnConnected runs.
        /// </summary>
        [SuppressMessage("Microsoft.Naming", "CA1710:IdentifiersShouldHaveCorrectSuffix")]
        [SuppressMessage("Microsoft.Design", "CA1009:DeclareEventHandlersCorrectly")]
        /// <summary>
        /// Occurs after the Accept event, but before the WebSocket is officially connected. This allows the connection to send data at this point. 
        /// </summary>
        public event AsyncEventHandler<RpcClientConnectedEventArgs> ClientConnectingAsync;


        /// <summary>
        /// Raised after the connection is in Connections and OnConnected has run; ConnectExAsync
        /// awaits it before returning.
        /// </summary>
        [SuppressMessage("Microsoft.Naming", "CA1710:IdentifiersShouldHaveCorrectSuffix")]
        [SuppressMessage("Microsoft.Design", "CA1009:DeclareEventHandlersCorrectly")]
        /// <summary>
        /// Occurs after the WebSocket is established. 
        /// </summary>
        public event AsyncEventHandler<RpcClientConnectedEventArgs> ClientConnectedAsync;

        /// <summary>
        /// Raised through OnDisconnectingAsync; this class removes the connection from Connections
        /// only later, in OnDisconnectedAsync.
        /// </summary>
        [SuppressMessage("Microsoft.Naming", "CA1710:IdentifiersShouldHaveCorrectSuffix")]
        [SuppressMessage("Microsoft.Design", "CA1009:DeclareEventHandlersCorrectly")]
        /// <summary>
        /// Occurs when the connection is being disconnected
        /// </summary>
        public event AsyncEventHandler<RpcClientDisconnectedEventArgs> ClientDisconnectingAsync;

        /// <summary>
        /// Raised after OnDisconnectedAsync has taken the connection out of the current connections
        /// dictionary.
        /// </summary>
        [SuppressMessage("Microsoft.Naming", "CA1710:IdentifiersShouldHaveCorrectSuffix")]
        [SuppressMessage("Microsoft.Design", "CA1009:DeclareEventHandlersCorrectly")]
        /// <summary>
        /// Occurs after the WebSocket is disconnected
        /// </summary>
        public event AsyncEventHandler<RpcClientDisconnectedEventArgs> ClientDisconnectedAsync;

        /// <summary>
        /// Guards the start, stop and dispose state (m_internalStopAsyncTask and m_isDisposed).
        /// Monitor locks are reentrant, so MarkAsStarted can take this lock while
        /// EnsureStartedAsync already holds it.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1051:DoNotDeclareVisibleInstanceFields")]
        protected readonly object ThisLock = new object();

        /// <summary>
        /// Initializes a new instance of the <see cref="RpcClient"/> class.
        /// </summary>
        public RpcClient(RpcOptions rpcOptions = null)
        {
            m_connections = new ConcurrentDictionary<string, RpcConnection>();
            // ReadOnlyDictionary wraps the dictionary rather than copying it, so connections added
            // later appear in Connections.
            m_readOnlyConnections = new ReadOnlyDictionary<string, RpcConnection>(m_connections);
            // Null options are replaced with a fresh RpcOptions, so the constructor always leaves
            // m_options set.
            m_options = rpcOptions ?? new RpcOptions();
        }

        #region Connects
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public Task<RpcConnection> ConnectAsync(Uri remoteUri)
        {
            // Unlike the overloads that take ConnectOptions, this passes CancellationToken.None,
            // so no ConnectTimeout applies and the connect runs until it succeeds or fails.
            return ConnectAsync(remoteUri, null, CancellationToken.None);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public Task<RpcConnection> ConnectAsync(Uri remoteUri, ConnectOptions connectOptions)
        {
            // Uses the ConnectTimeout property as it stands at the time of this call.
            return ConnectAsync(remoteUri, connectOptions, this.ConnectTimeout);
        }

        public async Task<RpcConnection> ConnectAsync(Uri remoteUri, ConnectOptions connectOptions, TimeSpan connectTimeout)
        {
            // The source cancels its token once connectTimeout elapses; disposing it at the end of
            // the using block stops the timer.
            using (var cancellationTokenSource = new CancellationTokenSource(connectTimeout))
            {
                try
                {
                    var result = await ConnectExAsync(remoteUri, connectOptions, cancellationTokenSource.Token).ConfigureAwait(false);
                    // Item1 is the connection; the accept arguments in Item2 are dropped.
                    return result.Item1;
                }
                catch (TaskCanceledException ex)
                {
                    // HandleTaskCanceledException may turn the cancellation into a
                    // TimeoutException; if it returns instead, the original exception is rethrown
                    // unchanged.
                    this.HandleTaskCanceledException(ex, remoteUri);
                    throw;
                }
            }
        }

        public async Task<RpcConnection> ConnectAsync(Uri remoteUri, ConnectOptions connectOptions, CancellationToken cancellationToken)
        {
            var result = await ConnectExAsync(remoteUri, connectOptions, cancellationToken).ConfigureAwait(false);
            return result.Item1;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [SuppressMessage("Microsoft.Design", "CA1006:DoNotNestGenericTypesInMemberSignatures")]
        public Task<Tuple<RpcConnection, RpcClientConnectionAcceptedEventArgs>> ConnectExAsync(Uri remoteUri)
        {
            // Like ConnectAsync(Uri), this applies no timeout, because the token can never be
            // cancelled.
            return ConnectExAsync(remoteUri, null, CancellationToken.None);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [SuppressMessage("Microsoft.Design", "CA1006:DoNotNestGenericTypesInMemberSignatures")]
        public Task<Tuple<RpcConnection, RpcClientConnectionAcceptedEventArgs>> ConnectExAsync(Uri remoteUri, ConnectOptions connectOptions)
        {
            return ConnectExAsync(remoteUri, connectOptions, this.ConnectTimeout);
        }

        [SuppressMessage("Microsoft.Design", "CA1006:DoNotNestGenericTypesInMemberSignatures")]
        public async Task<Tuple<RpcConnection, RpcClientConnectionAcceptedEventArgs>> ConnectExAsync(Uri remoteUri, ConnectOptions connectOptions, TimeSpan connectTimeout)
        {
            using (var cancellationTokenSource = new CancellationTokenSource(connectTimeout))
            {
                try
                {
                    return await ConnectExAsync(remoteUri, connectOptions, cancellationTokenSource.Token).ConfigureAwait(false);
                }
                catch (TaskCanceledException ex)
                {
                    this.HandleTaskCanceledException(ex, remoteUri);
                    throw;
                }
            }
        }

        private void HandleTaskCanceledException(TaskCanceledException exception, Uri remoteUri)
        {
            // If the exception's token reports no cancellation request, this throws a
            // TimeoutException naming the URI and ConnectTimeout, with the original as the inner
            // exception; otherwise it returns and the caller rethrows.
            if (!exception.CancellationToken.IsCancellationRequested)
            {
                //it wasn't the cancellation token itself. across awaits so stack trace is lost. let's throw timeout exception
                throw new TimeoutException(
                    string.Format(CultureInfo.CurrentCulture, "Timed out trying to connect to: \"{0}\". ConnectTimeout={1}.", remoteUri, this.ConnectTimeout), exception);
            }
        }

        [SuppressMessage("Microsoft.Design", "CA1006:DoNotNestGenericTypesInMemberSignatures")]
        public async Task<Tuple<RpcConnection, RpcClientConnectionAcceptedEventArgs>> ConnectExAsync(Uri remoteUri, ConnectOptions connectOptions, CancellationToken cancellationToken)
        {
            // Builds encoders, proxies and pools on first use; m_decoder and m_sendQueueThreadPool
            // used below come from this step.
            await EnsureStartedAsync().ConfigureAwait(false);

            var webSocket = new ClientWebSocket();
            if (m_keepAliveInterval.HasValue)
            {
                webSocket.Options.KeepAliveInterval = m_keepAliveInterval.Value;
            }
            if (connectOptions != null)
            {
                // The client adds its own subprotocols below, so any supplied by the caller are
                // refused before Apply copies the other options onto the socket.
                if (connectOptions.SubProtocols.Count > 0)
                {
                    throw new InvalidOperationException("SubProtocols cannot be specified for RPC");
                }
                connectOptions.Apply(webSocket);
            }
            // Subprotocols are offered in this order: the bytes-capable one first, then plain Rpc.
            if (m_options.m_bytesEnabled)
            {
                webSocket.Options.AddSubProtocol(RpcPlusBytesSubProtocol);
            }
            webSocket.Options.AddSubProtocol(RpcSubProtocol);
            try
            {
                await webSocket.ConnectAsync(remoteUri, cancellationToken).ConfigureAwait(false);
                // SubProtocol holds the server's choice, so bytes are enabled only when the server
                // accepted RpcPlusBytesSubProtocol.
                m_bytesEnabled = RpcPlusBytesSubProtocol == webSocket.SubProtocol;
            }
            catch (WebSocketException ex)
            {
                if (connectOptions != null && connectOptions.TraceExceptions)
                {
                    Log.Rpc.TraceError("RpcClient.ConnectExAsync - Error: {0}", ex);
                }
                // A refusal at the HTTP level during the upgrade arrives as a WebException inner
                // exception carrying an HttpWebResponse; its status description becomes the
                // rejection message. Other socket errors are rethrown as they are.
                var iex = ex.InnerException as System.Net.WebException;
                if (iex != null)
                {
                    var httpResponse = iex.Response as System.Net.HttpWebResponse;
                    if (httpResponse != null)
                    {
                        throw new ConnectionRejectedException(httpResponse.StatusDescription, ex);
                    }
                }
                throw;
            }

            // The transport exists only once the socket is open; from here on, the catch below
            // closes it on every failure path.
            var transport = CreateTransport(webSocket);

            string reason = null;
            try
            {
                // The callback decodes only the first datagram, which becomes the accept packet.
                // With m_dumpSerialization set, ToText reads the stream first, so Position is
                // reset to 0 for Decode to read the packet from its start.
                ConnectHandler connectHandler = new ConnectHandler(this, receiveStream =>
                {
                    if (m_options.m_dumpSerialization)
                    {
                        m_decoder.ToText<RpcPacket>(receiveStream);
                        receiveStream.Position = 0;
                    }
                    return this.m_decoder.Decode<RpcPacket>(receiveStream);
                });
                // Cancelling the token makes the handshake task cancelled;
                // ThrowIfCancellationRequested handles a token that was already cancelled before
                // the transport starts.
                cancellationToken.Register(() => connectHandler.TrySetCanceled());
                cancellationToken.ThrowIfCancellationRequested();

                // The handler must be in place before Start, so that the first datagram reaches
                // ConnectHandler rather than an RpcConnection that does not exist yet.
                transport.DatagramHandler = connectHandler;
                transport.Start();

                await connectHandler.Task.ConfigureAwait(false);

                // The server assigns the connection id; it becomes the key in m_connections and is
                // passed to the transport's gateway header.
                string connectionId = connectHandler.AcceptPacket.ConnectReply.ConnectionId;
                transport.InitGatewayHeader(connectionId);

                var acceptEventArgs = new RpcClientConnectionAcceptedEventArgs(remoteUri, connectOptions, connectionId, connectHandler.AcceptPacket.ConnectReply.AcceptData, cancellationToken);

                // The transport can close during any await, and ConnectHandler then records
                // DisconnectedException. The check after each step makes a close that arrives
                // after the accept packet still fail the connect.
                if (connectHandler.DisconnectedException != null)
                {
                    throw connectHandler.DisconnectedException;
                }

                cancellationToken.ThrowIfCancellationRequested();

                // The RpcConnection built below takes AcceptData and AcceptTag from these
                // arguments, after handlers have seen them.
                await OnClientConnectionAcceptedAsync(acceptEventArgs).ConfigureAwait(false);
                if (acceptEventArgs.RejectReason != null)
                {
                    throw new ConnectionRejectedException(acceptEventArgs.RejectReason);
                }
                var rpcConnection = new RpcConnection(this, true, connectionId, transport, acceptEventArgs.AcceptData, acceptEventArgs.AcceptTag);
                // New datagrams now go straight to the RpcConnection. SetConnection releases any
                // datagram that ConnectHandler took after the accept packet: that datagram blocks
                // until this call and is then forwarded.
                transport.DatagramHandler = rpcConnection;
                connectHandler.SetConnection(rpcConnection);

                if (connectHandler.DisconnectedException != null)
                {
                    throw connectHandler.DisconnectedException;
                }

                cancellationToken.ThrowIfCancellationRequested();

                var eventArgs = new RpcClientConnectedEventArgs(rpcConnection, acceptEventArgs);
                await OnClientConnectingAsync(eventArgs).ConfigureAwait(false);
                // The connection is listed only after ClientConnectingAsync completes; TryAdd
                // leaves an existing entry with the same id in place.
                m_connections.TryAdd(connectionId, rpcConnection);
                // OnConnected runs after the connection is listed and before ClientConnectedAsync
                // is raised.
                rpcConnection.OnConnected(eventArgs);

                await OnClientConnectedAsync(eventArgs).ConfigureAwait(false);

                var result = Tuple.Create(rpcConnection, acceptEventArgs);

                if (connectHandler.DisconnectedException != null)
                {
                    throw connectHandler.DisconnectedException;
                }

                cancellationToken.ThrowIfCancellationRequested();

                return result;
            }
            catch (Exception ex)
            {
                // If the client was disposed during the connect, the transport is closed with
                // ClientDisposed and the error is replaced with ObjectDisposedException.
                if (this.IsDisposed)
                {
                    try
                    {
                        await transport.CloseAsync(DisconnectedReason.ClientDisposed, null).ConfigureAwait(false);
                    }
                    catch
                    { }
                    throw new ObjectDisposedException(GetType().FullName);
                }
                if (connectOptions != null && connectOptions.TraceExceptions)
                {
                    Log.Rpc.TraceError("RpcClient.ConnectExAsync - Error: {0}", ex);
                }

                // GetBaseException reaches the innermost exception, so a rejection raised by the
                // RejectReason check or by DisconnectedAsync still supplies its message as the
                // close reason; other errors close with a null reason.
                ConnectionRejectedException ce = ex.GetBaseException() as ConnectionRejectedException;
                reason = ce != null ? ce.Message : null;

                try
                {
                    // Close failures are swallowed so that the caller sees the original exception.
                    await transport.CloseAsync(DisconnectedReason.ErrorConnecting, reason).ConfigureAwait(false);
                }
                catch
                { }
                throw;
            }
        }
        #endregion

        /// <summary>
        /// Restarts the stopped client.
        /// </summary>
        public virtual async Task RestartAsync()
        {
            using (Log.Rpc.TraceEntryExit("RpcClient.RestartAsync"))
            {
                // A disposed client is not revived here; the method logs and returns.
                if (IsDisposed)
                {
                    Log.Rpc.TraceWarning("RpcClient.RestartAsync - Already disposed. Restart cancelled.");
                    return;
                }
                try
                {
                    // Stop errors are ignored so that a restart always goes on to Dispose and a
                    // new start.
                    await StopAsync().ConfigureAwait(false);
                }
                catch
                { /*NOOP*/ }

                // Dispose leaves m_internalStopAsyncTask as a completed task, which MarkAsStarted
                // requires; MarkAsStarted then clears m_isDisposed and re-registers the finalizer.
                Dispose();

                await EnsureStartedAsync().ConfigureAwait(false);
                // RestartedAsync is raised only after the start steps succeed; if the start fails,
                // the exception propagates and the event is skipped.
                await OnRestartedAsync().ConfigureAwait(false);
            }
        }

        protected virtual async Task OnClientConnectionAcceptedAsync(RpcClientConnectionAcceptedEventArgs eventArgs)
        {
            using (Log.Rpc.TraceEntryExit("RpcClient.OnClientConnectionAcceptedAsync"))
            {
                // The handler is copied to a local before the null check, so an unsubscribe
                // between the check and the call cannot null it. Exceptions from handlers are
                // caught and logged, and never reach the connect flow.
                var handler = this.ClientConnectionAcceptedAsync;
                if (handler != null)
                {
                    try
                    {
                        await handler.InvokeAsync(eventArgs).ConfigureAwait(false);
                    }
                    catch (Exception ex)
                    {
                        // After disposal, handler failures are dropped without logging.
                        if (!this.IsDisposed)
                        {
                            Log.Rpc.TraceError("RpcClient.OnClientConnectionAcceptedAsync - Error: {0}", ex);
                        }
                    }
                }
            }
        }

        protected virtual async Task OnClientConnectingAsync(RpcClientConnectedEventArgs eventArgs)
        {
            using (Log.Rpc.TraceEntryExit("RpcClient.OnClientConnectingAsync"))
            {
                // Same pattern as the accepted event: copied handler, with exceptions logged and
                // not propagated.
                var handler = this.ClientConnectingAsync;
                if (handler != null)
                {
                    try
                    {
                        await handler.InvokeAsync(eventArgs).ConfigureAwait(false);
                    }
                    catch (Exception ex)
                    {
                        if (!this.IsDisposed)
                        {
                            Log.Rpc.TraceError("RpcClient.OnClientConnectingAsync - Error: {0}", ex);
                        }
                    }
                }
            }
        }

        protected virtual async Task OnClientConnectedAsync(RpcClientConnectedEventArgs eventArgs)
        {
            using (Log.Rpc.TraceEntryExit("RpcClient.OnClientConnectedAsync"))
            {
                // Same pattern as the other raisers: an exception here does not fail
                // ConnectExAsync.
                var handler = this.ClientConnectedAsync;
                if (handler != null)
                {
                    try
                    {
                        await handler.InvokeAsync(eventArgs).ConfigureAwait(false);
                    }
                    catch (Exception ex)
                    {
                        if (!this.IsDisposed)
                        {
                            Log.Rpc.TraceError("RpcClient.OnClientConnectedAsync - Error: {0}", ex);
                        }
                    }
                }
            }
        }

        internal virtual async Task OnDisconnectingAsync(RpcConnection rpcConnection, DisconnectedReason reason, Exception exceptionCaught)
        {
            using (Log.Rpc.TraceEntryExit("RpcClient.OnDisconnectingAsync"))
            {
                // Only builds the arguments and raises ClientDisconnectingAsync; the connection
                // stays in m_connections until OnDisconnectedAsync runs.
                await OnClientDisconnectingAsync(new RpcClientDisconnectedEventArgs(rpcConnection, reason, exceptionCaught)).ConfigureAwait(false);
            }
        }

        protected virtual async Task OnClientDisconnectingAsync(RpcClientDisconnectedEventArgs eventArgs)
        {
            var handler = this.ClientDisconnectingAsync;
            if (handler != null)
            {
                try
                {
                    await handler.InvokeAsync(eventArgs).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    if (!this.IsDisposed)
                    {
                        Log.Rpc.TraceError("RpcClient.ClientDisconnectingAsync - Error: {0}", ex);
                    }
                }
            }
        }

        internal virtual async Task OnDisconnectedAsync(RpcConnection rpcConnection, DisconnectedReason reason, Exception exceptionCaught)
        {
            using (Log.Rpc.TraceEntryExit("RpcClient.OnDisconnectedAsync"))
            {
                // The connection is removed before the event, so handlers already see Connections
                // without it. If a stop has replaced the dictionary, the id is absent and
                // TryRemove just returns false.
                m_connections.TryRemove(rpcConnection.ConnectionId, out RpcConnection removedConnection);

                await OnClientDisconnectedAsync(new RpcClientDisconnectedEventArgs(rpcConnection, reason, exceptionCaught)).ConfigureAwait(false);
            }
        }

        protected virtual async Task OnClientDisconnectedAsync(RpcClientDisconnectedEventArgs eventArgs)
        {
            var handler = this.ClientDisconnectedAsync;
            if (handler != null)
            {
                try
                {
                    await handler.InvokeAsync(eventArgs).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    if (!this.IsDisposed)
                    {
                        Log.Rpc.TraceError("RpcClient.ClientDisconnectedAsync - Error: {0}", ex);
                    }
                }
            }
        }

        /// <summary>
        /// Ensures the service is started asynchronously.
        /// </summary>
        /// <remarks>
        /// <para>
        /// Calling this is not required; it is for advanced scenarios.
        /// This method is automatically called by <see cref="ConnectAsync(System.Uri)"/>.
        /// </para>
        /// </remarks>
        protected virtual Task EnsureStartedAsync()
        {
            // Fast path: an already started client gets a completed task without queuing any work.
            lock (ThisLock)
            {
                if (m_internalStopAsyncTask == null)
                {
                    //already started.
                    return Task.CompletedTask;
                }
            }

            // The start work runs on the thread pool. The lock is checked again inside, because
            // another caller may have started the client since the first check. Task.Run with a
            // Task-returning lambda returns the inner task.
            return Task.Run(() =>
            {
                try
                {
                    lock (ThisLock)
                    {
                        if (m_internalStopAsyncTask == null)
                        {
                            //already started.
                            return Task.CompletedTask;
                        }
                        // A BytesReceived subscriber and a custom BytesService cannot both be set;
                        // the check runs before anything is marked as started.
                        if (BytesReceived != null && BytesReceived.GetInvocationList().Length > 0 && m_options.m_bytesService != null)
                        {
                            throw new InvalidOperationException("BytesReceived event and Options.BytesService are mutually exclusive");
                        }

                        // The steps below depend on their order. ValidateProxyContracts fills in
                        // the ServiceIds that CreateProxyFactories sorts and keys on, and
                        // CreateDispatchers needs the m_rpcServices prepared just before it.
                        m_options.IsReadOnly = true;
                        // MarkAsStarted throws if the client is already started or a stop is still
                        // running; it also clears the disposed flag.
                        MarkAsStarted();
                        ValidateProxyContracts();
                        // m_rpcServices is set to null on every stop, so the services are sorted
                        // and validated again on each start.
                        if (m_rpcServices == null && m_options.m_rpcServices != null)
                        {
                            m_rpcServices = ValidateAndPrepareServiceContracts(m_options.m_rpcServices);
                        }
                        m_resultHandlers = new ConcurrentDictionary<string, ResultHandlerBase>(StringComparer.Ordinal);

                        m_oneWaydispatchThreadPool = m_options.m_oneWayDispatchThreadPool ?? GetDefaultDispatchThreadPool();
                        m_dispatchThreadPool = m_options.m_dispatchThreadPool ?? GetDefaultDispatchThreadPool();
                        m_asyncDispatchThreadPool = m_options.m_asyncDispatchThreadPool ?? GetDefaultDispatchThreadPool();
                        m_bytesDispatchThreadPool = m_options.m_bytesDispatchThreadPool ?? GetDefaultDispatchThreadPool();
                        m_sendQueueThreadPool = m_options.m_sendQueueThreadPool ?? GetDefaultDispatchThreadPool();
                        m_streamingQueueThreadPool = m_options.m_streamingQueueThreadPool ?? GetDefaultDispatchThreadPool();

                        CreateEncoders();
                        CreateProxyFactories();
                        // The default bytes service resolves the client for any connection by
                        // returning this instance.
                        m_bytesService = m_options.m_bytesService ?? new RpcBytesService<RpcClient>((c) => this);

                        if (m_options.m_rpcServices != null)
                        {
                            CreateDispatchers();
                        }
                    }

                    return Task.CompletedTask;
                }
                catch
                {
                    // A start failure disposes the client, which runs a stop and leaves it
                    // stopped; the exception is then rethrown to the awaiting connect.
                    Dispose();
                    throw;
                }
            });
        }

        private static IDispatchThreadPool GetDefaultDispatchThreadPool()
        {
            return StaticClrDispatchThreadPool.Instance;
        }

        /// <summary>
        /// Returns true when a disposed client is being revived, false otherwise. The stop task
        /// must have run to completion, so a faulted or cancelled stop also raises the in-progress
        /// error until Dispose replaces that task.
        /// </summary>
        protected bool MarkAsStarted()
        {
            bool r = false;
            lock (ThisLock)
            {
                if (m_internalStopAsyncTask == null)
                {
                    throw new InvalidOperationException(MainResources.DatagramClient_Exception_AlreadyStarted);
                }
                if (m_internalStopAsyncTask.Status != TaskStatus.RanToCompletion)
                {
                    throw new InvalidOperationException(MainResources.DatagramClient_Exception_StopAsyncInProgress);
                }
                if (m_isDisposed)
                {
                    r = true;
                    m_isDisposed = false;
                    // Dispose(true) suppressed finalization, so reviving the object registers it
                    // for finalization again.
                    GC.ReRegisterForFinalize(this);
                }
                m_internalStopAsyncTask = null;
            }
            return r;
        }

        /// <summary>
        /// Virtual hook; the base version logs each latency in milliseconds with two decimals, so a
        /// TimeSpan of 12.3456 ms prints as 12.35.
        /// </summary>
        protected internal virtual void OnRpcRoundtrip(RpcConnection rpcConnection, string messageId, string serviceId, string operationId, TimeSpan localElapsed, TimeSpan remoteElapsed, TimeSpan sendLatency, TimeSpan networkLatency, TimeSpan dispatchLatency, TimeSpan totalLatency)
        {
            Log.Rpc.TraceInformation("RpcClient.OnRpcRoundtrip - [MessageId=\"{0}\", ServiceId=\"{1}\", OperationId=\"{2}\", Local={3:0.00}, Remote={4:0.00}, SL={5:0.00}, NL={6:0.00}, DL={7:0.00}, TL={8:0.00}]",
                messageId, serviceId, operationId, localElapsed.TotalMilliseconds, remoteElapsed.TotalMilliseconds, sendLatency.TotalMilliseconds, networkLatency.TotalMilliseconds, dispatchLatency.TotalMilliseconds, totalLatency.TotalMilliseconds);
        }

        protected internal virtual async Task OnRestartedAsync()
        {
            using (Log.Rpc.TraceEntryExit("RpcClient.OnRestartedAsync"))
            {
                // Same handler pattern as the connection events: errors are logged unless
                // disposed, and never rethrown.
                var handler = this.RestartedAsync;
                if (handler != null)
                {
                    try
                    {
                        await handler.InvokeAsync().ConfigureAwait(false);
                    }
                    catch (Exception ex)
                    {
                        if (!this.IsDisposed)
                        {
                            Log.Rpc.TraceError("RpcClient.OnRestartedAsync - Error: {0}", ex);
                        }
                    }
                }
            }
        }

        protected virtual async Task OnStoppedAsync()
        {
            using (Log.Rpc.TraceEntryExit("RpcClient.OnStoppedAsync"))
            {
                // Handler errors are swallowed here, so they are not collected into
                // InternalStopAsync's exception list.
                var handler = this.StoppedAsync;
                if (handler != null)
                {
                    try
                    {
                        await handler.InvokeAsync().ConfigureAwait(false);
                    }
                    catch (Exception ex)
                    {
                        if (!this.IsDisposed)
                        {
                            Log.Rpc.TraceError("RpcClient.OnStoppedAsync - Error: {0}", ex);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Uses the send-queue pool assigned in EnsureStartedAsync, so it must run after start;
        /// ConnectExAsync calls it only after EnsureStartedAsync.
        /// </summary>
        internal virtual RpcWebSocketTransport CreateTransport(System.Net.WebSockets.WebSocket webSocket)
        {
            return new RpcWebSocketTransport(webSocket, m_options.m_sendMultipleAcks, m_sendQueueThreadPool);
        }

        internal virtual RpcConnection LookupConnectionForForwarding(Guid connectionId)
        {
            // Keys are strings, so the Guid is formatted with ToString(): lowercase hex in
            // 8-4-4-4-12 groups. Only an id stored in exactly that form matches, and null is
            // returned when there is no match.
            RpcConnection rpcConnection;
            m_connections.TryGetValue(connectionId.ToString(), out rpcConnection);
            return rpcConnection;
        }

        /// <summary>
        /// Virtual, so a derived type can replace the NotSupportedException with real gateway
        /// handling.
        /// </summary>
        internal virtual void HandleInterGatewayNotFound(RpcConnection rpcConnection, string interGatewayId)
        {
            throw new NotSupportedException("An RpcHubInterGateway instance must be configured and passed in to StartServerAsync in order to support gateway functionality.");
        }

        /// <summary>
        /// Virtual, like HandleInterGatewayNotFound; the base client always throws.
        /// </summary>
        internal virtual void HandleGatewayDestinationNotFound(RpcConnection rpcConnection, string destinationId)
        {
            throw new NotSupportedException("Client Hub must be started with StartGatewayClientAsync to support gateway functionality.");
        }

        /// <summary>
        /// Serves as the transport's datagram handler during the handshake. Its own task completes
        /// when the first datagram decodes, and faults on a decode error, a disconnect or
        /// cancellation. m_connectionTcs later holds the RpcConnection that takes over the
        /// datagrams that follow.
        /// </summary>
        private sealed class ConnectHandler : TaskCompletionSource<object>, IDatagramHandler
        {
            readonly TaskCompletionSource<IDatagramHandler> m_connectionTcs = new TaskCompletionSource<IDatagramHandler>();
            public RpcPacket AcceptPacket;
            public Exception DisconnectedException;
            private readonly Func<ReceiveStream, RpcPacket> m_getAcceptPacket;
            private readonly RpcClient m_rpcOwner;

            public ConnectHandler(RpcClient owner, Func<ReceiveStream, RpcPacket> getAcceptPacket)
            {
                m_rpcOwner = owner;
                m_getAcceptPacket = getAcceptPacket;
            }

            public void SetConnection(IDatagramHandler connection)
            {
                m_connectionTcs.SetResult(connection);
            }

            bool IDatagramHandler.IsClient
            {
                get { return true; }
            }

            void IDatagramHandler.DatagramReceived(ReceiveStream receiveStream)
            {
                // A null AcceptPacket marks the first datagram; every later one is passed on to
                // the connection.
                if (AcceptPacket == null)
                {
                    try
                    {
                        // Received bytes are counted on the owner, because no RpcConnection exists
                        // yet to count them.
                        Interlocked.Add(ref m_rpcOwner.m_transportBytesReceived, receiveStream.GetLength());

                        AcceptPacket = m_getAcceptPacket(receiveStream);

                        TrySetResult(null);
                    }
                    catch (Exception ex)
                    {
                        // A decode failure faults the handshake task, and ConnectExAsync's await
                        // rethrows it.
                        TrySetException(ex);
                    }
                }
                else
                {
                    // Result blocks the receiving thread until ConnectExAsync calls SetConnection,
                    // then hands the datagram to the RpcConnection.
                    m_connectionTcs.Task.Result.DatagramReceived(receiveStream);
                }
            }

            Task IDatagramHandler.DisconnectedAsync(DisconnectedReason reason, Exception exceptionCaught)
            {
                // A close with no exception is read as the server refusing the connection. Either
                // error is kept in DisconnectedException for the checks in ConnectExAsync.
                // The TrySet calls do nothing once the handshake has finished.
                if (exceptionCaught != null)
                {
                    DisconnectedException = exceptionCaught;
                    TrySetException(exceptionCaught);
                }
                else
                {
                    DisconnectedException = new ConnectionRejectedException("The server closed the connection.");
                    TrySetException(DisconnectedException);
                }

                return System.Threading.Tasks.Task.CompletedTask;
            }

            void IDatagramHandler.AddBytesSent(long count)
            {
                // Sends made while this handler is installed count toward the owner's
                // TransportBytesSent.
                Interlocked.Add(ref m_rpcOwner.m_transportBytesSent, count);
            }
        }

        /// <summary>
        /// Gets a collection of proxy factories.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1024:UsePropertiesWhereAppropriate")]
        [SuppressMessage("Microsoft.Design", "CA1006:DoNotNestGenericTypesInMemberSignatures")]
        public IEnumerable<IRpcProxyFactory<object>> GetProxyFactories()
        {
            // A lazy projection over the dictionary built at start; it is evaluated only when
            // enumerated.
            return m_proxyFactories.Values.Select(factoryAndIndex => factoryAndIndex.Factory);
        }

        /// <summary>
        /// Gets the specified proxy factory.
        /// </summary>
        public IRpcProxyFactory<object> GetProxyFactory(string serviceId)
        {
            // The field is copied to a local so that a concurrent stop setting it to null cannot
            // change it between the check and the lookup. Before start or after stop, the lookup
            // fails with ArgumentException.
            Dictionary<string, ProxyFactoryAndServiceIndex> proxyFactories = m_proxyFactories;
            ProxyFactoryAndServiceIndex factoryAndIndex;
            if (proxyFactories != null && proxyFactories.TryGetValue(serviceId, out factoryAndIndex))
            {
                return factoryAndIndex.Factory;
            }
            throw new ArgumentException(
                string.Format(CultureInfo.CurrentCulture, "Proxy \"{0}\" not found. Are you missing a \"new RpcProxy<...>{{ ServiceId=\"{0}\" }}\" in RpcOptions.Outbound?", serviceId), "serviceId");
        }

        /// <summary>
        /// Gets the specified proxy factory.
        /// </summary>
        public IRpcProxyFactory<TContract> GetProxyFactory<TContract>(string serviceId)
        {
            Dictionary<string, ProxyFactoryAndServiceIndex> proxyFactories = m_proxyFactories;
            ProxyFactoryAndServiceIndex factoryAndIndex;
            if (proxyFactories != null && proxyFactories.TryGetValue(serviceId, out factoryAndIndex))
            {
                // The cast throws InvalidCastException if the factory was built for a different
                // contract.
                return (IRpcProxyFactory<TContract>)factoryAndIndex.Factory;
            }
            throw new ArgumentException(
                string.Format(CultureInfo.CurrentCulture, "Proxy \"{1}\" not found. Are you missing a \"new RpcProxy<{0}>{{ ServiceId=\"{1}\" }}\" in RpcOptions.Outbound?", typeof(TContract).Name, serviceId), "serviceId");
        }

        /// <summary>
        /// Gets the specified proxy factory.
        /// </summary>
        [SuppressMessage("Microsoft.Usage", "CA2208:InstantiateArgumentExceptionsCorrectly")]
        public IRpcProxyFactory<TContract> GetProxyFactory<TContract>()
        {
            Dictionary<string, ProxyFactoryAndServiceIndex> proxyFactories = m_proxyFactories;
            ProxyFactoryAndServiceIndex factoryAndIndex;
            // Looks up by the contract's simple type name, which is the ServiceId that
            // ValidateProxyContracts assigns when none is set. A proxy given a different explicit
            // ServiceId is not found by this overload.
            if (proxyFactories != null && proxyFactories.TryGetValue(typeof(TContract).Name, out factoryAndIndex))
            {
                return (IRpcProxyFactory<TContract>)factoryAndIndex.Factory;
            }
            throw new InvalidOperationException(
                string.Format(CultureInfo.CurrentCulture, "Proxy \"{0}\" not found. Are you missing a \"new RpcProxy<{0}>()\" in RpcOptions.Outbound?", typeof(TContract).Name));
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        void IRpcBytesReceiver.BytesReceived(RpcConnection rpcConnection, Stream stream)
        {
            // The explicit interface member forwards to the virtual hook, so derived types can
            // intercept incoming bytes.
            OnBytesReceived(rpcConnection, stream);
        }

        protected virtual void OnBytesReceived(RpcConnection rpcConnection, Stream stream)
        {
            // Handlers run synchronously on the calling thread and receive the stream as passed
            // in.
            var handler = this.BytesReceived;
            if (handler != null)
            {
                handler(this, new RpcBytesReceivedEventArgs(rpcConnection, stream));
            }
        }

        /// <summary>
        /// Validates contracts after construction. Also 'magically' assigns service ids for services that don't have them.
        /// </summary>
        [SuppressMessage("Microsoft.Usage", "CA2208:InstantiateArgumentExceptionsCorrectly")]
        private void ValidateProxyContracts()
        {
            IEnumerable<RpcProxy> rpcProxies = m_options.m_rpcProxies;
            if (rpcProxies == null)
            {
                return;
            }
            // Duplicates are compared without regard to case, so "Orders" and "orders" are
            // rejected here, even though the factory dictionary built later uses ordinal keys.
            var serviceIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (RpcProxy proxyContract in rpcProxies)
            {
                // Writes into the RpcProxy objects held by the options, so the assigned id stays
                // on them across restarts. Two proxies of the same contract without ids both get
                // its name and fail as duplicates.
                if (proxyContract.ServiceId == null)
                {
                    //automatically assign using contract
                    proxyContract.ServiceId = proxyContract.ContractType.Name;
                }
                if (serviceIds.Contains(proxyContract.ServiceId))
                {
                    throw new
                        InvalidOperationException("Outbound contracts' service ids must be distinct.");
                }
                serviceIds.Add(proxyContract.ServiceId);
            }
        }

        private void CreateProxyFactories()
        {
            IEnumerable<RpcProxy> rpcProxies = m_options.m_rpcProxies;
            if (rpcProxies == null)
            {
                return;
            }
            var proxyFactoryGenericType = typeof(RpcProxyFactory<>);
            var interceptorProxyFactory = typeof(RpcInterceptorProxyFactory<>);

            // Proxies are sorted ordinally by ServiceId, and each gets its position as its index:
            // "Zeta" and "Alpha" become Alpha=0 and Zeta=1. Each factory is built with the client,
            // that index and the proxy; the interceptor variant is used when InterceptorType is
            // set. The result is keyed by each factory's ServiceId.
            m_proxyFactories =
                rpcProxies.OrderBy(proxyContract => proxyContract.ServiceId, StringComparer.Ordinal).Select((proxyContract, index) =>
                    new ProxyFactoryAndServiceIndex(
                        proxyContract.InterceptorType == null
                            ? (IRpcProxyFactory<object>)
                              Activator.CreateInstance(proxyFactoryGenericType.MakeGenericType(proxyContract.ContractType), this, index, proxyContract)
                            : (IRpcProxyFactory<object>)
                              Activator.CreateInstance(interceptorProxyFactory.MakeGenericType(proxyContract.ContractType), this, index, proxyContract),
                        index)).ToDictionary(factoryAndIndex => factoryAndIndex.Factory.ServiceId, StringComparer.Ordinal);
        }

        /// <summary>
        /// Sorts contracts by service id.
        /// Validates contracts after construction.
        /// </summary>
        private static RpcService[] ValidateAndPrepareServiceContracts(IEnumerable<RpcService> rpcServices)
        {
            RpcService[] rpcServiceArray = rpcServices.ToArray();
            // Ordinal sort, so m_serviceIndex assigned below is the position in ServiceId order.
            Array.Sort(rpcServiceArray, (left, right) => String.Compare(left.ServiceId, right.ServiceId, StringComparison.Ordinal));
            var sharedFromServiceIds = new Dictionary<string, RpcService>();
            for (int i = rpcServiceArray.Length - 1; i >= 0; i--)
            {
                RpcService rpcService = rpcServiceArray[i];
                rpcService.m_serviceIndex = i;
                if (rpcService.m_shareTargetFrom == null)
                {
                    // Only services that do not share a target are registered; Dictionary.Add
                    // throws ArgumentException if two of them have the same ServiceId.
                    sharedFromServiceIds.Add(rpcService.ServiceId, rpcService);
                }
            }

            for (int i = rpcServiceArray.Length - 1; i >= 0; i--)
            {
                RpcService rpcService = rpcServiceArray[i];
                if (rpcService.m_shareTargetFrom != null)
                {
                    RpcService targetFromService;
                    // A share must name a service that does not itself share, so it cannot point
                    // at another sharing service.
                    if (!sharedFromServiceIds.TryGetValue(rpcService.m_shareTargetFrom, out targetFromService))
                    {
                        throw new InvalidOperationException(
                            string.Format(CultureInfo.CurrentCulture,
                                "Service spec with id \"{0}\" specifies that it shared the target from service id \"{1}\" but the latter is not found.",
                                rpcService.ServiceId,
                                rpcService.m_shareTargetFrom));
                    }
                    // The sharing service's contract must be assignable from the source's
                    // implementation type.
                    if (!rpcService.ContractType.IsAssignableFrom(targetFromService.ServiceType))
                    {
                        throw new InvalidOperationException(
                            string.Format(CultureInfo.CurrentCulture,
                                "Service spec with id \"{0}\" specifies that it shared the target from service id \"{1}\" but the latter does not implement \"{2}\".",
                                rpcService.ServiceId,
                                rpcService.m_shareTargetFrom,
                                rpcService.ContractType));
                    }
                    rpcService.m_sharedTargetService = targetFromService;
                    // After ServiceType is copied from the source, CreateDispatchers builds this
                    // service's invokers against the source's implementation type.
                    rpcService.ServiceType = targetFromService.ServiceType;
                }
            }
            return rpcServiceArray;
        }

        private void CreateDispatchers()
        {
            if (m_rpcServices == null)
            {
                return;
            }
            for (int i = m_rpcServices.Length - 1; i >= 0; i--)
            {
                var rpcService = m_rpcServices[i];
                // Invokers come from the shared DispatcherInvokersCache instance and are written
                // into each service's m_operationInvokers through the out parameter.
                DispatcherInvokersCache.Instance.GetOrCreateOperationInvokers(this, rpcService.ContractType, rpcService.ServiceType, rpcService.ServiceId, out rpcService.m_operationInvokers);
            }
        }

        private void CreateEncoders()
        {
            if (m_options.m_encodersFactory == null)
            {
                // A default factory is stored on the options object when none is set, so later
                // starts reuse it.
                m_options.CreateDefaultEncodersFactory(true);
            }
            // Both root types are RpcPacket, which lets the handshake decoder in ConnectExAsync
            // decode the accept packet.
            RpcEncoders encoders = m_options.m_encodersFactory.Create(new RpcEncodersCreationParamters
            {
                EncoderRootType = typeof(RpcPacket),
                DecoderRootType = typeof(RpcPacket),
            });
            this.m_encoder = encoders.Encoder;
            this.m_decoder = encoders.Decoder;
        }

        #region StopAsync
        /// <summary>
        /// Stops the service.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public Task<bool> StopAsync()
        {
            // Applies the 10-second DefaultStopTimeout.
            return StopAsync(DefaultStopTimeout);
        }

        /// <summary>
        /// Stops the service.
        /// </summary>
        [SuppressMessage("Microsoft.Reliability", "CA2000:Dispose objects before losing scope")]
        public Task<bool> StopAsync(TimeSpan timeout)
        {
            lock (ThisLock)
            {
                // Only a started client gets a new stop, and a true result marks the call that
                // performed it.
                if (m_internalStopAsyncTask == null)
                {
                    // The task is created cold so that m_internalStopAsyncTask is stored under the
                    // lock before InternalStopAsync begins; from this point IsStarted reads false.
                    var internalTask = new Task<Task>(() => InternalStopAsync(timeout));
                    m_internalStopAsyncTask = internalTask.Unwrap().ContinueWith(task2 =>
                    {
                        // Wait rethrows a failure of InternalStopAsync wrapped in
                        // AggregateException, which faults the returned task.
                        task2.Wait();
                        return true;
                    }, TaskScheduler.Default);
                    internalTask.Start();
                    return m_internalStopAsyncTask;
                }
                else
                {
                    // A stopped or stopping client returns a task that completes after the current
                    // stop task and yields false, or faults if that stop failed.
                    return m_internalStopAsyncTask.ContinueWith(task =>
                    {
                        task.Wait(); //let exceptions bubble up
                        return false;
                    }, TaskScheduler.Default);
                }
            }
        }

        protected virtual async Task InternalStopAsync(TimeSpan timeout)
        {
            using (Log.RpcDebug.TraceEntryExit("RpcClient.InternalStopAsync"))
            {
                // MinTimeLeft is set to 1 s on the tracker whose TimeLeft is passed to each
                // connection's disconnect.
                var t = new TimeoutTracker(timeout) { MinTimeLeft = TimeSpan.FromSeconds(1) };
                // A snapshot is taken and the dictionary swapped: connections made during the stop
                // go into the fresh dictionary and are not disconnected here. The read-only view
                // is rebuilt to match.
                ICollection<RpcConnection> connections = m_connections.Values;
                m_connections = new ConcurrentDictionary<string, RpcConnection>();
                m_readOnlyConnections = new ReadOnlyDictionary<string, RpcConnection>(m_connections);
                List<Exception> exceptions = null;
                try
                {
                    // Calls are cancelled both before and after the disconnects, which also
                    // catches calls registered while connections were closing.
                    CancelCalls();
                }
                catch (Exception ex)
                {
                    if (exceptions == null)
                    {
                        exceptions = new List<Exception>();
                    }
                    exceptions.Add(ex);
                }
                try
                {
                    // TimeLeft is read once per connection as WhenAll enumerates the lazy Select.
                    await Task.WhenAll(connections.Select(rpcConnection => rpcConnection.DisconnectAsync(DisconnectedReason.OwnerStop, t.TimeLeft)))
                              .ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    if (exceptions == null)
                    {
                        exceptions = new List<Exception>();
                    }
                    exceptions.Add(ex);
                }

                try
                {
                    CancelCalls();
                }
                catch (Exception ex)
                {
                    if (exceptions == null)
                    {
                        exceptions = new List<Exception>();
                    }
                    exceptions.Add(ex);
                }
                try
                {
                    // Per-start state is cleared only after the second CancelCalls, because
                    // CancelCalls reads m_resultHandlers.
                    ResetNonDisposables();
                }
                catch (Exception ex)
                {
                    if (exceptions == null)
                    {
                        exceptions = new List<Exception>();
                    }
                    exceptions.Add(ex);
                }
                try
                {
                    await this.OnStoppedAsync()
                              .ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    if (exceptions == null)
                    {
                        exceptions = new List<Exception>();
                    }
                    exceptions.Add(ex);
                }
                // Every step runs even if an earlier one failed; a single failure is rethrown as
                // it is, and several are thrown as an AggregateException.
                if (exceptions != null)
                {
                    throw exceptions.Count == 1 ? exceptions[0] : new AggregateException(exceptions);
                }
            }
        }
        #endregion

        private void ResetNonDisposables()
        {
            try
            {
                // Setting these to null makes EnsureStartedAsync rebuild them on the next start;
                // m_oneWaydispatchThreadPool, m_sendQueueThreadPool and m_streamingQueueThreadPool
                // are left as they are and reassigned at start.
                m_encoder = null;
                m_decoder = null;
                m_messageId = 0;
                m_resultHandlers = null;
                m_proxyFactories = null;
                m_rpcServices = null;
                m_dispatchThreadPool = null;
                m_asyncDispatchThreadPool = null;
                m_bytesDispatchThreadPool = null;
                // Unfreezes the options so the caller can change them while the client is stopped.
                m_options.IsReadOnly = false;
            }
            catch (Exception ex)
            {
                //Should never happen
                try
                {
                    Log.Rpc.TraceError("RpcClient.ResetNonDisposables - Error: {0}", ex);
                }
                catch
                {
                    /*EMPTY*/
                }
            }
        }

        /// <summary>
        /// Enumerates calls awaiting completion.
        /// </summary>
        public IEnumerable<OutstandingCall> EnumerateCalls()
        {
            // The field is copied to a local so that a stop setting it to null during the call has
            // no effect. Enumeration is lazy and sees the entries present while it iterates.
            ConcurrentDictionary<string, ResultHandlerBase> resultHandlers = m_resultHandlers;
            if (resultHandlers == null)
            {
                return Enumerable.Empty<OutstandingCall>();
            }
            return resultHandlers.Select(pair => new OutstandingCall(pair.Value));
        }

        /// <summary>
        /// Cancels outstanding client calls.
        /// </summary>
        /// <returns>
        /// The number of calls cancelled.
        /// </returns>
        public int CancelCalls()
        {
            ConcurrentDictionary<string, ResultHandlerBase> resultHandlers = m_resultHandlers;
            if (resultHandlers == null)
            {
                return 0;
            }
            var count = 0;
            // Only handlers whose TrySetCanceled returns true are counted, so calls that had
            // already completed are not counted; no entries are removed here.
            foreach (var pair in resultHandlers)
            {
                if (pair.Value.TrySetCanceled())
                {
                    count++;
                }
            }
            return count;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        internal void PrettyPrintThreadPools(StringBuilder sb)
        {
            // Sections S, A, O and B are added only for pools that return text. The first section
            // opens the bracket and later ones are separated by commas. With only A="2" the result
            // is "[TP: A=2]"; with S="1" and A="2" it is "  [TP: S=1, A=2]".
            var oldLength = sb.Length;

            // Reads the pool fields assigned at start.
            var strThreadCounts = m_dispatchThreadPool.PrettyPrintThreads();
            if (strThreadCounts != null)
            {
                sb.Append("  [TP: ");
                sb.Append("S=");
                sb.Append(strThreadCounts);
            }

            strThreadCounts = m_asyncDispatchThreadPool.PrettyPrintThreads();
            if (strThreadCounts != null)
            {
                if (sb.Length > oldLength)
                {
                    sb.Append(", ");
                }
                else
                {
                    sb.Append("[TP: ");
                }
                sb.Append("A=");
                sb.Append(strThreadCounts);
            }

            strThreadCounts = m_oneWaydispatchThreadPool.PrettyPrintThreads();
            if (strThreadCounts != null)
            {
                if (sb.Length > oldLength)
                {
                    sb.Append(", ");
                }
                else
                {
                    sb.Append("[TP: ");
                }
                sb.Append("O=");
                sb.Append(strThreadCounts);
            }

            strThreadCounts = m_bytesDispatchThreadPool.PrettyPrintThreads();
            if (strThreadCounts != null)
            {
                if (sb.Length > oldLength)
                {
                    sb.Append(", ");
                }
                else
                {
                    sb.Append("[TP: ");
                }
                sb.Append("B=");
                sb.Append(strThreadCounts);
            }

            if (sb.Length > oldLength)
            {
                sb.Append(']');
            }
        }

        #region IDisposable
        private bool m_isDisposed;

        /// <summary>
        /// Event raisers read this to skip logging handler errors once the client is disposed.
        /// </summary>
        protected bool IsDisposed
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get { return m_isDisposed; }
        }

        public void Dispose()
        {
            try
            {
                Dispose(true);
            }
            finally
            {
                // Placed in finally so that finalization is suppressed even if Dispose(true)
                // throws.
                GC.SuppressFinalize(this); //we implement finalizer so we can suppress finalize
            }
        }

        ~RpcClient()
        {
            // On the finalizer path, Dispose(false) only sets the disposed flag and does not stop
            // the client.
            Dispose(false);
        }

        protected virtual void Dispose(bool disposing)
        {
            try
            {
                lock (ThisLock)
                {
                    // Repeated calls return here, so only the first dispose does any work.
                    if (m_isDisposed)
                    {
                        //already disposed
                        return;
                    }
                    m_isDisposed = true;
                }
            }
            catch (Exception ex)
            {
                try
                {
                    Log.Rpc.TraceError("DatagramClient.Dispose - Error: {0}", ex);
                }
                catch
                { /*EMPTY*/
                }
            }

            if (disposing)
            {
                try
                {
                    // stop the task
                    Task<bool> internalStopAsyncTask = null;
                    lock (ThisLock)
                    {
                        // Null means started, and a status below RanToCompletion means the stop
                        // task has not finished. In either case StopAsync runs on the pool and
                        // this thread blocks until it completes, so Dispose is synchronous.
                        if (m_internalStopAsyncTask == null || m_internalStopAsyncTask.Status < TaskStatus.RanToCompletion)
                        {
                            internalStopAsyncTask = Task.Run<bool>(StopAsync);
                        }
                    }
                    if (internalStopAsyncTask != null)
                    {
                        internalStopAsyncTask.Wait();
                    }
                }
                catch (Exception ex)
                {
                    try
                    {
                        Log.Rpc.TraceError("DatagramClient.Dispose - Error: {0}", ex);
                    }
                    catch
                    { /*EMPTY*/
                    }
                }

                try
                {
                    lock (ThisLock)
                    {
                        // Resets the stop task to a completed one, so even a faulted stop leaves
                        // the client startable; a later MarkAsStarted clears m_isDisposed.
                        m_internalStopAsyncTask = Task.FromResult(false);
                    }
                }
                catch (Exception ex)
                {
                    try
                    {
                        Log.Rpc.TraceError("DatagramClient.Dispose - Error: {0}", ex);
                    }
                    catch
                    { /*EMPTY*/
                    }
                }
            }
        }
        #endregion
    }
}
