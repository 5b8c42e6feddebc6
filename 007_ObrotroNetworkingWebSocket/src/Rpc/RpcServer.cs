using System;
using System.Linq;
using System.Net;
using System.Net.WebSockets;
using System.Threading;
using System.Threading.Tasks;
using Obrotro.Networking.WebSocket.Core;
using Obrotro.Networking.WebSocket.Tracing;

namespace Obrotro.Networking.WebSocket.Rpc
{
    /// <summary>
    /// The decision on one incoming WebSocket request: accept it (with accept data for the client)
    /// or reject it with an HTTP status.
    /// </summary>
    public class RpcServerAcceptConnectionEventArgs : EventArgs
    {
        /// <summary>
        /// Each request starts with a fresh Guid string as its connection id. An accept handler may
        /// replace it before the connection is created.
        /// </summary>
        internal RpcServerAcceptConnectionEventArgs(HttpListenerContext context)
        {
            Context = context;
            ConnectionId = Guid.NewGuid().ToString();
        }

        public HttpListenerContext Context { get; }

        /// <summary>A Guid string: gateways route packets by it.</summary>
        public string ConnectionId { get; set; }

        public object AcceptData { get; private set; }

        public object AcceptTag { get; set; }

        public string SelectedSubProtocol { get; internal set; }

        /// <summary>
        /// Accepted is the default. A request counts as rejected only once Reject sets a non-zero
        /// status, so Reject(0, ...) leaves it accepted.
        /// </summary>
        public bool IsAccepted => RejectStatusCode == 0;

        public int RejectStatusCode { get; private set; }

        public string RejectStatusDescription { get; private set; }

        /// <summary>
        /// This only stores the data sent back in the accept packet. It does not undo an earlier
        /// Reject.
        /// </summary>
        public void Accept(object acceptData)
        {
            AcceptData = acceptData;
        }

        public void Reject(int statusCode, string statusDescription)
        {
            RejectStatusCode = statusCode;
            RejectStatusDescription = statusDescription;
        }

        public override string ToString()
        {
            return string.Format(null, "ConnectionId=\"{0}\", Uri=\"{1}\", RemoteEndPoint=\"{2}\"{3}", ConnectionId, Context.Request.Url, Context.Request.RemoteEndPoint,
                IsAccepted ? string.Empty : string.Format(null, ", Rejected={0} \"{1}\"", RejectStatusCode, RejectStatusDescription));
        }
    }

    /// <summary>
    /// RPC server: accepts WebSocket connections on HttpListener prefixes, answers each with the
    /// accept packet (connection id and accept data), then serves it like an RpcClient connection.
    /// </summary>
    public class RpcServer : RpcClient, IWebSocketListenerHandler
    {
        private WebSocketListener m_listener;

        public RpcServer(RpcOptions rpcOptions = null) : base(rpcOptions) { }

        public event AsyncEventHandler<RpcServerAcceptConnectionEventArgs> ServerAcceptConnectionAsync;
        public event AsyncEventHandler<RpcServerConnectedEventArgs> ServerConnectingAsync;
        public event AsyncEventHandler<RpcServerConnectedEventArgs> ServerConnectedAsync;
        public event AsyncEventHandler<RpcServerDisconnectedEventArgs> ServerDisconnectedAsync;

        /// <summary>Starts listening on the prefixes, e.g. "http://127.0.0.1:8080/hub/".</summary>
        public async Task StartServerAsync(params string[] prefixes)
        {
            // The base client is started before the listener, so connection handlers run against a
            // started client.
            await EnsureStartedAsync().ConfigureAwait(false);
            // A server speaks one sub-protocol to all its clients: RpcPlusBytes when bytes are enabled.
            m_bytesEnabled = m_options.m_bytesEnabled;
            var listener = new WebSocketListener(this);
            listener.Start(prefixes);
            // m_listener is set only after Start returns. If Start throws, InternalStopAsync finds
            // no listener to dispose.
            m_listener = listener;
        }

        HttpListener IWebSocketListenerHandler.CreateHttpListener() => new HttpListener();

        async Task IWebSocketListenerHandler.ServerAcceptConnectionAsync(RpcServerAcceptConnectionEventArgs eventArgs)
        {
            // The header is a comma-separated list. A missing header gives an empty array, which
            // leads to the 400 rejection below.
            var offered = eventArgs.Context.Request.Headers["Sec-WebSocket-Protocol"]?.Split(',').Select(p => p.Trim()).ToArray() ?? new string[0];
            var subProtocol = m_bytesEnabled ? RpcPlusBytesSubProtocol : RpcSubProtocol;
            // Contains on a string array matches the exact name, case-sensitively.
            if (!offered.Contains(subProtocol))
            {
                eventArgs.Reject(400, "Sub-protocol \"" + subProtocol + "\" required.");
            }
            else
            {
                eventArgs.SelectedSubProtocol = subProtocol;
                // Accept handlers run only for requests that offer the right sub-protocol, and
                // they may still reject.
                await OnServerAcceptConnectionAsync(eventArgs).ConfigureAwait(false);
            }
            // This covers both the sub-protocol rejection and a handler's rejection; the request
            // is answered with the HTTP status and closed here.
            if (!eventArgs.IsAccepted)
            {
                var response = eventArgs.Context.Response;
                response.StatusCode = eventArgs.RejectStatusCode;
                // A null description from the rejecter becomes an empty string.
                response.StatusDescription = eventArgs.RejectStatusDescription ?? string.Empty;
                response.Close();
            }
        }

