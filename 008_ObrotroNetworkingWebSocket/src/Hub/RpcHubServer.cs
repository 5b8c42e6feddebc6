/*
 * Runs a WebSocket RPC hub server on top of the hub client base, keeping one hub connection per
 * host id. StartServerAsync registers the hub services and proxies, builds an internal RPC server
 * and listens on the configured URLs. The nested InternalRpcServer sends each accept, connecting,
 * connected and disconnected callback to private handlers here. Those handlers update the host-id
 * dictionary, the connection snapshot array and a revision counter under a lock, then raise the
 * public async events. Passing an inter-gateway object at start adds peer announcements, per-group
 * client counts and client rebalancing.
 */
using Obrotro.Diagnostics.Tracing;
using Obrotro.Networking.WebSocket.Core;
using Obrotro.Networking.WebSocket.Rpc;
using Obrotro.Networking.WebSocket.Tracing;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.WebSockets;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Stream = System.IO.Stream;
#pragma warning disable 67

namespace Obrotro.Networking.WebSocket.Hub
{
    /// <summary>
    /// Several members used here are inherited rather than declared in this class: m_rpcOptions,
    /// m_connections, m_connectionsByHostId, m_connectionsRevision, m_hostId, m_tcms and ThisLock.
    /// They are shared by the accept, connect and disconnect handlers, by the broadcast methods and
    /// by the per-connection targets, so changes to how they are updated must keep the locking
    /// shown in those handlers.
    /// </summary>
    public class RpcHubServer : RpcHubClient
    {
        /// <summary>
        /// Passed into every trace context built in this class, so each log entry carries a
        /// source-file reference alongside the operation name and the numeric marker.
        /// </summary>
        const string __FILE__ = @"C:\tc\work\d645124008d40c9d\libs\csharp\websocket\src\hub\RpcHubServer.cs";

        /// <summary>
        /// Created in StartServerAsync and taken back to null by InternalStopAsync through
        /// Interlocked.Exchange. Members that dereference it, such as the Server*Inspector
        /// properties and OnServerDispatchFailed, only work between those two points.
        /// </summary>
        internal RpcServer m_rpcServer;
        /// <summary>
        /// Assigned only through the Options setter, which also writes the same object to the base
        /// Options, so this class and the base class read the same instance.
        /// </summary>
        RpcHubServerOptions m_options;
        /// <summary>
        /// Non-null only when StartServerAsync received an inter-gateway object, and null again
        /// after InternalStopAsync. Its presence selects GatewayRpcServer, makes the gateway-client
        /// header count, and turns on the peer announcement and group counting in the connected and
        /// disconnected handlers.
        /// </summary>
        internal RpcHubInterGateway m_interGateway;

        //////////////////////////
        // Properties
        //////////////////////////

        public RpcHubServerOptions Options
        {
            // The setter writes the typed local field and the base property in one expression, so
            // the two can't drift apart.
            get => m_options; protected set => base.Options = m_options = value;
        }
        public string Tcms
        {
            get => m_tcms;
            set
            {
                // A null value is stored as an empty string, so the value pushed below to the RPC
                // server and to the base RPC client is never null.
                m_tcms = value ?? string.Empty;
                // Either object can still be null here, for example before StartServerAsync or
                // after stop. In that case only the stored field changes, and StartServerAsync
                // later copies it onto the new server.
                if (m_rpcServer != null)
                    m_rpcServer.Tcms = m_tcms;
                if (m_rpcClient != null)
                    m_rpcClient.Tcms = m_tcms;
            }
        }

        //////////////////
        // Events - RpcHubServer
        //////////////////

        public event AsyncEventHandler<RpcHubServerAcceptConnectionEventArgs> ServerAcceptConnectionAsync;
        /// <summary>
        /// Raised from RpcServer_ServerConnectingAsync after the new connection has already been
        /// put into the host-id dictionary and the snapshot array. ServerConnectedAsync is raised
        /// later, once the base RPC server has finished its own connected step.
        /// </summary>
        public event AsyncEventHandler<RpcHubServerConnectedEventArgs> ServerConnectingAsync;
        public event AsyncEventHandler<RpcHubServerConnectedEventArgs> ServerConnectedAsync;
        public event AsyncEventHandler<RpcHubServerDisconnectedEventArgs> ServerDisconnectedAsync;
        public event AsyncEventHandler<RpcHubServerPropertiesReceivedEventArgs> ServerPropertiesReceivedAsync;
        /// <summary>
        /// Raised on each keep-alive check that carries a request. A handler may fill in a servers
        /// list and revision numbers, and CheckConnectionAsync sends them back only when the new
        /// revision is strictly higher than the current one.
        /// </summary>
        public event AsyncEventHandler<RpcHubQueryServersListEventArgs> QueryServersListAsync;

        /// <summary>
        /// True from a StartServerAsync call that passed an inter-gateway object until
        /// InternalStopAsync clears it.
        /// </summary>
        public bool IsGatewayServer => m_interGateway != null;

        public RpcHubInterGateway InterGateway => m_interGateway;

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static RpcHubServer GetServerInstance(string instanceName = "")
        {
            // Goes through the base named-instance lookup and passes a factory that builds a
            // server carrying the same instance name. Because the constructor is protected, this
            // method is how outside code obtains a server.
            return RpcHubClient.GetInstance(instanceName, () => new RpcHubServer(instanceName));
        }

        /// <summary>
        /// Every server registers the hub client proxy used to call clients, the hub server service
        /// answered by RpcHubServerTarget, and a bytes service. Gateway-only services are added
        /// later in StartServerAsync.
        /// </summary>
        protected RpcHubServer(string instanceName) :
            base(instanceName)
        {
            AddProxies(
                new RpcProxy<IRpcHubClient> { m_serviceId = RpcHubClientServiceId });
            AddServices(
                new RpcService<IRpcHubServer, RpcHubServerTarget> { m_serviceId = RpcHubServerServiceId });

            // Raw byte streams from a connection reach RpcHubBytesTarget, which passes them to
            // OnBytesReceived together with that connection's hub wrapper.
            m_rpcOptions.BytesService = new RpcBytesService<RpcHubBytesTarget>();
        }

        /// <summary>
        /// Appends to the shared RPC options. StartServerAsync hands those options to the internal
        /// RPC server it creates, so services should be registered before it runs.
        /// </summary>
        public RpcHubServer AddServices(params RpcService[] services)
        {
            m_rpcOptions.AddServices(services);
            return this;
        }

        public RpcHubServer AddProxies(params RpcProxy[] proxies)
        {
            m_rpcOptions.AddProxies(proxies);
            return this;
        }

        /// <summary>
        /// Example: with inbound ids "*x" and "y", only "*x" remains. The filter uses an ordinal
        /// comparison, and Inbound is replaced by a new vector instead of being edited in place.
        /// </summary>
        public RpcHubServer ClearServices()
        {
            // Hub common services are marked with '*' in serviceId: keep them
            m_rpcOptions.Inbound = m_rpcOptions.Inbound.Where(s => s.ServiceId.StartsWith("*", StringComparison.Ordinal)).EnumerableToVector();
            return this;
        }

        /// <summary>
        /// Same rule as ClearServices, applied to the outbound proxy list: only ids that begin with
        /// '*' survive.
        /// </summary>
        public RpcHubServer ClearProxies()
        {
            // Hub common proxies are marked with '*' in serviceId: keep them
            m_rpcOptions.Outbound = m_rpcOptions.Outbound.Where(s => s.ServiceId.StartsWith("*", StringComparison.Ordinal)).EnumerableToVector();
            return this;
        }

        /// <summary>
        /// Adds types the encoder must know how to serialize. Like services, they go into the
        /// shared RPC options handed to the server at start.
        /// </summary>
        public RpcHubServer AddEncoderKnownTypes(params Type[] knownTypes)
        {
            m_rpcOptions.AddEncoderKnownTypes(knownTypes);
            return this;
        }

        /// <summary>
        /// The decoder-side counterpart of AddEncoderKnownTypes.
        /// </summary>
        public RpcHubServer AddDecoderKnownTypes(params Type[] knownTypes)
        {
            m_rpcOptions.AddDecoderKnownTypes(knownTypes);
            return this;
        }

        /// <summary>
        /// Starts a plain hub server: with a null inter-gateway, no gateway services are registered
        /// and InternalRpcServer is used.
        /// </summary>
        public Task StartServerAsync(string hostId, RpcHubServerOptions options)
        {
            return StartServerAsync(hostId, options, null, null, null);
        }

        /// <summary>
        /// The order of steps matters. Identity and options are fixed under the lock, the RPC
        /// options are filled in, and then the internal server is created, since creation reads
        /// m_interGateway. Next the URLs are normalized, the base startup runs, and the listener
        /// starts. In gateway mode the inter-gateway is started last and the forwarding tables are
        /// initialized.
        /// </summary>
        public virtual async Task StartServerAsync(string hostId, RpcHubServerOptions options, RpcHubInterGateway interGateway, RpcHubGetUrisToConnectTo getInterGatewayUris, RpcHubInterGatewayOptions interGatewayOptions)
        {
            using (Log.Hub.TraceEntryExit(new TC(m_tcms, 261, "StartServerAsync", __FILE__), "RpcHubServer.StartServerAsync"))
            {
                // Both checks run before anything is changed, so a rejected call leaves the server
                // untouched.
                if (hostId == null) throw new ArgumentNullException(nameof(hostId));
                if (options == null) throw new ArgumentNullException(nameof(options));

                // Holding ThisLock makes the check and the assignment of host id and options one
                // step. A repeat call with the same host id and the same options instance passes
                // these checks, while any other host id or options instance throws.
                lock (ThisLock)
                {
                    // Example: a server first started with host id "a" throws here when called
                    // with "b", and m_hostId stays "a".
                    if (m_hostId != null && m_hostId != hostId)
                        throw new InvalidOperationException("Already started.");

                    m_hostId = hostId;

                    // The comparison is by reference, so an equal but different options object
                    // still counts as already started.
                    if (Options != null && Options != options)
                        throw new InvalidOperationException("Already started.");

                    Options = options;

                    // The gateway server service is given RpcHubServerServiceId as its constructor
                    // argument. RpcHubServerTarget implements IRpcGatewayServer, and that is how
                    // DispatchFailedOneWay is handled in this file.
                    if (interGateway != null)
                    {
                        AddServices(
                            new RpcService<IRpcGatewayServer>(RpcHubServerServiceId) { m_serviceId = RpcGatewayServerServiceId });
                        AddProxies(
                            new RpcProxy<IRpcGatewayClient> { m_serviceId = RpcGatewayClientServiceId });

                        // Must be assigned before CreateInternalRpcServer below, because that
                        // method chooses GatewayRpcServer by checking this field.
                        m_interGateway = interGateway;
                    }
                }

                // Both values are copied into the shared RPC options before the internal server is
                // built from them.
                m_rpcOptions.MaxMessageSize = options.MaxMessageSize;
                m_rpcOptions.PassThroughKnownExceptions = options.PassThroughKnownExceptions;

                // Virtual, so a subclass can supply its own server. The base version returns
                // GatewayRpcServer in gateway mode.
                m_rpcServer = CreateInternalRpcServer();
                m_rpcServer.SendTimeout = m_options.SendTimeout;
                // Setting Tag to this hub server is what lets RpcHubServerTarget and
                // RpcHubBytesTarget recover their owner from eventArgs.Connection.Owner.Tag.
                m_rpcServer.Tag = this;
                m_rpcServer.Tcms = m_tcms;

                // The server-side inspectors are taken from the options' Server* members and
                // written into the shared RPC options.
                m_rpcOptions.RequestOutInspector = options.ServerRequestOutInspector;
                m_rpcOptions.RequestInInspector = options.ServerRequestInInspector;
                m_rpcOptions.ReplyOutInspector = options.ServerReplyOutInspector;
                m_rpcOptions.ReplyInInspector = options.ServerReplyInInspector;

                // This is the options' own array, so the trailing-slash fix below changes
                // options.Urls in place. For example, a prefix ending in "hub" becomes one ending
                // in "hub/". The loop runs from the last index down, so the log lists URLs in
                // reverse order.
                var urls = m_options.Urls;
                for (int i = urls.Length - 1; i >= 0; --i)
                {
                    if (!urls[i].EndsWith("/", StringComparison.Ordinal))
                        urls[i] += "/";

                    Log.Hub.TraceInformation(new TC(m_tcms, 306, "StartServerAsync", __FILE__), "RpcHubServer.StartServerAsync - Url[{0}]=\"{1}\"", i, urls[i]);
                }

                // Only non-gateway servers subscribe. RpcServer_RestartedAsync then empties the
                // connection dictionary and snapshot whenever the RPC server restarts.
                if (!IsGatewayServer)
                    m_rpcServer.RestartedAsync += RpcServer_RestartedAsync;

                // The base startup is awaited before the listener opens.
                await EnsureStartedAsync().ConfigureAwait(continueOnCapturedContext: false);

                // Listening begins here, so accept callbacks can arrive from this point on, and
                // the handlers below may run while the remaining gateway steps are still in
                // progress.
                await m_rpcServer.StartServerAsync(options.ListenerThreads, urls).ConfigureAwait(continueOnCapturedContext: false);

                if (m_interGateway != null)
                {
                    // The options object is changed in place and a warning is logged, so code that
                    // reads BytesEnabled later sees true.
                    if (!(options.BytesEnabled))
                    {
                        options.BytesEnabled = true;

                        Log.Hub.TraceWarning(new TC(m_tcms, 324, "StartServerAsync", __FILE__), "RpcHubServer.StartServerAsync - Coerced BytesEnabled = True because it's for Gateway client functionality.");
                    }

                    // The inter-gateway is started with the same host id, the URI provider and its
                    // own options.
                    await m_interGateway.StartInterGatewayAsync(this, hostId, getInterGatewayUris, interGatewayOptions).ConfigureAwait(continueOnCapturedContext: false);

                    ((GatewayRpcServer)m_rpcServer).Init();
                }
            }
        }