        async Task IWebSocketListenerHandler.HandleNewConnectionAsync(RpcServerAcceptConnectionEventArgs eventArgs, WebSocketContext webSocketContext)
        {
            // The transport is created before the try so that the catch can close it on any later
            // failure.
            var transport = CreateTransport(webSocketContext.WebSocket);
            try
            {
                var rpcConnection = new RpcConnection(this, false, eventArgs.ConnectionId, transport, eventArgs.AcceptData, eventArgs.AcceptTag);
                var acceptStream = new SendStream();
                try
                {
                    // The accept packet is sent directly, before Start, so it is the first packet
                    // the client receives on this connection.
                    m_encoder.Encode(acceptStream, new RpcPacket { ConnectReply = new RpcConnectReply { ConnectionId = eventArgs.ConnectionId, AcceptData = eventArgs.AcceptData } });
                    acceptStream.Seal();
                    await transport.SendDirectAsync(acceptStream).ConfigureAwait(false);
                    // The accept packet is counted in the transport bytes-sent total.
                    Interlocked.Add(ref m_transportBytesSent, acceptStream.GetLength());
                }
                finally
                {
                    // This frees the stream even when encoding or sending throws.
                    acceptStream.Cleanup();
                }
                // The handler is set before Start, so no datagram arrives without a handler to
                // take it.
                transport.DatagramHandler = rpcConnection;
                transport.Start();
                var connectedEventArgs = new RpcServerConnectedEventArgs(rpcConnection, eventArgs, webSocketContext);
                // Connecting handlers run before the connection is in m_connections.
                // InvokeLoggedAsync logs and swallows their exceptions, so they cannot abort the
                // connection.
                await OnServerConnectingAsync(connectedEventArgs).ConfigureAwait(false);
                // TryAdd ignores a duplicate id. If a handler-assigned ConnectionId is already
                // present, the existing entry stays in place.
                m_connections.TryAdd(rpcConnection.ConnectionId, rpcConnection);
                rpcConnection.OnConnecting(connectedEventArgs);
                await OnServerConnectedAsync(connectedEventArgs).ConfigureAwait(false);
            }
            catch (Exception exception)
            {
                // Any failure after the transport exists closes it with ErrorConnecting, and the
                // exception is not rethrown.
                Log.Rpc.TraceError("RpcServer.HandleNewConnectionAsync - [{0}] Error: {1}", eventArgs, exception);
                await transport.CloseAsync(DisconnectedReason.ErrorConnecting, null).ConfigureAwait(false);
            }
        }

        protected virtual async Task OnServerAcceptConnectionAsync(RpcServerAcceptConnectionEventArgs eventArgs)
        {
            var handler = ServerAcceptConnectionAsync;
            // Unlike the other events, exceptions from accept handlers are not caught here and
            // reach the caller.
            if (handler != null) await handler.InvokeAsync(eventArgs).ConfigureAwait(false);
        }

        protected virtual async Task OnServerConnectingAsync(RpcServerConnectedEventArgs eventArgs)
        {
            var handler = ServerConnectingAsync;
            if (handler != null) await InvokeLoggedAsync(() => handler.InvokeAsync(eventArgs), "OnServerConnectingAsync").ConfigureAwait(false);
        }

        protected virtual async Task OnServerConnectedAsync(RpcServerConnectedEventArgs eventArgs)
        {
            var handler = ServerConnectedAsync;
            if (handler != null) await InvokeLoggedAsync(() => handler.InvokeAsync(eventArgs), "OnServerConnectedAsync").ConfigureAwait(false);
        }

        protected virtual async Task OnServerDisconnectedAsync(RpcServerDisconnectedEventArgs eventArgs)
        {
            var handler = ServerDisconnectedAsync;
            if (handler != null) await InvokeLoggedAsync(() => handler.InvokeAsync(eventArgs), "OnServerDisconnectedAsync").ConfigureAwait(false);
        }

        /// <summary>
        /// Server connections raise no disconnecting event; all the work is done in
        /// OnDisconnectedAsync.
        /// </summary>
        internal override Task OnDisconnectingAsync(RpcConnection rpcConnection, DisconnectedReason reason, Exception exceptionCaught) => Task.CompletedTask;

        internal override async Task OnDisconnectedAsync(RpcConnection rpcConnection, DisconnectedReason reason, Exception exceptionCaught)
        {
            // The connection is removed before the event is raised, so disconnected handlers no
            // longer find it in m_connections.
            m_connections.TryRemove(rpcConnection.ConnectionId, out _);
            await OnServerDisconnectedAsync(new RpcServerDisconnectedEventArgs(rpcConnection, reason, exceptionCaught)).ConfigureAwait(false);
        }

        protected override async Task InternalStopAsync(TimeSpan timeout)
        {
            // Exchange ensures the listener is disposed at most once, even when stops overlap.
            var listener = System.Threading.Interlocked.Exchange(ref m_listener, null);
            listener?.Dispose();
            // The listener is stopped before the base stop, so no new connection is accepted while
            // existing ones are closed.
            await base.InternalStopAsync(timeout).ConfigureAwait(false);
        }

        private async Task InvokeLoggedAsync(Func<Task> invoke, string name)
        {
            try
            {
                await invoke().ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                // Once the server is disposed, errors are swallowed without logging.
                if (!IsDisposed) Log.Rpc.TraceError("RpcServer.{0} - Error: {1}", name, ex);
            }
        }
    }
}