        /// <summary>
        /// Uses SequentialDisconnectInterval from the options as the stagger between clients.
        /// </summary>
        public Task<IDictionary<RpcHubConnection, object>> RefreshServersListAsync(long newRevisionNumber, bool force = false)
        {
            return RefreshServersListAsync(newRevisionNumber, m_options.SequentialDisconnectInterval, force);
        }

        /// <summary>
        /// Sends one RefreshServersList request to every non-virtual connection, with at most
        /// ProcessorCount * 8 calls in flight at once. The result maps each connection either to
        /// the revision number the client reports, as a boxed long, or to the exception its call
        /// raised. Callers tell the two apart by the value's type.
        /// </summary>
        public async Task<IDictionary<RpcHubConnection, object>> RefreshServersListAsync(long newRevisionNumber, TimeSpan staggerInterval, bool force = false)
        {
            using (Log.Hub.TraceEntryExit(new TC(m_tcms, 369, "RefreshServersListAsync", __FILE__), "RpcHubServer.RefreshServersListAsync - Force={0}", force))
            {
                // A negative interval is clamped to zero, so every call then gets a zero delay.
                if (staggerInterval <= TimeSpan.Zero)
                    staggerInterval = TimeSpan.Zero;

                // A single request object is shared by every call, and each task writes its own
                // Delay into it just before sending.
                RpcHubRefreshServersListRequest request = new RpcHubRefreshServersListRequest
                {
                    NewRevisionNumber = newRevisionNumber,
                    Force = force
                };

                var results = new ConcurrentDictionary<RpcHubConnection, object>();

                // Interlocked.Add returns the new total, so the first call gets one interval, not
                // zero. With a 500 ms interval, successive calls get 500, 1000, 1500 ms and so on,
                // in the order they get past the semaphore.
                int delay = 0;
                // The interval is truncated to whole milliseconds; for example, 1.9 ms becomes 1.
                int interval = (int)staggerInterval.TotalMilliseconds;

                // The semaphore caps how many calls are in flight at once; on an 8-core machine
                // that is 64. Disposing it after WhenAll is only reached once every task has
                // released its slot.
                using (var semaphore = new SemaphoreSlim(Environment.ProcessorCount * 8))
                {
                    await Task.WhenAll(
                        m_connections.Where(item => !item.IsVirtual)
                        .Select(
                        async rpcHubConnection =>
                        {
                            await semaphore.WaitAsync().ConfigureAwait(continueOnCapturedContext: false);
                            try
                            {
                                request.Delay = TimeSpan.FromMilliseconds(Interlocked.Add(ref delay, interval));

                                // The performance-trace lambda captures this variable and reads it
                                // when the using block ends. If the call throws, the logged
                                // revision stays 0.
                                long currentRevisionNumber = 0;

                                Log.Hub.TraceInformation(new TC(m_tcms, 389, "RefreshServersListAsync", __FILE__), "RpcHubServer.RefreshServersListAsync - [HostId=\"{0}\", ConnectionId=\"{1}\"] Sending...", rpcHubConnection.HostId, rpcHubConnection.ConnectionId);

                                using (Log.Hub.TracePerformance(new TC(m_tcms, 390, "RefreshServersListAsync", __FILE__),
                                                                sw => UString.Format("RpcHubServer.RefreshServersListAsync - [HostId=\"{0}\", ConnectionId=\"{1}\", CurrentRevisionNumber={2}] Took: {3}",
                                                                                     rpcHubConnection.HostId,
                                                                                     rpcHubConnection.ConnectionId,
                                                                                     currentRevisionNumber,
                                                                                     sw.Elapsed)))
                                {
                                    // Each call goes through the connection's hub client proxy and
                                    // awaits the client's reply.
                                    RpcHubRefreshServersListReply reply = await rpcHubConnection.Connection.GetProxy<IRpcHubClient>(RpcHubClientServiceId).RefreshServersListAsync(request).ConfigureAwait(continueOnCapturedContext: false);

                                    currentRevisionNumber = reply.CurrentRevisionNumber;

                                    // TryAdd keeps the first value recorded for a connection.
                                    results.TryAdd(rpcHubConnection, currentRevisionNumber);
                                }
                            }
                            catch (Exception ex)
                            {
                                // The exception itself becomes the value, so one failing client
                                // doesn't stop the others or fail the whole call.
                                results.TryAdd(rpcHubConnection, ex);

                                if (!IsDisposed)
                                    Log.Hub.TraceError(new TC(m_tcms, 402, "RefreshServersListAsync", __FILE__), "RpcHubServer.RefreshServersListAsync - [HostId=\"{0}\", ConnectionId=\"{1}\"] Error: {2}", rpcHubConnection.HostId, rpcHubConnection.ConnectionId, ex);
                            }
                            finally
                            {
                                // The slot is released in finally, so failed calls don't
                                // permanently reduce the allowed concurrency.
                                semaphore.Release();
                            }
                        })).ConfigureAwait(continueOnCapturedContext: false);
                }

                // Returns an empty dictionary when no non-virtual connection exists.
                return results;
            }
        }


        /// <summary>
        /// Targets connections that are neither gateway clients nor virtual, and staggers them by
        /// SequentialDisconnectInterval.
        /// </summary>
        public Task<IDictionary<RpcHubConnection, Exception>> DisconnectNonGatewayClientsAsync(DynamicProperties properties = null, string closeStatusDescription = null)
        {
            return DisconnectSequentiallyAsync(item => !item.IsGatewayClient && !item.IsVirtual, m_options.SequentialDisconnectInterval, properties, closeStatusDescription);
        }

        /// <summary>
        /// Same selection as the overload above, with a caller-chosen stagger.
        /// </summary>
        public Task<IDictionary<RpcHubConnection, Exception>> DisconnectNonGatewayClientsAsync(TimeSpan staggerInterval, DynamicProperties properties = null, string closeStatusDescription = null)
        {
            return DisconnectSequentiallyAsync(item => !item.IsGatewayClient && !item.IsVirtual, staggerInterval, properties, closeStatusDescription);
        }

        /// <summary>
        /// Selects only gateway clients; unlike the non-gateway overloads, virtual connections are
        /// not excluded here.
        /// </summary>
        public Task<IDictionary<RpcHubConnection, Exception>> DisconnectGatewayClientsAsync(DynamicProperties properties = null, string closeStatusDescription = null)
        {
            return DisconnectSequentiallyAsync(item => item.IsGatewayClient, m_options.SequentialDisconnectInterval, properties, closeStatusDescription);
        }

        /// <summary>
        /// Same selection as the overload above, with a caller-chosen stagger.
        /// </summary>
        public Task<IDictionary<RpcHubConnection, Exception>> DisconnectGatewayClientsAsync(TimeSpan staggerInterval, DynamicProperties properties = null, string closeStatusDescription = null)
        {
            return DisconnectSequentiallyAsync(item => item.IsGatewayClient, staggerInterval, properties, closeStatusDescription);
        }

        /// <summary>
        /// For each matching connection, starts a background task that sends PreDisconnect and then
        /// disconnects, and waits the stagger before moving to the next one. The background tasks
        /// are not awaited, so a null value in the result only means the task was started and the
        /// wait finished, not that the disconnect has completed.
        /// </summary>
        public async Task<IDictionary<RpcHubConnection, Exception>> DisconnectSequentiallyAsync(System.Func<RpcHubConnection, bool> predicate, TimeSpan staggerInterval, DynamicProperties properties = null, string closeStatusDescription = null)
        {
            using (Log.Hub.TraceEntryExit(new TC(m_tcms, 497, "DisconnectSequentiallyAsync", __FILE__), "RpcHubServer.DisconnectSequentiallyAsync"))
            {
                var results = new ConcurrentDictionary<RpcHubConnection, Exception>();

                // A negative stagger is treated as zero, so all background tasks start back to
                // back.
                if (staggerInterval <= TimeSpan.Zero)
                    staggerInterval = TimeSpan.Zero;

                // The optional properties are cast to a plain dictionary and wrapped once; the
                // same wrapper is sent to every client.
                Properties props = new Properties { Dictionary = (Dictionary<string, object>)properties };

                // The m_connections field is read once, when Where is called, so connections added
                // during the staggered loop are not included.
                foreach (var rpcHubConnection in m_connections.Where(predicate))
                {
                    try
                    {
                        Task.Run(async () =>
                        {
                            try
                            {
                                IRpcHubClient proxy = rpcHubConnection.GetChannel<IRpcHubClient>(RpcHubClientServiceId);

                                // Gives this PreDisconnect call a ten-second send timeout on the
                                // caller side.
                                RpcContext.CallerSide.SendTimeout = Constants.TimeSpanTenSeconds;

                                // If the PreDisconnect call fails, the error is logged in the
                                // catch below, and the finally block still closes the connection.
                                await proxy.PreDisconnectAsync(props).ConfigureAwait(continueOnCapturedContext: false);
                            }
                            catch (Exception ex)
                            {
                                if (!IsDisposed)
                                    Log.Hub.TraceError(new TC(m_tcms, 528, "DisconnectSequentiallyAsync", __FILE__), "RpcHubServer.DisconnectSequentiallyAsync - [HostId=\"{0}\", ConnectionId=\"{1}\"] Error: {2}", rpcHubConnection.HostId, rpcHubConnection.ConnectionId, ex);
                            }
                            finally
                            {
                                Log.Hub.TraceInformation(new TC(m_tcms, 533, "DisconnectSequentiallyAsync", __FILE__), "RpcHubServer.DisconnectSequentiallyAsync - [HostId=\"{0}\", ConnectionId=\"{1}\"] Disconnecting...", rpcHubConnection.HostId, rpcHubConnection.ConnectionId);

                                // Placed in finally, so the connection is closed whether or not
                                // the client acknowledged PreDisconnect.
                                await rpcHubConnection.Connection.DisconnectAsync(closeStatusDescription).ConfigureAwait(continueOnCapturedContext: false);
                            }
                        });

                        // Example: three matches with a 2 s stagger take about 6 s, because the
                        // method also waits after the last one.
                        await Task.Delay(staggerInterval).ConfigureAwait(continueOnCapturedContext: false);

                        // A null value marks a connection whose background disconnect was started
                        // without error in this loop.
                        results.TryAdd(rpcHubConnection, null);
                    }
                    catch (Exception ex)
                    {
                        results.TryAdd(rpcHubConnection, ex);

                        if (!IsDisposed)
                            Log.Hub.TraceError(new TC(m_tcms, 550, "DisconnectSequentiallyAsync", __FILE__), "RpcHubServer.DisconnectSequentiallyAsync - [HostId=\"{0}\", ConnectionId=\"{1}\"] Error: {2}", rpcHubConnection.HostId, rpcHubConnection.ConnectionId, ex);
                    }
                }

                return results;
            }
        }

        /// <summary>
        /// This property and the other three Server*Inspector properties read and write the live
        /// RPC server directly, so they need StartServerAsync to have run and stop before
        /// InternalStopAsync.
        /// </summary>
        public IRpcRequestOutInspector ServerRequestOutInspector
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => m_rpcServer.RequestOutInspector;
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            set => m_rpcServer.RequestOutInspector = value;
        }

        public IRpcRequestInInspector ServerRequestInInspector
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => m_rpcServer.RequestInInspector;
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            set => m_rpcServer.RequestInInspector = value;
        }

        public IRpcReplyOutInspector ServerReplyOutInspector
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => m_rpcServer.ReplyOutInspector;
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            set => m_rpcServer.ReplyOutInspector = value;
        }

        public IRpcReplyInInspector ServerReplyInInspector
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => m_rpcServer.ReplyInInspector;
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            set => m_rpcServer.ReplyInInspector = value;
        }

        /// <summary>
        /// The getter returns the inspector only when the server and client sides hold the same
        /// instance, and null otherwise. The setter writes both sides. For example, setting X here
        /// and then setting ServerRequestOutInspector to Y makes this getter return null.
        /// </summary>
        public override IRpcRequestOutInspector RequestOutInspector
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get
            {
                if (!ReferenceEquals(ServerRequestOutInspector, ClientRequestOutInspector))
                    return null;

                return ServerRequestOutInspector;
            }
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            set => ServerRequestOutInspector = ClientRequestOutInspector = value;
        }

        /// <summary>
        /// Same rule as RequestOutInspector, applied to inbound requests.
        /// </summary>
        public override IRpcRequestInInspector RequestInInspector
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get
            {
                if (!ReferenceEquals(ServerRequestInInspector, ClientRequestInInspector))
                    return null;

                return ServerRequestInInspector;
            }
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            set => ServerRequestInInspector = ClientRequestInInspector = value;
        }

        /// <summary>
        /// Same rule as RequestOutInspector, applied to outgoing replies.
        /// </summary>
        public override IRpcReplyOutInspector ReplyOutInspector
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get
            {
                if (!ReferenceEquals(ServerReplyOutInspector, ClientReplyOutInspector))
                    return null;

                return ServerReplyOutInspector;
            }
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            set => ServerReplyOutInspector = ClientReplyOutInspector = value;
        }

        /// <summary>
        /// Same rule as RequestOutInspector, applied to incoming replies.
        /// </summary>
        public override IRpcReplyInInspector ReplyInInspector
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get
            {
                if (!ReferenceEquals(ServerReplyInInspector, ClientReplyInInspector))
                    return null;

                return ServerReplyInInspector;
            }
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            set => ServerReplyInInspector = ClientReplyInInspector = value;
        }


        ////////////////////
        // Protected
        ///////////////////

        protected virtual async Task OnServerAcceptConnectionAsync(RpcHubServerAcceptConnectionEventArgs eventArgs)
        {
            // Handler exceptions are logged and swallowed. Whether the connection is accepted
            // depends only on the state the handlers leave in eventArgs, which
            // RpcServer_ServerAcceptConnectionAsync checks through IsAccepted afterwards.
            using (Log.Hub.TraceEntryExit(new TC(m_tcms, 699, "OnServerAcceptConnectionAsync", __FILE__), "RpcHubServer.OnServerAcceptConnectionAsync"))
            {
                // The delegate is copied to a local first, so handlers removed during invocation
                // don't cause a null dereference.
                var ev = ServerAcceptConnectionAsync;

                if (ev != null)
                {
                    try
                    {
                        await ev.InvokeAsync(eventArgs).ConfigureAwait(continueOnCapturedContext: false);
                    }
                    catch (Exception ex)
                    {
                        if (!IsDisposed)
                            Log.Hub.TraceError(new TC(m_tcms, 713, "OnServerAcceptConnectionAsync", __FILE__), "RpcHubServer.OnServerAcceptConnectionAsync - Error: {0}", ex);
                    }
                }
            }
        }

        /// <summary>
        /// Like the accept hook, exceptions from handlers are logged and never reach
        /// RpcServer_ServerConnectingAsync.
        /// </summary>
        protected virtual async Task OnServerConnectingAsync(RpcHubServerConnectedEventArgs eventArgs)
        {
            using (Log.Hub.TraceEntryExit(new TC(m_tcms, 731, "OnServerConnectingAsync", __FILE__), "RpcHubServer.OnServerConnectingAsync"))
            {
                var ev = ServerConnectingAsync;

                if (ev != null)
                {
                    try
                    {
                        await ev.InvokeAsync(eventArgs).ConfigureAwait(continueOnCapturedContext: false);
                    }
                    catch (Exception ex)
                    {
                        if (!IsDisposed)
                            Log.Hub.TraceError(new TC(m_tcms, 745, "OnServerConnectingAsync", __FILE__), "RpcHubServer.OnServerConnectingAsync - Error: {0}", ex);
                    }
                }
            }
        }

        protected virtual async Task OnServerConnectedAsync(RpcHubServerConnectedEventArgs eventArgs)
        {
            using (Log.Hub.TraceEntryExit(new TC(m_tcms, 763, "OnServerConnectedAsync", __FILE__), "RpcHubServer.OnServerConnectedAsync"))
            {
                // Up to 100 connections, the verbose log lists each one and marks the new
                // connection with '*'. Above that, it shows only the new connection, to keep the
                // entry short.
                if (m_connections.Length <= 100)
                {
                    Log.Hub.TraceVerbose(new TC(m_tcms, 767, "OnServerConnectedAsync", __FILE__), "RpcHubServer.OnServerConnectedAsync - {0} Connection(s): {1} \nConnectionsRevision={2}",
                                      m_connections.Length,
                                      m_connections.Length == 0 ? "{ }" : $"\n{{\n  {string.Join(",\n  ", m_connections.Select(c => (ReferenceEquals(eventArgs.Connection, c) ? "*[" : " [") + c + "]"))}\n}}",
                                      eventArgs.ConnectionsRevision);
                }
                else
                {
                    Log.Hub.TraceVerbose(new TC(m_tcms, 774, "OnServerConnectedAsync", __FILE__), "RpcHubServer.OnServerConnectedAsync - {0} Connection(s): \n{{\n  *[{1}]\n   . . .\n}} ConnectionsRevision={2}",
                              m_connections.Length,
                              eventArgs.Connection,
                              eventArgs.ConnectionsRevision);
                }

                var ev = ServerConnectedAsync;

                if (ev != null)
                {
                    try
                    {
                        await ev.InvokeAsync(eventArgs).ConfigureAwait(continueOnCapturedContext: false);
                    }
                    catch (Exception ex)
                    {
                        if (!IsDisposed)
                            Log.Hub.TraceError(new TC(m_tcms, 792, "OnServerConnectedAsync", __FILE__), "RpcHubServer.OnServerConnectedAsync - Error: {0}", ex);
                    }
                }
            }
        }

        /// <summary>
        /// Logs the remaining connections, with the same 100-entry cut-off as the connected hook,
        /// then raises the event. Handler exceptions are logged and not rethrown.
        /// </summary>
        protected virtual async Task OnServerDisconnectedAsync(RpcHubServerDisconnectedEventArgs eventArgs)
        {
            using (Log.Hub.TraceEntryExit(new TC(m_tcms, 808, "OnServerDisconnectedAsync", __FILE__), "RpcHubServer.OnServerDisconnectedAsync - [{0}]", eventArgs.Connection))
            {
                if (Connections.Count <= 100)
                {
                    Log.Hub.TraceVerbose(new TC(m_tcms, 812, "OnServerDisconnectedAsync", __FILE__), "RpcHubServer.OnServerDisconnectedAsync - {0} Connection(s): {1}",
                        Connections.Count,
                        Connections.Count <= 0 ? "{ }" : "\n{\n   " + string.Join(",\n   ", Connections.Select(c => $"[{c.Value}]")) + "\n}");
                }
                else
                {
                    Log.Hub.TraceVerbose(new TC(m_tcms, 818, "OnServerDisconnectedAsync", __FILE__), "RpcHubServer.OnServerDisconnectedAsync - {0} Connection(s): {{ . . . }}", Connections.Count);
                }

                var ev = ServerDisconnectedAsync;

                if (ev != null)
                {
                    try
                    {
                        await ev.InvokeAsync(eventArgs).ConfigureAwait(continueOnCapturedContext: false);
                    }
                    catch (Exception ex)
                    {
                        if (!IsDisposed)
                            Log.Hub.TraceError(new TC(m_tcms, 833, "OnServerDisconnectedAsync", __FILE__), "RpcHubServer.OnServerDisconnectedAsync - Error: {0}", ex);
                    }
                }
            }
        }

        /// <summary>
        /// Unlike the other hooks, this one has no catch, so a handler exception propagates to the
        /// RPC call that delivered the properties. It returns the handler's Response, or null when
        /// no handler is attached.
        /// </summary>
        protected virtual async Task<DynamicProperties> OnServerPropertiesReceivedAsync(RpcHubConnection from, DynamicProperties properties, PropertiesReceivedScenario scenario)
        {
            using (Log.Hub.TraceEntryExit(new TC(m_tcms, 854, "OnServerPropertiesReceivedAsync", __FILE__), "RpcHubServer.OnServerPropertiesReceivedAsync"))
            {
                var ev = ServerPropertiesReceivedAsync;

                if (ev != null)
                {
                    var eventArgs = new RpcHubServerPropertiesReceivedEventArgs(from, properties, scenario, false);

                    await ev.InvokeAsync(eventArgs).ConfigureAwait(continueOnCapturedContext: false);

                    return eventArgs.Response;
                }

                return null;
            }
        }

        /// <summary>
        /// The handler runs on the thread pool and its task is not awaited, so the caller returns
        /// at once and this method does not log handler errors.
        /// </summary>
        protected virtual void OnPropertiesReceivedOneWay(RpcHubConnection from, DynamicProperties properties, PropertiesReceivedScenario scenario)
        {
            using (Log.Hub.TraceEntryExit(new TC(m_tcms, 878, "OnPropertiesReceivedOneWay", __FILE__), "RpcHubServer.OnPropertiesReceivedOneWay"))
            {
                var ev = ServerPropertiesReceivedAsync;

                if (ev != null)
                {
                    var eventArgs = new RpcHubServerPropertiesReceivedEventArgs(from, properties, scenario, false);

                    Task.Run(() => ev.InvokeAsync(eventArgs));
                }
            }
        }

        /// <summary>
        /// The try covers both the delegate read and the invocation. A failing handler leaves
        /// eventArgs as it was, and CheckConnectionAsync goes on without a servers list.
        /// </summary>
        protected virtual async Task OnQueryServersListAsync(RpcHubQueryServersListEventArgs eventArgs)
        {
            using (Log.Hub.TraceEntryExit(new TC(m_tcms, 898, "OnQueryServersListAsync", __FILE__), "RpcHubServer.OnQueryServersListAsync"))
            {
                try
                {
                    var ev = QueryServersListAsync;

                    if (ev != null)
                    {
                        await ev.InvokeAsync(eventArgs).ConfigureAwait(continueOnCapturedContext: false);
                    }
                }
                catch (Exception ex)
                {
                    if (!IsDisposed)
                        Log.Hub.TraceError(new TC(m_tcms, 913, "OnQueryServersListAsync", __FILE__), "RpcHubServer.OnQueryServersListAsync - Error: {0}", ex);
                }
            }
        }

        /// <summary>
        /// Returns the RPC server, so logic in the base client that goes through Owner acts on this
        /// server's RPC server.
        /// </summary>
        protected override RpcClient Owner => m_rpcServer;

        /// <summary>
        /// One target per RPC connection, because Connected stores that connection's owner and hub
        /// wrapper. It answers hub calls from the client and runs a keep-alive watchdog in
        /// m_workItem: each check cancels the pending disconnect and schedules a new one.
        /// </summary>
        sealed class RpcHubServerTarget : IRpcServerService, IRpcHubServer, IRpcHub, IRpcGatewayServer, IDisposable
        {
            RpcHubServer m_rpcHubOwner;
            RpcHubConnection m_rpcHubConnection;
            IDeferredSchedulerWorkItem m_workItem;

            void IRpcServerService.Connected(RpcService rpcService, RpcServerConnectedEventArgs eventArgs)
            {
                if (rpcService == null) throw new ArgumentNullException(nameof(rpcService));
                if (eventArgs == null) throw new ArgumentNullException(nameof(eventArgs));

                // Owner.Tag was set to the hub server in StartServerAsync, and Connection.Tag to
                // the hub wrapper in RpcServer_ServerConnectingAsync. Both casts depend on those
                // assignments.
                m_rpcHubOwner = (RpcHubServer)eventArgs.Connection.Owner.Tag;
                m_rpcHubConnection = (RpcHubConnection)eventArgs.Connection.Tag;
            }

            /// <summary>
            /// Called by the client as a keep-alive. The method cancels the pending timeout, can
            /// attach an updated servers list, and schedules a new disconnect timer based on when
            /// the client says it will call next. The reply is returned only after the new timer is
            /// set.
            /// </summary>
            async Task<RpcHubCheckConnectionReply> IRpcHub.CheckConnectionAsync(RpcHubCheckConnectionRequest request)
            {
                try
                {
                    // Cancelling first means each successful check restarts the countdown instead
                    // of adding a second timer.
                    Obrotro.Networking.WebSocket.Core.StaticThreadPoolDeferredScheduler.Instance.TryCancel(m_workItem);

                    RpcHubCheckConnectionReply reply = new RpcHubCheckConnectionReply();

                    var count = m_rpcHubOwner.m_connections.Length;

                    if (request != null)
                    {
                        // The event carries the client's known servers-list revision, so handlers
                        // can decide whether a newer list exists.
                        RpcHubQueryServersListEventArgs eventArgs = new RpcHubQueryServersListEventArgs(m_rpcHubConnection, request.ServersListRevisionNumber);

                        await m_rpcHubOwner.OnQueryServersListAsync(eventArgs).ConfigureAwait(continueOnCapturedContext: false);

                        if (eventArgs.ServersList != null)
                        {
                            // Only a strictly newer revision is sent. For example, new 5 against
                            // current 5 is logged and dropped, while 6 against 5 is sent.
                            if (eventArgs.NewRevisionNumber <= eventArgs.CurrentRevisionNumber)
                            {
                                Log.Hub.TraceWarning(new TC(m_rpcHubOwner.m_tcms, 1484, "CheckConnectionAsync", __FILE__), "RpcHubServerTarget.CheckConnectionAsync - Unexpected: NewRevisionNumber={0} CurrentRevisionNumber={1}. Servers list will not be sent to the client.", eventArgs.NewRevisionNumber, eventArgs.CurrentRevisionNumber);
                            }
                            else
                            {
                                reply.ServersListRevisionNumber = eventArgs.NewRevisionNumber;

                                // The list is copied into a dictionary with ordinal key
                                // comparison, independent of the handler's collection.
                                reply.ServersList = eventArgs.ServersList.ToDictionary(item => item.Key, item => item.Value, StringComparer.Ordinal);
                            }
                        }
                    }

                    string message = "";

                    TimeSpan disconnectIn;

                    // Only the host id is checked. If no connection is registered for this host
                    // id, the client gets a one-second disconnect timer and HandleCheckConnection
                    // is not called.
                    if (!m_rpcHubOwner.m_connectionsByHostId.ContainsKey(m_rpcHubConnection.HostId))
                    {
                        disconnectIn = Constants.TimeSpanOneSecond;

                        Log.Hub.TraceWarning(new TC(m_rpcHubOwner.m_tcms, 1499, "CheckConnectionAsync", __FILE__), "RpcHubServerTarget.CheckConnectionAsync - [{0}] is invalid. Disconnect the connection in {1}", m_rpcHubConnection, disconnectIn);
                    }
                    else if (request == null || request.NextCallIn <= TimeSpan.Zero)
                    {
                        TimeSpan interval = IntervalSequencer.DefaultMaxInterval;

                        // A 120-second grace is added on top of the expected interval before the
                        // connection is considered lost.
                        disconnectIn = interval + TimeSpan.FromSeconds(120);

                        message = $"Timeout: {interval} ";

                        Log.Hub.TraceInformation(new TC(m_rpcHubOwner.m_tcms, 1506, "CheckConnectionAsync", __FILE__), "RpcHubServerTarget.CheckConnectionAsync - [{0}] is OK. Next call expected within {1} (default)", m_rpcHubConnection, interval);

                        m_rpcHubOwner.HandleCheckConnection(m_rpcHubConnection, request, reply);
                    }
                    else
                    {
                        var callIn = request.NextCallIn;

                        // Example: NextCallIn of 30 s gives a disconnect timer of 150 s.
                        disconnectIn = callIn + TimeSpan.FromSeconds(120);

                        message = $"Timeout: {callIn} ";

                        Log.Hub.TraceInformation(new TC(m_rpcHubOwner.m_tcms, 1515, "CheckConnectionAsync", __FILE__), "RpcHubServerTarget.CheckConnectionAsync - [{0}] is OK. Next call expected within {1}", m_rpcHubConnection, callIn);

                        // The current snapshot size is sent back only on this path, where the
                        // client gave its own next-call interval.
                        reply.ConnectedClients = m_rpcHubOwner.m_connections.Length;

                        m_rpcHubOwner.HandleCheckConnection(m_rpcHubConnection, request, reply);
                    }

                    // The handle is kept so the next check or Dispose can cancel it. When the
                    // timer fires, the disconnect runs on the thread pool with the Timeout reason.
                    m_workItem = Obrotro.Networking.WebSocket.Core.StaticThreadPoolDeferredScheduler.Instance.ScheduleIn(disconnectIn, state =>
                    {
                        Log.Hub.TraceWarning(new TC(m_rpcHubOwner.m_tcms, 1524, "CheckConnectionAsync", __FILE__), "RpcHubServerTarget.CheckConnectionAsync - {0}Disconnecting [{1}]", message, m_rpcHubConnection);

                        Task.Run(() =>
                        {
                            return m_rpcHubConnection.Connection.DisconnectAsync(DisconnectedReason.Timeout, RpcConnection.DefaultDisconnectTimeout).ContinueWith(task =>
                            {
                                try
                                {
                                    // Wait rethrows a disconnect failure as an exception, which is
                                    // caught and logged so it is not left unobserved.
                                    task.Wait();
                                }
                                catch (Exception ex)
                                {
                                    if (!m_rpcHubOwner.IsDisposed)
                                        Log.Hub.TraceError(new TC(m_rpcHubOwner.m_tcms, 1536, "CheckConnectionAsync", __FILE__), "RpcHubServerTarget.CheckConnectionAsync - Error attempting to disconnect [{0}]:" + Environment.NewLine + "{1}", m_rpcHubConnection, ex);
                                }
                            }, TaskScheduler.Default);
                        });
                    }, m_rpcHubConnection);

                    return reply;
                }
                catch (Exception ex)
                {
                    // The error is logged and rethrown, so the client's call fails. The earlier
                    // timer was already cancelled at this point, and no new one is set on this
                    // path.
                    if (!m_rpcHubOwner.IsDisposed)
                        Log.Hub.TraceError(new TC(m_rpcHubOwner.m_tcms, 1551, "CheckConnectionAsync", __FILE__), "RpcHubServerTarget.CheckConnectionAsync - Error: {0}", ex);

                    throw;
                }
            }

            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            Task<Properties> IRpcHub.ExchangePropertiesAsync(Properties properties)
            {
                // The handler's result dictionary is wrapped back into Properties in a
                // continuation that runs synchronously. Reading t.Result rethrows a handler
                // failure, and a null Response gives Properties with a null Dictionary.
                return m_rpcHubOwner.OnServerPropertiesReceivedAsync(m_rpcHubConnection, (DynamicProperties)properties.Dictionary, PropertiesReceivedScenario.SingleTarget).ContinueWith<Properties>(t => { return new Properties { Dictionary = (Dictionary<string, object>)t.Result }; }, CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
            }

            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            Task<Properties> IRpcHub.MulticastPropertiesAsync(Properties properties)
            {
                // Same as ExchangePropertiesAsync, but the handler sees the Multicast scenario.
                return m_rpcHubOwner.OnServerPropertiesReceivedAsync(m_rpcHubConnection, (DynamicProperties)properties.Dictionary, PropertiesReceivedScenario.Multicast).ContinueWith<Properties>(t => { return new Properties { Dictionary = (Dictionary<string, object>)t.Result }; }, CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
            }

            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            void IRpcHub.SendPropertiesOneWay(Properties properties)
            {
                // One-way: control returns without waiting for handlers; see
                // OnPropertiesReceivedOneWay.
                m_rpcHubOwner.OnPropertiesReceivedOneWay(m_rpcHubConnection, (DynamicProperties)properties.Dictionary, PropertiesReceivedScenario.SingleTarget);
            }

            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            void IRpcHub.MulticastPropertiesOneWay(Properties properties)
            {
                // One-way multicast variant; handlers run in the background.
                m_rpcHubOwner.OnPropertiesReceivedOneWay(m_rpcHubConnection, (DynamicProperties)properties.Dictionary, PropertiesReceivedScenario.Multicast);
            }

            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            void IRpcGatewayServer.DispatchFailedOneWay(RpcGatewayDispatchFailedRequest request)
            {
                // A gateway client reports that a dispatch failed. ClientDispatchFailed passes
                // this on to the inter-gateway for the reported connection id.
                m_rpcHubOwner.ClientDispatchFailed(m_rpcHubConnection, request);
            }

            /// <summary>
            /// Cancels any pending disconnect timer. Any exception from the scheduler is swallowed,
            /// so Dispose itself never throws.
            /// </summary>
            public void Dispose()
            {
                try
                {
                    Obrotro.Networking.WebSocket.Core.StaticThreadPoolDeferredScheduler.Instance.TryCancel(m_workItem);
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Bound per connection in Connected, in the same way as RpcHubServerTarget, so received
        /// byte streams can be attributed to the right hub connection.
        /// </summary>
        sealed class RpcHubBytesTarget : IRpcBytesReceiver, Rpc.IRpcServerBytesService
        {
            RpcHubServer m_rpcHubOwner;
            RpcHubConnection m_rpcHubConnection;

            void Rpc.IRpcServerBytesService.Connected(RpcServerConnectedEventArgs eventArgs)
            {
                if (eventArgs == null) throw new ArgumentNullException(nameof(eventArgs));

                m_rpcHubOwner = (RpcHubServer)eventArgs.Connection.Owner.Tag;
                m_rpcHubConnection = (RpcHubConnection)eventArgs.Connection.Tag;
            }

            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            void IRpcBytesReceiver.BytesReceived(RpcConnection rpcConnection, Stream stream)
            {
                // The stream is handed straight to OnBytesReceived; nothing in this class reads
                // it.
                m_rpcHubOwner.OnBytesReceived(m_rpcHubConnection, stream);
            }
        }

        /// <summary>
        /// Logs one trace line per RPC round trip with all timings in milliseconds to two decimals,
        /// tagged with the connection id and host id.
        /// </summary>
        protected internal override void OnRpcRoundtrip(IRpcHubRoundtripArgs rpcHubRoundtripArgs, TimeSpan localElapsed, TimeSpan remoteElapsed, TimeSpan sendLatency, TimeSpan networkLatency, TimeSpan dispatchLatency, TimeSpan totalLatency)
        {
            Log.Rpc.TraceInformation(new TC(m_tcms, 956, "OnRpcRoundtrip", __FILE__) { { "ConnectionId", rpcHubRoundtripArgs.Connection.ConnectionId } }, "RpcHubServer.OnRpcRoundtrip - [MessageId=\"{0}\", ServiceId=\"{1}\", OperationId=\"{2}\", Local={3:0.00}, Remote={4:0.00}, SL={5:0.00}, NL={6:0.00}, DL={7:0.00}, TL={8:0.00}, HostId=\"{9}\"]",
                              rpcHubRoundtripArgs.RequestInfo.MessageId,
                              rpcHubRoundtripArgs.RequestInfo.ServiceId,
                              rpcHubRoundtripArgs.RequestInfo.OperationId,
                              localElapsed.TotalMilliseconds,
                              remoteElapsed.TotalMilliseconds,
                              sendLatency.TotalMilliseconds,
                              networkLatency.TotalMilliseconds,
                              dispatchLatency.TotalMilliseconds,
                              totalLatency.TotalMilliseconds, rpcHubRoundtripArgs.Connection.HostId);
        }

        /// <summary>
        /// Gateway mode gets GatewayRpcServer, which adds forwarding lookups and a gateway
        /// transport. Every other case gets InternalRpcServer.
        /// </summary>
        protected virtual RpcServer CreateInternalRpcServer()
        {
            if (m_interGateway != null)
                return new GatewayRpcServer(this, m_rpcOptions);

            return new InternalRpcServer(this, m_rpcOptions);
        }

        /// <summary>
        /// Exception-to-result conversion uses the internal server's logic for the underlying RPC
        /// connection.
        /// </summary>
        protected override object ConvertExceptionToResult(RpcHubConnection rpcHubConnection, Exception exception)
        {
            return m_rpcServer.InternalConvertExceptionToResult(rpcHubConnection.Connection, exception);
        }

        /// <summary>
        /// The reverse conversion, from a result back to an exception, also goes through the
        /// internal server for the underlying connection.
        /// </summary>
        protected override Exception ConvertResultToException(RpcHubConnection rpcHubConnection, object result)
        {
            return m_rpcServer.InternalConvertResultToException(rpcHubConnection.Connection, result);
        }

        /// <summary>
        /// Bridges RpcServer callbacks to this hub. The order differs per callback: for accept,
        /// connecting and disconnected the hub handler runs first and then the base, while for
        /// connected the base runs first and then the hub.
        /// </summary>
        internal class InternalRpcServer : RpcServer
        {
            protected RpcHubServer m_rpcHubServer;

            public InternalRpcServer(RpcHubServer rpcHubServer, RpcOptions rpcOptions)
                : base(rpcOptions)
            {
                m_rpcHubServer = rpcHubServer;
            }

            protected override async Task OnServerAcceptConnectionAsync(RpcServerAcceptConnectionEventArgs eventArgs)
            {
                await m_rpcHubServer.RpcServer_ServerAcceptConnectionAsync(eventArgs).ConfigureAwait(continueOnCapturedContext: false);

                // If the hub handler rejected the connection or never accepted it, the base accept
                // step is skipped entirely.
                if (!eventArgs.IsAccepted)
                    return;

                await base.OnServerAcceptConnectionAsync(eventArgs).ConfigureAwait(continueOnCapturedContext: false);
            }

            protected override async Task OnServerDisconnectedAsync(RpcServerDisconnectedEventArgs eventArgs)
            {
                // The hub handler runs before the base, while the connection's Tag still holds its
                // hub wrapper.
                await m_rpcHubServer.RpcServer_ServerDisconnectedAsync(eventArgs).ConfigureAwait(continueOnCapturedContext: false);

                await base.OnServerDisconnectedAsync(eventArgs).ConfigureAwait(continueOnCapturedContext: false);
            }

            protected override async Task OnServerConnectingAsync(RpcServerConnectedEventArgs eventArgs)
            {
                // If the hub handler throws, for example because a newer connection already exists
                // for the host, the base connecting step is not reached.
                await m_rpcHubServer.RpcServer_ServerConnectingAsync(eventArgs).ConfigureAwait(continueOnCapturedContext: false);

                await base.OnServerConnectingAsync(eventArgs).ConfigureAwait(continueOnCapturedContext: false);
            }

            protected override async Task OnServerConnectedAsync(RpcServerConnectedEventArgs eventArgs)
            {
                // The hub's connected handler, and with it the public ServerConnectedAsync event,
                // runs only after the base has finished its own connected work.
                await base.OnServerConnectedAsync(eventArgs).ConfigureAwait(continueOnCapturedContext: false);

                await m_rpcHubServer.RpcServer_ServerConnectedAsync(eventArgs).ConfigureAwait(continueOnCapturedContext: false);
            }

            protected internal override void OnRpcRoundtrip(IRpcRoundtripArgs rpcRoundtripArgs, TimeSpan localElapsed, TimeSpan remoteElapsed, TimeSpan sendLatency, TimeSpan networkLatency, TimeSpan dispatchLatency, TimeSpan totalLatency)
            {
                // The cast assumes every round trip reported by this server carries hub round-trip
                // args.
                m_rpcHubServer.OnRpcRoundtrip((IRpcHubRoundtripArgs)rpcRoundtripArgs, localElapsed, remoteElapsed, sendLatency, networkLatency, dispatchLatency, totalLatency);
            }

            protected internal override object ConvertExceptionToResult(RpcConnection rpcConnection, Exception exception)
            {
                // Connection.Tag holds the hub wrapper set while connecting, so the hub-level
                // conversion receives a hub connection.
                return m_rpcHubServer.ConvertExceptionToResult((RpcHubConnection)rpcConnection.Tag, exception);
            }

            protected internal override Exception ConvertResultToException(RpcConnection rpcConnection, object result)
            {
                return m_rpcHubServer.ConvertResultToException((RpcHubConnection)rpcConnection.Tag, result);
            }
            /// <summary>
            /// Forwarding misses are routed to the hub, which tells gateway clients about the
            /// failure.
            /// </summary>
            internal override void HandleInterGatewayNotFound(RpcConnection rpcConnection, string interGatewayId)
            {
                m_rpcHubServer.HandleInterGatewayNotFound((RpcHubConnection)rpcConnection.Tag, interGatewayId);
            }
        }
        /// <summary>
        /// Holds references to the inter-gateway client and server connection dictionaries, so that
        /// forwarded messages can find a peer connection by connection id. Init must run before any
        /// lookup, since both fields start out null.
        /// </summary>
        sealed class GatewayRpcServer : InternalRpcServer
        {
            ConcurrentDictionary<string, RpcConnection> m_interGatewayClientConnections;
            ConcurrentDictionary<string, RpcConnection> m_interGatewayServerConnections;

            public GatewayRpcServer(RpcHubServer rpcHubServer, RpcOptions rpcOptions)
                : base(rpcHubServer, rpcOptions)
            {
            }

            internal void Init()
            {
                //Note: We should never use m_rpcHubServer.m_rpcServer in the callbacks, since its value will be replaced by a new instance.

                m_rpcHubServer.m_interGateway.m_rpcClient.StoppedAsync += e =>
                {
                    // The inter-gateway client is read again when the event fires, and the table
                    // is repointed to whatever dictionary that client holds at that moment.
                    var rpcClient = m_rpcHubServer.m_interGateway.m_rpcClient;

                    if (rpcClient != null)
                    {
                        Interlocked.Exchange(ref m_interGatewayClientConnections, rpcClient.m_connections);
                    }

                    return Task.CompletedTask;
                };

                // Sets the table only if it is still null, so a value already installed by the
                // Stopped handler is not overwritten.
                Interlocked.CompareExchange(ref m_interGatewayClientConnections, m_rpcHubServer.m_interGateway.m_rpcClient.m_connections, null);

                m_rpcHubServer.m_interGateway.m_rpcServer.StoppedAsync += e =>
                {
                    var rpcServer = m_rpcHubServer.m_interGateway.m_rpcServer;

                    if (rpcServer != null)
                    {
                        // Same repointing as for the client table, using the inter-gateway
                        // server's dictionary.
                        Interlocked.Exchange(ref m_interGatewayServerConnections, rpcServer.m_connections);
                    }

                    return Task.CompletedTask;
                };

                // Like the client table, this is only filled in if still null.
                Interlocked.CompareExchange(ref m_interGatewayServerConnections, m_rpcHubServer.m_interGateway.m_rpcServer.m_connections, null);
            }

            /// <summary>
            /// Gateway connections use a gateway transport built with the server's multiple-ack
            /// option and its send-queue thread pool.
            /// </summary>
            internal override RpcWebSocketTransport CreateTransport(System.Net.WebSockets.WebSocket webSocket)
            {
                return new RpcGatewayTransport(webSocket, m_options.m_sendMultipleAcks, m_sendQueueThreadPool);
            }

            /// <summary>
            /// The client-side table is searched first and the server-side table second, with the
            /// Guid as its default string form. The result is null when neither has it.
            /// </summary>
            internal override RpcConnection LookupConnectionForForwarding(Guid connectionId)
            {
                if (!m_interGatewayClientConnections.TryGetValue(connectionId.ToString(), out RpcConnection rpcConnection))
                    m_interGatewayServerConnections.TryGetValue(connectionId.ToString(), out rpcConnection);

                return rpcConnection;
            }

            /// <summary>
            /// A missing destination is reported through the same hub method as a missing
            /// inter-gateway.
            /// </summary>
            internal override void HandleGatewayDestinationNotFound(RpcConnection rpcConnection, string destinationId)
            {
                m_rpcHubServer.HandleInterGatewayNotFound((RpcHubConnection)rpcConnection.Tag, destinationId);
            }
        }

        /// <summary>
        /// Called from CheckConnectionAsync only when the host id is still registered; the base
        /// version does nothing.
        /// </summary>
        internal virtual void HandleCheckConnection(RpcHubConnection rpcHubConnection, RpcHubCheckConnectionRequest request, RpcHubCheckConnectionReply reply)
        {
        }

        /// <summary>
        /// Shuts down in order: the RPC server (stop, then dispose), the inter-gateway (stop,
        /// dispose, clear), and then the base. Every failure is collected, so later steps still
        /// run, and the collected failures are thrown at the end.
        /// </summary>
        protected override async Task InternalStopAsync(TimeSpan timeout)
        {
            using (Log.RpcDebug.TraceEntryExit(new TC(m_tcms, 1663, "InternalStopAsync", __FILE__), "RpcHubServer.InternalStopAsync"))
            {
                // The tracker's remaining time is what the base stop receives. MinTimeLeft is set
                // to one second on it.
                var timeoutTracker = new TimeoutTracker(timeout) { MinTimeLeft = Constants.TimeSpanOneSecond };

                List<Exception> exceptions = null;

                if (m_rpcServer != null)
                {
                    // Exchange hands the instance to exactly one caller, so concurrent stops can't
                    // stop or dispose the same server twice.
                    var rpcServer = Interlocked.Exchange(ref m_rpcServer, null);

                    if (rpcServer != null)
                    {
                        try
                        {
                            await rpcServer.StopAsync().ConfigureAwait(continueOnCapturedContext: false);
                        }
                        catch (Exception ex)
                        {
                            if (exceptions == null)
                                exceptions = new List<Exception>();
                            exceptions.Add(ex);
                        }
                        try
                        {
                            // Dispose is attempted even if StopAsync failed above.
                            rpcServer.Dispose();
                        }
                        catch (Exception ex)
                        {
                            if (exceptions == null)
                                exceptions = new List<Exception>();
                            exceptions.Add(ex);
                        }
                    }
                }
                if (m_interGateway != null)
                {
                    try
                    {
                        await m_interGateway.StopAsync().ConfigureAwait(continueOnCapturedContext: false);
                    }
                    catch (Exception ex)
                    {
                        if (exceptions == null)
                            exceptions = new List<Exception>();
                        exceptions.Add(ex);
                    }
                    try
                    {
                        // As with the RPC server, the inter-gateway is disposed even if its stop
                        // failed.
                        m_interGateway.Dispose();
                    }
                    catch (Exception ex)
                    {
                        if (exceptions == null)
                            exceptions = new List<Exception>();
                        exceptions.Add(ex);
                    }
                    // Cleared after both attempts, which also sets IsGatewayServer to false.
                    m_interGateway = null;
                }

                try
                {
                    await base.InternalStopAsync(timeoutTracker.TimeLeft).ConfigureAwait(continueOnCapturedContext: false);
                }
                catch (AggregateException agg)
                {
                    // If nothing else failed, the base's AggregateException is rethrown unchanged.
                    // Otherwise its inner exceptions are merged into the list.
                    if (exceptions == null)
                        throw;
                    exceptions.AddRange(agg.InnerExceptions);
                }
                catch (Exception ex)
                {
                    if (exceptions == null)
                        exceptions = new List<Exception>();
                    exceptions.Add(ex);
                }

                // Example: if only the RPC server stop failed, that exception is thrown as is. Two
                // failures are thrown as an AggregateException holding both.
                if (exceptions != null)
                    throw exceptions.Count == 1 ? exceptions[0] : new AggregateException(exceptions);
            }
        }

        /// <summary>
        /// Tells the sending gateway client that forwarding to destinationId failed. Connections
        /// that are not gateway clients get nothing, and send errors are logged, not thrown.
        /// </summary>
        internal void HandleInterGatewayNotFound(RpcHubConnection rpcHubConnection, string destinationId)
        {
            using (Log.Hub.TraceEntryExit(new TC(m_tcms, 1892, "HandleInterGatewayNotFound", __FILE__), "RpcHubServer.HandleInterGatewayNotFound - For: [{0}]", rpcHubConnection))
            {
                try
                {
                    if (rpcHubConnection.IsGatewayClient)
                        rpcHubConnection.GetChannel<IRpcGatewayClient>(RpcGatewayClientServiceId).ForwardFailedOneWay(new RpcGatewayForwardFailedRequest { ConnectionId = destinationId });
                }
                catch (Exception ex)
                {
                    if (!IsDisposed)
                        Log.Hub.TraceError(new TC(m_tcms, 1913, "HandleInterGatewayNotFound", __FILE__), "RpcHubServer.HandleInterGatewayNotFound - Error: {0}", ex);
                }
            }
        }

        /// <summary>
        /// Called when a new inter-gateway peer appears. Each local gateway client is told the peer
        /// exists, and the new peer gets the list of this server's gateway clients. Both messages
        /// carry the current connections revision.
        /// </summary>
        internal void MulticastAddedVirtualServerToAllGatewayClients(RpcHubConnection newInterGatewayConnection)
        {
            using (Log.Hub.TraceEntryExit(new TC(m_tcms, 1926, "MulticastAddedVirtualServerToAllGatewayClients", __FILE__), "RpcHubServer.MulticastAddedVirtualServerToAllGatewayClients - Added: [{0}]", newInterGatewayConnection))
            {
                // The snapshot is taken before the lock and only the revision is read under it;
                // the array is never mutated, because updates replace the field.
                RpcHubConnection[] connections = m_connections;

                long currentConnectionsRevision;

                lock (ThisLock)
                {
                    // With no local connections, there is no one to inform on either side, so the
                    // method returns.
                    if (connections.Length == 0)
                        return;

                    currentConnectionsRevision = m_connectionsRevision;
                }

                // A single request naming the new peer is sent to every gateway client.
                RpcGatewayClientUpdateConnectionsRequest myUpdate = new RpcGatewayClientUpdateConnectionsRequest
                {
                    Revision = currentConnectionsRevision,
                    Added = new[]
                    {
                        new RpcInterGatewayVirtualConnectionInfo(newInterGatewayConnection.HostId, newInterGatewayConnection.ConnectionId, newInterGatewayConnection.RpcHubVersion.ToString(), newInterGatewayConnection.ConnectSequence, newInterGatewayConnection.ConnectTime)
                    }
                };

                foreach (var gatewayConnection in connections)
                {
                    if (!gatewayConnection.IsGatewayClient)
                        continue;

                    Log.Hub.TraceVerbose(new TC(m_tcms, 1954, "MulticastAddedVirtualServerToAllGatewayClients", __FILE__), "RpcHubServer.MulticastAddedVirtualServerToAllGatewayClients - Updating gateway client: [{0}] with Added: [{1}], ConnectionsRevision={2}", gatewayConnection, newInterGatewayConnection, currentConnectionsRevision);

                    try
                    {
                        // Failures are caught per client, so one broken channel doesn't stop the
                        // rest.
                        gatewayConnection.GetChannel<IRpcGatewayClient>(RpcGatewayClientServiceId).UpdateConnectionsOneWay(myUpdate);
                    }
                    catch (Exception ex)
                    {
                        if (!IsDisposed)
                            Log.Hub.TraceError(new TC(m_tcms, 1968, "MulticastAddedVirtualServerToAllGatewayClients", __FILE__), "RpcHubServer.MulticastAddedVirtualServerToAllGatewayClients - Error: {0}", ex);
                    }
                }

                // The same gateway clients are collected again to mirror them to the new peer.
                RpcHubConnection[] virtualConnections = connections.Where(c => c.IsGatewayClient).EnumerableToVector();

                if (virtualConnections.Length > 0)
                {
                    RpcInterGatewayUpdateConnectionsRequest mirrorUpdate = new RpcInterGatewayUpdateConnectionsRequest
                    {
                        Revision = currentConnectionsRevision,
                        Added = virtualConnections.Select(c => new RpcInterGatewayVirtualConnectionInfo(c.HostId, c.ConnectionId, c.RpcHubVersion.ToString(), c.ConnectSequence, c.ConnectTime))
                    };

                    // The verbose log lists each connection only up to 100 entries.
                    if (virtualConnections.Length <= 100)
                        Log.Hub.TraceVerbose(new TC(m_tcms, 1986, "MulticastAddedVirtualServerToAllGatewayClients", __FILE__), "RpcHubServer.MulticastAddedVirtualServerToAllGatewayClients - Updating peer: [{0}] with Added: {1} Connection(s): {2},\nConnectionsRevision={3}",
                                          newInterGatewayConnection,
                                          virtualConnections.Length,
                                          "\n{\n   " + string.Join(",\n   ", virtualConnections.Select(c => "[" + c + "]")) + "\n}",
                                          currentConnectionsRevision);
                    else
                        Log.Hub.TraceVerbose(new TC(m_tcms, 1994, "MulticastAddedVirtualServerToAllGatewayClients", __FILE__), "RpcHubServer.MulticastAddedVirtualServerToAllGatewayClients - Updating peer: [{0}] with Added: {1} Connection(s), ConnectionsRevision={2}",
                                          newInterGatewayConnection,
                                          virtualConnections.Length,
                                          currentConnectionsRevision);

                    // This call sits outside any try, so a failure to reach the new peer
                    // propagates to the caller.
                    newInterGatewayConnection.GetChannel<IRpcInterGateway>(RpcInterGatewayServiceId).UpdateConnectionsOneWay(mirrorUpdate);
                }
            }
        }

        /// <summary>
        /// Called when an inter-gateway peer goes away. It first drops the local virtual
        /// connections routed through that peer, then tells each local gateway client that the peer
        /// is gone.
        /// </summary>
        internal void MulticastRemovedVirtualServerToAllGatewayClients(RpcHubConnection removedInterGatewayConnection)
        {
            using (Log.Hub.TraceEntryExit(new TC(m_tcms, 2007, "MulticastRemovedVirtualServerToAllGatewayClients", __FILE__), "RpcHubServer.MulticastRemovedVirtualServerToAllGatewayClients - Removed: [{0}]", removedInterGatewayConnection))
            {
                RpcHubConnection[] connections = m_connections;

                long currentConnectionsRevision;

                lock (ThisLock)
                {
                    if (connections.Length == 0)
                        return;

                    currentConnectionsRevision = m_connectionsRevision;

                    // Impacted connections are those whose Gateway is the removed peer's RPC
                    // connection, compared by reference.
                    RpcHubConnection[] impacted = connections.Where(c => ReferenceEquals(c.Connection.Gateway, removedInterGatewayConnection.Connection)).EnumerableToVector();

                    if (impacted.Length > 0)
                    {
                        var thisRemoveUpdate = new RpcGatewayClientUpdateConnectionsRequest
                        {
                            Revision = currentConnectionsRevision,
                            Removed = impacted.Select(c => new RpcInterGatewayVirtualConnectionInfo(c.HostId, c.ConnectionId, c.RpcHubVersion.ToString(), c.ConnectSequence, c.ConnectTime))
                        };

                        if (impacted.Length <= 100)
                            Log.Hub.TraceVerbose(new TC(m_tcms, 2027, "MulticastRemovedVirtualServerToAllGatewayClients", __FILE__), "RpcHubServer.MulticastRemovedVirtualServerToAllGatewayClients - Updating self: [{0}] with Removed: {1} Connection(s): {2},\nConnectionsRevision={3}",
                                              this,
                                              impacted.Length,
                                              "\n{\n   " + string.Join(",\n   ", impacted.Select(c => "[" + c + "]")) + "\n}",
                                              currentConnectionsRevision);
                        else
                            Log.Hub.TraceVerbose(new TC(m_tcms, 2035, "MulticastRemovedVirtualServerToAllGatewayClients", __FILE__), "RpcHubServer.MulticastRemovedVirtualServerToAllGatewayClients - Updating self: [{0}] with Removed: {1} Connection(s), ConnectionsRevision={2}",
                                              this,
                                              impacted.Length,
                                              currentConnectionsRevision);

                        // Applied under ThisLock, so the removal is done before the peer-removed
                        // notice goes out below.
                        UpdateVirtualConnections(m_rpcServer, false, removedInterGatewayConnection, thisRemoveUpdate);
                    }
                }

                // One request naming the removed peer is sent to every gateway client.
                RpcGatewayClientUpdateConnectionsRequest myUpdate = new RpcGatewayClientUpdateConnectionsRequest
                {
                    Revision = currentConnectionsRevision,
                    Removed = new[]
                    {
                        new RpcInterGatewayVirtualConnectionInfo(removedInterGatewayConnection.HostId, removedInterGatewayConnection.ConnectionId, removedInterGatewayConnection.RpcHubVersion.ToString(), removedInterGatewayConnection.ConnectSequence, removedInterGatewayConnection.ConnectTime)
                    }
                };

                foreach (var gatewayConnection in connections)
                {
                    if (!gatewayConnection.IsGatewayClient)
                        continue;

                    Log.Hub.TraceVerbose(new TC(m_tcms, 2055, "MulticastRemovedVirtualServerToAllGatewayClients", __FILE__), "RpcHubServer.MulticastRemovedVirtualServerToAllGatewayClients - Updating gateway client: [{0}] with Removed: [{1}], ConnectionsRevision={2}", gatewayConnection, removedInterGatewayConnection, currentConnectionsRevision);

                    try
                    {
                        // As in the added case, each client's failure is logged separately.
                        gatewayConnection.GetChannel<IRpcGatewayClient>(RpcGatewayClientServiceId).UpdateConnectionsOneWay(myUpdate);
                    }
                    catch (Exception ex)
                    {
                        if (!IsDisposed)
                            Log.Hub.TraceError(new TC(m_tcms, 2069, "MulticastRemovedVirtualServerToAllGatewayClients", __FILE__), "RpcHubServer.MulticastRemovedVirtualServerToAllGatewayClients - Error: {0}", ex);
                    }
                }
            }
        }

        /// <summary>
        /// A peer reports that dispatch to one of this server's connections failed. If that
        /// connection exists locally, it is told the peer's connection id through its gateway
        /// client proxy; otherwise a warning is logged.
        /// </summary>
        internal void OnServerDispatchFailed(RpcHubConnection interGatewayConnection, string connectionId)
        {
            using (Log.Hub.TraceEntryExit(new TC(m_tcms, 2080, "OnServerDispatchFailed", __FILE__), "RpcHubServer.PropagateGatewayDispatchFailed - From: [{0}]", interGatewayConnection))
            {
                try
                {
                    // The lookup uses the internal server's connection dictionary, keyed by
                    // connection id.
                    if (m_rpcServer.m_connections.TryGetValue(connectionId, out RpcConnection rpcConnection))
                    {
                        var rpcHubConnection = (RpcHubConnection)rpcConnection.Tag;

                        Log.Hub.TraceWarning(new TC(m_tcms, 2088, "OnServerDispatchFailed", __FILE__), "RpcHubServer.PropagateGatewayDispatchFailed - To: [{0}]", rpcHubConnection);

                        RpcGatewayDispatchFailedRequest request = new RpcGatewayDispatchFailedRequest
                        {
                            ConnectionId = interGatewayConnection.ConnectionId
                        };

                        var proxy = rpcConnection.GetProxy<IRpcGatewayClient>(RpcGatewayClientServiceId);

                        proxy.DispatchFailedOneWay(request);
                    }
                    else
                    {
                        Log.Hub.TraceWarning(new TC(m_tcms, 2097, "OnServerDispatchFailed", __FILE__), "RpcHubServer.PropagateGatewayDispatchFailed - DestinationId \"{0}\" not found.", connectionId);
                    }
                }
                catch (Exception ex)
                {
                    if (!IsDisposed)
                        Log.Hub.TraceError(new TC(m_tcms, 2105, "OnServerDispatchFailed", __FILE__), "RpcHubServer.PropagateGatewayDispatchFailed - Error: {0}", ex);
                }
            }
        }

        /// <summary>
        /// Reached from RpcHubServerTarget when a gateway client reports a failed dispatch. The
        /// report is passed to the inter-gateway, and errors are logged instead of thrown.
        /// </summary>
        void ClientDispatchFailed(RpcHubConnection gatewayHubConnection, RpcGatewayDispatchFailedRequest request)
        {
            using (Log.Hub.TraceEntryExit(new TC(m_tcms, 2114, "ClientDispatchFailed", __FILE__), "RpcHubClient.ClientDispatchFailed - From: [{0}] ", gatewayHubConnection))
            {
                try
                {
                    m_interGateway.PropagateClientDispatchFailed(gatewayHubConnection, request.ConnectionId);
                }
                catch (Exception ex)
                {
                    if (!IsDisposed)
                        Log.Hub.TraceError(new TC(m_tcms, 2125, "ClientDispatchFailed", __FILE__), "RpcHubClient.ClientDispatchFailed - From: [{0}]. Error: {1}", gatewayHubConnection, ex);
                }
            }
        }

        /// <summary>
        /// Fails the virtual connection with the given id on the local RPC server. The lambda
        /// builds the message from the hub connection when one is supplied, or from the bare id
        /// when it is null.
        /// </summary>
        internal void HandleClientDispatchFailed(RpcHubConnection interGatewayConnection, string connectionId)
        {
            using (Log.Hub.TraceEntryExit(new TC(m_tcms, 2134, "HandleClientDispatchFailed", __FILE__), "RpcHubServer.PropagateGatewayDispatchFailed - From: [{0}]", interGatewayConnection))
            {
                try
                {
                    FailVirtualConnection(m_rpcServer, connectionId, rpcHubConnection => new RpcGatewayDestinationNotFoundException(UString.Format(CultureInfo.CurrentCulture, "Remote virtual connection for: [{0}] does not exist on the Client", rpcHubConnection != null ? rpcHubConnection.ToString() : $"ConnectionId=\"{connectionId}\"")));
                }
                catch (Exception ex)
                {
                    if (!IsDisposed)
                        Log.Hub.TraceError(new TC(m_tcms, 2151, "HandleClientDispatchFailed", __FILE__), "RpcHubServer.PropagateGatewayDispatchFailed - Error: {0}", ex);
                }
            }
        }

        /// <summary>
        /// Uses m_interGateway and RebalanceGroups without null checks, so it is meant for gateway
        /// servers with groups configured. It asks at most one gateway client per overloaded group
        /// to move to the least loaded peer.
        /// </summary>
        internal void RebalanceGatewayClients()
        {
            // Rebalancing is skipped when this host id or any peer host id contains ':'.
            if (m_interGateway.m_connections.Any(c => c.HostId.Contains(":")) || m_hostId.Contains(":"))
            {
                Log.Hub.TraceEntryExit(new TC(m_tcms, 2166, "RebalanceGatewayClients", __FILE__), "RpcHubServer.RebalanceGatewayClients - Skipping rebalance logic - Container not supported");
                return;
            }

            // Rate limit: runs that come sooner than RebalanceInterval after the last rebalance
            // return early.
            TimeSpan timeSinceLastRebalance = m_interGateway.TimeElapsedSinceLastRebalance();

            if (timeSinceLastRebalance < m_options.RebalanceInterval)
            {
                Log.Hub.TraceEntryExit(new TC(m_tcms, 2174, "RebalanceGatewayClients", __FILE__), "RpcHubServer.RebalanceGatewayClients - Too early to rebalance [TimeElapsedSinceLastRebalance={0}, RebalanceInterval={1}]", timeSinceLastRebalance, m_options.RebalanceInterval);
                return;
            }

            // Collects the groups where this server holds more gateway clients than its fair
            // share.
            var groups = new Dictionary<string, IEnumerable<RpcHubConnection>>();

            foreach (var group in m_options.RebalanceGroups)
            {
                // Where reads m_connections once, here, but applies the predicate again on each
                // enumeration: once in Count below and again in the scheduled callback.
                var serversInMyGroup = m_connections.Where(group.Value);

                var gatewayClientsInMyGroupCount = serversInMyGroup.Count(item => item.IsGatewayClient);


                // A group with fewer than two local gateway clients is never rebalanced.
                if (gatewayClientsInMyGroupCount >= 2)
                {
                    var meshClientsInMyGroup = m_interGateway.GetTotalGatewayClients(group.Key);

                    var meshServersInMyGroup = m_interGateway.m_connections.Length;

                    if (meshServersInMyGroup == 0)
                    {
                        Log.Hub.TraceEntryExit(new TC(m_tcms, 2197, "RebalanceGatewayClients", __FILE__), "RpcHubServer.RebalanceGatewayClients - [Group='{0}'] No peers to rebalance to", group.Key);
                        continue;
                    }

                    // Adds one for this server, since the peer array counts only other servers.
                    meshServersInMyGroup++;

                    // With the remainder check below, this is ceiling division. Example: 7 clients
                    // over 3 servers gives 7 / 3 = 2, remainder 1, so capacity becomes 3, and a
                    // server holding 4 needs to rebalance.
                    var clientsCapacityPerServer = meshClientsInMyGroup / meshServersInMyGroup;  //Note: "Round down"

                    var remainder = meshClientsInMyGroup % meshServersInMyGroup;

                    if (remainder > 0)
                        clientsCapacityPerServer += 1;   //Note: "Round up"

                    if (gatewayClientsInMyGroupCount > clientsCapacityPerServer)
                    {
                        // Intent is advertised only for the first group that needs it. If a peer's
                        // host id comes back, this server gives way and drops all groups for this
                        // run.
                        if (groups.Count == 0)
                        {
                            string peerHostId = m_interGateway.AdvertiseRebalanceIntent();

                            if (peerHostId != null)
                            {
                                Log.Hub.TraceEntryExit(new TC(m_tcms, 2213, "RebalanceGatewayClients", __FILE__), "RpcHubServer.RebalanceGatewayClients - Yield to peer '{0}'", peerHostId);

                                return;
                            }

                            Log.Hub.TraceInformation(new TC(m_tcms, 2217, "RebalanceGatewayClients", __FILE__), "RpcHubServer.RebalanceGatewayClients - [Group='{0}'] Advertised rebalance intent. [MeshClients={1}, MeshServers={2}, MyGatewayClients={3}] need REBALANCE.", group.Key, meshClientsInMyGroup, meshServersInMyGroup, gatewayClientsInMyGroupCount);
                        }
                        else
                        {
                            Log.Hub.TraceInformation(new TC(m_tcms, 2226, "RebalanceGatewayClients", __FILE__), "RpcHubServer.RebalanceGatewayClients - [Group='{0}'] [MeshClients={1}, MeshServers={2}, MyGatewayClients={3}] need REBALANCE.", group.Key, meshClientsInMyGroup, meshServersInMyGroup, gatewayClientsInMyGroupCount);
                        }

                        // The lazy enumerable is kept as is, so the gateway client chosen later is
                        // picked from the same snapshot array.
                        groups.Add(group.Key, serversInMyGroup);
                    }
                    else
                    {
                        Log.Hub.TraceVerbose(new TC(m_tcms, 2238, "RebalanceGatewayClients", __FILE__), "RpcHubServer.RebalanceGatewayClients - [Group='{0}'] [MeshClients={1}, MeshServers={2}, MyGatewayClients={3}] rebalance not needed.", group.Key, meshClientsInMyGroup, meshServersInMyGroup, gatewayClientsInMyGroupCount);
                    }
                }
            }

            if (groups.Count == 0)
            {
                Log.Hub.TraceEntryExit(new TC(m_tcms, 2249, "RebalanceGatewayClients", __FILE__), "RpcHubServer.RebalanceGatewayClients - Nothing to rebalance");
                return;
            }

            // The actual move happens ten seconds later on the deferred scheduler, after checking
            // again which peer should go first.
            StaticThreadPoolDeferredScheduler.Instance.ScheduleIn(Constants.TimeSpanTenSeconds, _ =>
            {
                try
                {
                    // Note: We wait a little bit such that if the connector requests would arrive anyway, we wait to see which connector is
                    // the one and determine its HostId so that we can then figure out if it expects us to rebalance or not.
                    string highestPriorityPeersHostId = m_interGateway.CanRebalance();

                    // A non-null host id means a peer has priority, and this server gives way.
                    if (highestPriorityPeersHostId != null)
                    {
                        Log.Hub.TraceEntryExit(new TC(m_tcms, 2260, "RebalanceGatewayClients", __FILE__), "RpcHubServer.RebalanceGatewayClients - Yield to peer '{0}'", highestPriorityPeersHostId);
                        return;
                    }

                    // Builds a per-server, per-group load log from a thread-static builder, which
                    // is released as the log text.
                    StringBuilder sb = ThreadStaticStringBuilder.Acquire().AppendLine("RpcHubServer.RebalanceGatewayClients - Load summary: ");

                    foreach (var kvp in m_interGateway.GetLoadSummary())
                    {
                        sb.Append("   Server: '").Append(kvp.Key).AppendLine("' ");

                        foreach (var groupToLoad in kvp.Value)
                        {
                            sb.Append("      Group: '").Append(groupToLoad.Key).Append("' , Load: ").AppendLine(groupToLoad.Value.ToString(CultureInfo.InvariantCulture));
                        }
                    }

                    Log.Hub.TraceVerbose(new TC(m_tcms, 2273, "RebalanceGatewayClients", __FILE__) { { "*Event" }, { "EventName", "LoadSummary" } }, ThreadStaticStringBuilder.ReleaseToString(sb));

                    foreach (var group in groups)
                    {
                        try
                        {
                            // First throws if the group no longer has a gateway client under its
                            // predicate. That is caught per group, so the other groups still run.
                            RpcHubConnection connection = group.Value.First(c => c.IsGatewayClient);

                            // The result pairs the peer's host id with its load; the host id
                            // becomes the suggested server.
                            var leastLoaded = m_interGateway.GetLeastLoadedServer(group.Key);

                            Log.Hub.TraceVerbose(new TC(m_tcms, 2283, "RebalanceGatewayClients", __FILE__), "RpcHubServer.RebalanceGatewayClients - [Group='{0}'] LeastLoadedServer: [HostId='{1}', Load={2}]", group.Key, leastLoaded.Key, leastLoaded.Value);

                            var msg = new RpcGatewayClientRebalanceRequest { SuggestedServer = leastLoaded.Key };

                            Log.Hub.TraceInformation(new TC(m_tcms, 2290, "RebalanceGatewayClients", __FILE__) { { "*Event" }, { "EventName", "Rebalance" } }, "RpcHubServer.RebalanceGatewayClients - [Group='{0}'] SuggestedServer='{1}', Calling RebalanceOneWay on [{2}]", group.Key, msg.SuggestedServer, connection);

                            // One-way request telling that client to reconnect to the suggested
                            // server.
                            connection.GetChannel<IRpcGatewayClient>(RpcGatewayClientServiceId).RebalanceOneWay(msg);
                        }
                        catch (Exception ex)
                        {
                            if (!IsDisposed)
                                Log.Hub.TraceError(new TC(m_tcms, 2303, "RebalanceGatewayClients", __FILE__), "RpcHubServer.RebalanceGatewayClients - Error processing group '{0}': {1}", group.Key, ex);
                        }
                    }
                }
                catch (Exception ex)
                {
                    if (!IsDisposed)
                        Log.Hub.TraceError(new TC(m_tcms, 2314, "RebalanceGatewayClients", __FILE__), "RpcHubServer.RebalanceGatewayClients - Error: {0}", ex);
                }
            });
        }

        /// <summary>
        /// Checks the upgrade request's headers before the RPC server finishes the handshake. It
        /// rejects missing host ids and reconnects that come too quickly after a replacement, and
        /// otherwise builds the hub accept event and its reply data. The event args are always
        /// stored in AcceptTag for the connecting stage.
        /// </summary>
        async Task RpcServer_ServerAcceptConnectionAsync(RpcServerAcceptConnectionEventArgs eventArgs)
        {
            using (Log.Hub.TraceEntryExit(new TC(m_tcms, 1032, "RpcServer_ServerAcceptConnectionAsync", __FILE__), "RpcHubServer.RpcServer_ServerAcceptConnectionAsync"))
            {
                var nvc = eventArgs.Context.Request.Headers;

                string hostId = nvc[HostIdHeaderKey];
                // A missing host-id header rejects the connection with status 417 and does not
                // raise the accept event.
                if (hostId == null)
                {
                    eventArgs.Reject((int)HttpStatusCode.ExpectationFailed, "Missing required http header: \"X-RpcHub-HostId\".");

                    return;
                }

                // Only a host whose current connection has itself replaced an earlier one is
                // rate-limited here.
                if (m_connectionsByHostId.TryGetValue(hostId, out RpcHubConnection rpcHubConnection))
                {
                    if (rpcHubConnection.TryGetReplacedAt(out DateTime replacedAt))
                    {
                        // Example: with MinConnectionReplacedInterval at 5 s and a replacement 2 s
                        // ago, the request is rejected, after the optional
                        // ConnectionReplaceRejectDelay.
                        if (DateTime.UtcNow - replacedAt < m_options.MinConnectionReplacedInterval)
                        {
                            if (m_options.ConnectionReplaceRejectDelay > TimeSpan.Zero)
                                await Task.Delay(m_options.ConnectionReplaceRejectDelay).ConfigureAwait(continueOnCapturedContext: false);

                            // 417 means "can retry"
                            eventArgs.Reject((int)HttpStatusCode.ExpectationFailed, $"Connection with X-RpcHub-HostId: \"{hostId}\" was already replaced les than {m_options.MinConnectionReplacedInterval} ago.");

                            return;
                        }
                    }
                }

                bool isGatewayClient;

                // The gateway-client header is honoured only in gateway mode, and only when its
                // value equals "True", ignoring case.
                if (m_interGateway != null)
                {
                    string h = nvc[GatewayClientHeaderKey];

                    isGatewayClient = h != null && h.Equals(Boolean.TrueString, StringComparison.OrdinalIgnoreCase);
                }
                else
                {
                    isGatewayClient = false;
                }

                // A missing or unparsable header leaves connectSequence at 0.
                int.TryParse(nvc[ConnectSequenceHeaderKey], out int connectSequence);  //If header is missing, treat it like an old client: replace the existing connetion

                DateTime connectTime;

                // Expects the RFC 1123 ("R") format and treats it as UTC; anything else falls back
                // to the current UTC time below.
                if (DateTimeOffset.TryParseExact(nvc[ConnectTimeHeaderKey], "R", CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out DateTimeOffset connectTimeStr))
                {
                    connectTime = connectTimeStr.UtcDateTime;
                }
                else
                {
                    connectTime = DateTime.UtcNow;  //Treat it like an old client: replace the existing connetion
                }

                // When the version header is missing, version "1.0" is assumed.
                var rpcHubAcceptConnectionEventArgs = new RpcHubServerAcceptConnectionEventArgs(
                                                                eventArgs,
                                                                RpcHubVersionFromString(nvc[RpcHubVersionHeaderKey] ?? "1.0"),
                                                                hostId,
                                                                eventArgs.Context.Request.Url,
                                                                isGatewayClient,
                                                                connectSequence,
                                                                connectTime);

                await OnServerAcceptConnectionAsync(rpcHubAcceptConnectionEventArgs).ConfigureAwait(continueOnCapturedContext: false);

                // Accept data, carrying this server's version, host id, properties and app data,
                // is sent only if a handler accepted. Otherwise the RPC server's accept state is
                // left untouched here.
                if (rpcHubAcceptConnectionEventArgs.IsAccepted)
                {
                    RpcHubAcceptData accept = new RpcHubAcceptData
                    {
                        RpcHubVersion = RpcHubVersion.ToString(),
                        HostId = m_hostId,
                        ConnectionProperties = (Dictionary<string, object>)rpcHubAcceptConnectionEventArgs.ClientConnectionProperties,
                        Properties = (Dictionary<string, object>)rpcHubAcceptConnectionEventArgs.AcceptProperties,
                        AppData = rpcHubAcceptConnectionEventArgs.AcceptData
                    };

                    eventArgs.Accept(accept);
                }

                // Set whether or not the connection was accepted; RpcServer_ServerConnectingAsync
                // reads it back through the same cast.
                eventArgs.AcceptTag = rpcHubAcceptConnectionEventArgs;
            }
        }

        /// <summary>
        /// Wraps the new RPC connection in an RpcHubConnection and registers it by host id. Any
        /// existing connection for that host is replaced and disconnected in the background. The
        /// method then raises ServerConnectingAsync with the new revision.
        /// </summary>
        async Task RpcServer_ServerConnectingAsync(RpcServerConnectedEventArgs eventArgs)
        {
            using (Log.Hub.TraceEntryExit(new TC(m_tcms, 1127, "RpcServer_ServerConnectingAsync", __FILE__), "RpcHubServer.RpcServer_ServerConnectingAsync"))
            {
                try
                {
                    var rpcHubAcceptConnectionEventArgs = (RpcHubServerAcceptConnectionEventArgs)eventArgs.AcceptTag;

                    RpcHubConnection newRpcHubConnection = new RpcHubConnection(rpcHubAcceptConnectionEventArgs.RpcHubVersion, this, eventArgs.Connection, rpcHubAcceptConnectionEventArgs.HostId, rpcHubAcceptConnectionEventArgs.RequestUri, rpcHubAcceptConnectionEventArgs.ServerConnectionProperties, rpcHubAcceptConnectionEventArgs.ConnectSequence, rpcHubAcceptConnectionEventArgs.ConnectTime)
                    {
                        RemoteEndPointAddress = rpcHubAcceptConnectionEventArgs.Context.Request.RemoteEndPoint.Address.ToString()
                    };

                    Log.Hub.TraceInformation(new TC(m_tcms, 1151, "RpcServer_ServerConnectingAsync", __FILE__), "RpcHubServer.RpcServer_ServerConnectingAsync - [{0}]", newRpcHubConnection);

                    long currentConnectionsRevision;

                    string replacedConnectionId = null;

                    // This uses m_connectionsByHostId as the lock, not ThisLock; the disconnect
                    // and restart handlers take the same lock before changing the dictionary or
                    // the snapshot.
                    lock (m_connectionsByHostId)
                    {
                        // A connection that closed before registration is refused here. Because
                        // the exception is rethrown, the base connecting step is not reached.
                        if (eventArgs.Connection.IsClosedOrClosing)
                            throw new InvalidOperationException("The incoming connection has already closed. HostId=" + newRpcHubConnection.HostId + ", ConnectionId=" + newRpcHubConnection.ConnectionId);

                        // Tag is set before the connection is published in the dictionary, so the
                        // disconnected handler can always find its hub wrapper.
                        eventArgs.Connection.Tag = newRpcHubConnection;

                        bool isIncomingConnectionTheNewestOne = true;

                        var existingRpcHubConnectionFound = m_connectionsByHostId.TryGetValue(newRpcHubConnection.HostId, out RpcHubConnection existingRpcHubConnection);

                        if (existingRpcHubConnectionFound)
                        {
                            // Only gateway clients are compared by connect sequence and time; any
                            // other reconnect from the same host always wins.
                            if (newRpcHubConnection.IsGatewayClient)
                            {
                                isIncomingConnectionTheNewestOne = IncomingConnectionIsNewer(newRpcHubConnection.HostId, existingRpcHubConnection.ConnectSequence, existingRpcHubConnection.ConnectTime, newRpcHubConnection.ConnectSequence, newRpcHubConnection.ConnectTime);
                            }
                        }

                        if (existingRpcHubConnectionFound)
                        {
                            if (!isIncomingConnectionTheNewestOne)
                                throw new InvalidOperationException("The incoming connection is not the latest connection. HostId=" + newRpcHubConnection.HostId + ", ConnectionId=" + newRpcHubConnection.ConnectionId);

                            // Removing, rebuilding the snapshot and bumping the revision, then
                            // doing the same again for the add below, means a replacement advances
                            // the revision by two. Example: from 10, the old connection is marked
                            // replaced at 11 and the new one reports 12.
                            m_connectionsByHostId.TryRemove(newRpcHubConnection.HostId, out RpcHubConnection _);
                            Interlocked.Exchange(ref m_connections, m_connectionsByHostId.Select(i => i.Value).ToArray());
                            currentConnectionsRevision = ++m_connectionsRevision;

                            existingRpcHubConnection.MarkAsReplaced(newRpcHubConnection.ConnectionId, currentConnectionsRevision);

                            replacedConnectionId = existingRpcHubConnection.ConnectionId;

                            Log.Hub.TraceWarning(new TC(m_tcms, 1199, "RpcServer_ServerConnectingAsync", __FILE__), "RpcHubServer.RpcServer_ServerConnectingAsync - Existing connection found for HostId \"{0}\": [ConnectionId=\"{1}\"] being replaced by: [ConnectionId=\"{2}\"]", newRpcHubConnection.HostId, replacedConnectionId, newRpcHubConnection.ConnectionId);


                            // The old connection is closed off the lock with LocalClose and the
                            // configured send timeout. Its own disconnected callback then sees
                            // that it was replaced and leaves the dictionary alone.
                            Task.Run(() => existingRpcHubConnection.Connection.DisconnectAsync(DisconnectedReason.LocalClose, m_options.SendTimeout).ContinueWith(task =>
                            {
                                try
                                {
                                    task.Wait();
                                }
                                catch (Exception ex)
                                {
                                    if (!IsDisposed)
                                        Log.Hub.TraceError(new TC(m_tcms, 1215, "RpcServer_ServerConnectingAsync", __FILE__), "RpcHubServer.RpcServer_ServerConnectingAsync - Error attempting to disconnect [{0}]:" + Environment.NewLine + "{1}", existingRpcHubConnection, ex);
                                }
                            }, TaskScheduler.Default));
                        }

                        m_connectionsByHostId.TryAdd(newRpcHubConnection.HostId, newRpcHubConnection);
                        // The snapshot array is rebuilt from the dictionary values and swapped in
                        // whole, so readers of m_connections never see a half-updated array.
                        Interlocked.Exchange(ref m_connections, m_connectionsByHostId.Select(i => i.Value).ToArray());
                        currentConnectionsRevision = ++m_connectionsRevision;
                    }

                    var myEventArgs = new RpcHubServerConnectedEventArgs(newRpcHubConnection, rpcHubAcceptConnectionEventArgs, currentConnectionsRevision, replacedConnectionId);

                    // AcceptTag is overwritten with the connected args, which
                    // RpcServer_ServerConnectedAsync casts back.
                    eventArgs.AcceptTag = myEventArgs;

                    await OnServerConnectingAsync(myEventArgs).ConfigureAwait(continueOnCapturedContext: false);
                }
                catch (Exception ex)
                {
                    if (!IsDisposed)
                        Log.Hub.TraceError(new TC(m_tcms, 1247, "RpcServer_ServerConnectingAsync", __FILE__), "RpcHubServer.RpcServer_ServerConnectingAsync - Error: {0}", ex);

                    // Rethrown so the RPC server treats the connection as failed.
                    throw;
                }
            }
        }

        /// <summary>
        /// Raises ServerConnectedAsync. In gateway mode, a new gateway client is also announced to
        /// peers and counted in the first rebalance group whose predicate matches it.
        /// </summary>
        async Task RpcServer_ServerConnectedAsync(RpcServerConnectedEventArgs eventArgs)
        {
            using (Log.Hub.TraceEntryExit(new TC(m_tcms, 1260, "RpcServer_ServerConnectedAsync", __FILE__), "RpcHubServer.RpcServer_ServerConnectedAsync"))
            {
                try
                {
                    var rpcHubServerConnectedEventArgs = (RpcHubServerConnectedEventArgs)eventArgs.AcceptTag;

                    await OnServerConnectedAsync(rpcHubServerConnectedEventArgs).ConfigureAwait(continueOnCapturedContext: false);

                    if (m_interGateway != null && rpcHubServerConnectedEventArgs.Connection.IsGatewayClient)
                    {
                        //Note: Advertise to existing clients and peer servers

                        m_interGateway.SendUpdatesForNewGatewayClient(rpcHubServerConnectedEventArgs.Connection, rpcHubServerConnectedEventArgs.ConnectionsRevision);


                        if (m_options.RebalanceGroups != null)
                        {
                            foreach (var group in m_options.RebalanceGroups)
                            {
                                Log.Hub.TraceVerbose(new TC(m_tcms, 1277, "RpcServer_ServerConnectedAsync", __FILE__), "RpcHubServer.RpcServer_ServerConnectedAsync - Connector Version = {0}", RpcHubConnection.FromRpc(eventArgs.Connection).RpcHubVersion);

                                if (group.Value(rpcHubServerConnectedEventArgs.Connection))
                                {
                                    // A group's count starts at 1 on its first client and is
                                    // incremented afterwards.
                                    m_interGateway.m_connectedClientsByGroup.AddOrUpdate(group.Key, 1, (key, count) => count + 1);

                                    Log.Hub.TraceWarning(new TC(m_tcms, 1282, "RpcServer_ServerConnectedAsync", __FILE__), "RpcHubServer.RpcServer_ServerConnectedAsync - m_interGateway.m_connectedClientsByGroup[group.Key] = {0}",
                                        m_interGateway.m_connectedClientsByGroup[group.Key]);
                                    break;  //Note: Assuming RebalanceGroups can't overlap
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    if (!IsDisposed)
                        Log.Hub.TraceError(new TC(m_tcms, 1294, "RpcServer_ServerConnectedAsync", __FILE__), "RpcHubServer.RpcServer_ServerConnectedAsync - Error: {0}", ex);

                    throw;
                }
            }
        }

        /// <summary>
        /// Removes the hub connection from the dictionary unless it was replaced, raises
        /// ServerDisconnectedAsync, and in gateway mode tells peers the client is gone and
        /// decrements its group count. Errors are logged and not rethrown.
        /// </summary>
        async Task RpcServer_ServerDisconnectedAsync(RpcServerDisconnectedEventArgs eventArgs)
        {
            using (Log.Hub.TraceEntryExit(new TC(m_tcms, 1304, "RpcServer_ServerDisconnectedAsync", __FILE__), "RpcHubServer.RpcServer_ServerDisconnectedAsync"))
            {
                try
                {
                    var rpcHubConnection = (RpcHubConnection)eventArgs.Connection.Tag;

                    long currentConnectionsRevision;

                    lock (m_connectionsByHostId)
                    {
                        if (rpcHubConnection == null)
                        {
                            // This HubClient was never fully connected
                            return;
                        }

                        // A replaced connection is left alone, because its host id now maps to the
                        // newer connection.
                        if (rpcHubConnection.GetReplacedBy() == null)
                        {
                            // This was not the result of replacing this HubClients connection with a newer one; i.e. Stop and remove it from the dictionary

                            if (m_connectionsByHostId.TryGetValue(rpcHubConnection.HostId, out RpcHubConnection existingRpcHubConnection))
                            {
                                // The entry is removed only if it is this exact object, so a late
                                // disconnect of an older connection can't evict a newer one.
                                if (ReferenceEquals(existingRpcHubConnection, rpcHubConnection))
                                {
                                    m_connectionsByHostId.TryRemove(rpcHubConnection.HostId, out _);
                                    Interlocked.Exchange(ref m_connections, m_connectionsByHostId.Select(i => i.Value).ToArray());
                                    currentConnectionsRevision = ++m_connectionsRevision;
                                }
                                else
                                {
                                    // No new revision is issued in this case; the revision stored
                                    // on the connection is reported instead.
                                    currentConnectionsRevision = rpcHubConnection.GetConnectionsRevision();

                                    Log.Hub.TraceWarning(new TC(m_tcms, 1329, "RpcServer_ServerDisconnectedAsync", __FILE__) { { "*Event" }, { "Guid", "45DBFF1A-32E7-4919-93BB-E4BA14E1D56A" } }, "RpcHubClient.RpcServer_ServerDisconnectedAsync - UNEXPECTED: disconnected connection: [{0}]\nis not the same as existing connection: [{1}]", rpcHubConnection, existingRpcHubConnection);
                                }
                            }
                            else
                            {
                                currentConnectionsRevision = rpcHubConnection.GetConnectionsRevision();

                                Log.Hub.TraceWarning(new TC(m_tcms, 1343, "RpcServer_ServerDisconnectedAsync", __FILE__) { { "*Event" }, { "Guid", "45DBFF1A-32E7-4919-93BB-E4BA14E1D56A" } }, "RpcHubClient.RpcServer_ServerDisconnectedAsync - UNEXPECTED: Failed to lookup disconnected connection: [{0}]", rpcHubConnection);
                            }
                        }
                        else
                        {
                            // Connection replaced
                            currentConnectionsRevision = rpcHubConnection.GetConnectionsRevision();
                        }
                    }

                    Log.Hub.TraceInformation(new TC(m_tcms, 1358, "RpcServer_ServerDisconnectedAsync", __FILE__), "RpcHubServer.RpcServer_ServerDisconnectedAsync - [{0}] ConnectionsRevision={1}{2}", rpcHubConnection, currentConnectionsRevision, eventArgs.ExceptionCaught != null ? " caused by: " + Environment.NewLine + eventArgs.ExceptionCaught.GetBaseException().Message : string.Empty);

                    var myEventArgs = new RpcHubServerDisconnectedEventArgs(rpcHubConnection, currentConnectionsRevision, eventArgs.ExceptionCaught);

                    // The event fires after the lock is released, with the revision chosen above.
                    await OnServerDisconnectedAsync(myEventArgs).ConfigureAwait(continueOnCapturedContext: false);

                    // Note that this branch also runs for a gateway client that was replaced, so
                    // peers are told its old connection id was removed.
                    if (m_interGateway != null && rpcHubConnection.IsGatewayClient)
                    {
                        //Note: Advertise to existing clients and peer servers

                        RpcInterGatewayUpdateConnectionsRequest notifiedRemoved = new RpcInterGatewayUpdateConnectionsRequest
                        {
                            Revision = currentConnectionsRevision,
                            Removed = new[]
                            {
                                new RpcInterGatewayVirtualConnectionInfo(rpcHubConnection.HostId, eventArgs.Connection.ConnectionId, rpcHubConnection.RpcHubVersion.ToString(), rpcHubConnection.ConnectSequence, rpcHubConnection.ConnectTime)
                            }
                        };

                        // The removal notice goes to every inter-gateway peer connection, carrying
                        // the disconnected RPC connection's id.
                        m_interGateway.ForEachConnectionOneWay(peerConnection =>
                        {
                            Log.Hub.TraceVerbose(new TC(m_tcms, 1377, "RpcServer_ServerDisconnectedAsync", __FILE__), "RpcHubServer.RpcServer_ServerDisconnectedAsync - Updating peer: [{0}] with Removed: [{1}], ConnectionsRevision={2}", peerConnection, rpcHubConnection, currentConnectionsRevision);

                            peerConnection.GetChannel<IRpcInterGateway>(RpcInterGatewayServiceId).UpdateConnectionsOneWay(notifiedRemoved);
                        });

                        if (m_options.RebalanceGroups != null)
                        {
                            foreach (var group in m_options.RebalanceGroups)
                            {
                                Log.Hub.TraceVerbose(new TC(m_tcms, 1390, "RpcServer_ServerDisconnectedAsync", __FILE__), "RpcHubServer.RpcServer_ServerDisconnectedAsync - Connector Version = {0}", RpcHubConnection.FromRpc(eventArgs.Connection).RpcHubVersion);

                                if (group.Value(rpcHubConnection))
                                {
                                    // If the group has no entry yet, it is created as 0; otherwise
                                    // the count is decremented.
                                    m_interGateway.m_connectedClientsByGroup.AddOrUpdate(group.Key, 0, (key, count) => count - 1);

                                    Log.Hub.TraceWarning(new TC(m_tcms, 1395, "RpcServer_ServerDisconnectedAsync", __FILE__), "RpcHubServer.RpcServer_ServerDisconnectedAsync - m_interGateway.m_connectedClientsByGroup[group.Key] = {0}",
                                        m_interGateway.m_connectedClientsByGroup[group.Key]);
                                    break;  //Note: Assuming RebalanceGroups can't overlap
                                }
                            }
                        }
                    }


                }
                catch (Exception ex)
                {
                    if (!IsDisposed)
                        Log.Hub.TraceError(new TC(m_tcms, 1407, "RpcServer_ServerDisconnectedAsync", __FILE__), "RpcHubServer.RpcServer_ServerDisconnectedAsync - Error: {0}", ex);
                }
            }
        }

        /// <summary>
        /// Subscribed only for non-gateway servers. After an RPC server restart it empties the
        /// host-id dictionary and installs an empty snapshot; the revision counter is not changed.
        /// </summary>
        Task RpcServer_RestartedAsync(EventArgs e)
        {
            using (Log.Hub.TraceEntryExit(new TC(m_tcms, 1416, "RpcServer_RestartedAsync", __FILE__), "RpcHubServer.RpcServer_RestartedAsync"))
            {
                if (!IsGatewayServer)
                {
                    // Takes the same lock as the connecting and disconnected handlers, so the
                    // clear can't interleave with a registration.
                    lock (m_connectionsByHostId)
                    {
                        m_connectionsByHostId.Clear();

                        Interlocked.Exchange(ref m_connections, Array.Empty<RpcHubConnection>());
                    }
                }

                return Task.CompletedTask;
            }
        }
    }
}
