/*
 * Runs the server side of an RPC hub over WebSockets. It starts an inner RpcServer at the
 * configured URL and vets each upgrade request by its host-ID header. It keeps a registry of live
 * connections keyed by host ID, together with an array snapshot and a revision counter. Lifecycle
 * callbacks from the inner server (InternalRpcServer, or GatewayRpcServer when an inter-gateway is
 * supplied) flow into the private RpcServer_* handlers, which update the registry and then raise
 * the public async events through the On*Async methods. Per-connection targets handle heartbeats,
 * property exchange and raw bytes, and in gateway mode the hub relays connection added or removed
 * updates between local gateway clients and inter-gateway peers. StartServerAsync must run first,
 * because the other operations read the options and inner server it sets.
 */
using System;
using System.Linq;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Configuration.Install;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Net.WebSockets;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.ConstrainedExecution;
using System.Runtime.Versioning;
using System.Security;
using System.Security.Permissions;
using System.Threading;
using System.Threading.Tasks;

using Obrotro.Networking.WebSocket.Core;
using Obrotro.Networking.WebSocket.Rpc;
using Obrotro.Networking.WebSocket.Tracing;

namespace Obrotro.Networking.WebSocket.Hub
{
    /// <summary>
    /// Hub server built on RpcHubClient. It reuses the base registry (m_connectionsByHostId,
    /// m_connections, m_connectionsRevision) and ThisLock, and supplies its own inner RpcServer as
    /// Owner. Every registry write in this class happens under lock(m_connectionsByHostId), while
    /// readers such as RefreshServersListAsync, DisconnectSequentiallyAsync and
    /// CheckConnectionAsync take the m_connections array without locking.
    /// </summary>
    [SuppressMessage("Microsoft.Maintainability", "CA1506:AvoidExcessiveClassCoupling")]
    public class RpcHubServer : RpcHubClient
    {
        /// <summary>
        /// Inner WebSocket RPC server created in StartServerAsync. It is null before start and
        /// after Dispose, which swaps it out atomically. Its Tag points back at this hub so the
        /// per-connection targets can find their owner.
        /// </summary>
        internal RpcServer m_rpcServer;
        /// <summary>
        /// Assigned only through the Options property, which also hands the value to the base
        /// class. Start, stagger, replace-throttle and send-timeout logic all read it, so those
        /// paths require StartServerAsync to have run.
        /// </summary>
        private RpcHubServerOptions m_options;
        /// <summary>
        /// Non-null only in gateway mode: set in StartServerAsync when an inter-gateway is passed,
        /// and cleared in Dispose. Its presence selects GatewayRpcServer, enables the
        /// gateway-client header check, and triggers peer updates on connect and disconnect.
        /// </summary>
        internal RpcHubInterGateway m_interGateway;

        /// <summary>
        /// Raised when a new unaccepted client wants to join this server's RpcHub.
        /// </summary>
        /// <remarks>
        /// The client's HostID comes from the HTTP header X-RpcHub-HostId.
        /// At this point in time, no connection has been accepted or even established.
        /// To make connection acceptance decisions, use these event arg properties:
        ///    RpcHubServerAcceptConnectionEventArgs.HostId,
        ///    RpcHubServerAcceptConnectionEventArgs.AcceptProperties, and
        ///    RpcHubServerAcceptConnectionEventArgs.IsAccepted.
        /// </remarks>
        [SuppressMessage("Microsoft.Naming", "CA1710:IdentifiersShouldHaveCorrectSuffix")]
        [SuppressMessage("Microsoft.Design", "CA1009:DeclareEventHandlersCorrectly")]
        public event AsyncEventHandler<RpcHubServerAcceptConnectionEventArgs> ServerAcceptConnectionAsync;

        /// <summary>
        /// Raised when a new WebSocket has been upgraded for an accepted connection.
        /// </summary>
        /// <remarks>
        /// Clients can access information about the connection that is in process by accessing RpcHubServerConnectedEventArgs.AcceptEventArgs.
        /// </remarks>
        [SuppressMessage("Microsoft.Naming", "CA1710:IdentifiersShouldHaveCorrectSuffix")]
        [SuppressMessage("Microsoft.Design", "CA1009:DeclareEventHandlersCorrectly")]
        public event AsyncEventHandler<RpcHubServerConnectedEventArgs> ServerConnectingAsync;

        /// <summary>
        /// Raised when a new WebSocket connection has been fully established.
        /// </summary>
        /// <remarks>
        /// Clients can access information about the connection that just established by accessing RpcHubServerConnectedEventArgs.AcceptEventArgs.
        /// </remarks>
        [SuppressMessage("Microsoft.Naming", "CA1710:IdentifiersShouldHaveCorrectSuffix")]
        [SuppressMessage("Microsoft.Design", "CA1009:DeclareEventHandlersCorrectly")]
        public event AsyncEventHandler<RpcHubServerConnectedEventArgs> ServerConnectedAsync;

        /// <summary>
        /// Raised when a WebSocket connection has been disconnected.
        /// </summary>
        [SuppressMessage("Microsoft.Naming", "CA1710:IdentifiersShouldHaveCorrectSuffix")]
        [SuppressMessage("Microsoft.Design", "CA1009:DeclareEventHandlersCorrectly")]
        public event AsyncEventHandler<RpcHubServerDisconnectedEventArgs> ServerDisconnectedAsync;

        /// <summary>
        /// Raised when properties are received.
        /// </summary>
        /// <remarks>
        /// Handlers can access the originating connection, the received properties and the scenario of the operation.
        /// Handlers may set the RpcHubServerPropertiesReceivedEventArgs.Response property with dynamic properties that will be returned to the originator.
        /// </remarks>
        [SuppressMessage("Microsoft.Naming", "CA1710:IdentifiersShouldHaveCorrectSuffix")]
        [SuppressMessage("Microsoft.Design", "CA1009:DeclareEventHandlersCorrectly")]
        public event AsyncEventHandler<RpcHubServerPropertiesReceivedEventArgs> ServerPropertiesReceivedAsync;

        /// <summary>
        /// Raised on behalf of remote clients when they query the servers list.
        /// </summary>
        [SuppressMessage("Microsoft.Naming", "CA1710:IdentifiersShouldHaveCorrectSuffix")]
        [SuppressMessage("Microsoft.Design", "CA1009:DeclareEventHandlersCorrectly")]
        public event AsyncEventHandler<RpcHubQueryServersListEventArgs> QueryServersListAsync;

        /// <summary>
        /// True while an inter-gateway is attached. Both the RestartedAsync subscription and
        /// RpcServer_RestartedAsync skip gateway servers, so a restart of the inner server leaves a
        /// gateway server's registry intact.
        /// </summary>
        public bool IsGatewayServer
        {
            get { return m_interGateway != null; }
        }

        public RpcHubInterGateway InterGateway
        {
            get { return m_interGateway; }
        }

        /// <summary>
        /// Returns the instance for instanceName through the base GetInstance, passing a factory
        /// that builds an RpcHubServer with that name. The constructor is protected, so code
        /// outside the class hierarchy obtains a server through this method.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static RpcHubServer GetServerInstance(string instanceName = "")
        {
            return GetInstance(instanceName, () => new RpcHubServer(instanceName));
        }

        /// <summary>
        /// Registers the fixed hub services before any start. These are a proxy for calling the hub
        /// client service on each connection, the hub server service whose RpcHubServerTarget holds
        /// one connection, and a bytes service routed to RpcHubBytesTarget. Gateway services are
        /// added later, only if StartServerAsync receives an inter-gateway.
        /// </summary>
        protected RpcHubServer(string instanceName)
            : base(instanceName)
        {
            using (Log.Hub.TraceEntryExit())
            {
                AddProxies(new[] { new RpcProxy<IRpcHubClient>() { m_serviceId = RpcHubClientServiceId } });
                AddServices(new[] { new RpcService<IRpcHubServer, RpcHubServerTarget>() { m_serviceId = RpcHubServerServiceId } });
                m_rpcOptions.BytesService = new RpcBytesService<RpcHubBytesTarget>();
            }
        }

        /// <summary>
        /// Starts a plain, non-gateway hub server by passing null for the inter-gateway, its URI
        /// source and its options.
        /// </summary>
        public Task StartServerAsync(string hostId, RpcHubServerOptions options)
        {
            return StartServerAsync(hostId, options, null, null, null);
        }

        /// <summary>
        /// Startup runs in this order: validate arguments, record host ID and options under
        /// ThisLock, create the inner server, listen on the normalized URL, and only then, in
        /// gateway mode, start the inter-gateway and wire GatewayRpcServer to its connection maps.
        /// It throws ArgumentNullException for a null hostId or options.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1006:DoNotNestGenericTypesInMemberSignatures")]
        public virtual async Task StartServerAsync
        (
            string hostId,
            RpcHubServerOptions options,
            RpcHubInterGateway interGateway,
            RpcHubGetUrisToConnectTo getInterGatewayUris,
            RpcHubInterGatewayOptions interGatewayOptions
        )
        {
            using (Log.Hub.TraceEntryExit())
            {
                if (hostId == null)
                {
                    throw new ArgumentNullException("hostId");
                }

                if (options == null)
                {
                    throw new ArgumentNullException("options");
                }

                // A repeat call passes these checks only with the same host ID string and the very
                // same options instance. Options are compared by reference, so an equal but
                // separate copy still throws InvalidOperationException.
                lock (ThisLock)
                {
                    if (HostId != null && HostId != hostId)
                    {
                        throw new InvalidOperationException("Already started.");
                    }

                    HostId = hostId;

                    if (Options != null && (object)Options != (object)options)
                    {
                        throw new InvalidOperationException("Already started.");
                    }

                    Options = options;

                    // m_interGateway must be set here, before CreateInternalRpcServer runs below,
                    // because that factory picks GatewayRpcServer only when the field is non-null.
                    // The gateway client proxy added here is what HandleInterGatewayNotFound and
                    // the multicast methods call through.
                    if (interGateway != null)
                    {
                        AddServices(new[] { new RpcService<IRpcGatewayServer>(RpcHubServerServiceId) { m_serviceId = RpcGatewayServerServiceId } });
                        AddProxies(new[] { new RpcProxy<IRpcGatewayClient>() { m_serviceId = RpcGatewayClientServiceId } });
                        m_interGateway = interGateway;
                    }
                }

                // 1. Create the RpcServer
                m_rpcServer = CreateInternalRpcServer();
                // m_options is the value just stored via the Options property. The Tag set next is
                // what RpcHubServerTarget and RpcHubBytesTarget cast back to RpcHubServer from
                // Connection.Owner.Tag.
                m_rpcServer.SendTimeout = m_options.SendTimeout;
                m_rpcServer.Tag = this;

                // 2. Start WebSocket server

                string url = m_options.Url;
                if (!url.EndsWith("/", StringComparison.Ordinal))
                {
                    url = url + "/";
                }

                Log.Hub.TraceInformation("Url=\"{0}\"", url);

                // Only a non-gateway server subscribes to inner-server restarts, which clear its
                // registry; the handler checks IsGatewayServer again itself.
                if (!IsGatewayServer)
                {
                    m_rpcServer.RestartedAsync += new AsyncEventHandler<EventArgs>(RpcServer_RestartedAsync);
                }

                // BeforeStartAsync runs after the inner server exists but before it is told to
                // listen.
                await BeforeStartAsync().ConfigureAwait(false);
                await m_rpcServer.StartServerAsync(new[] { url }).ConfigureAwait(false);

                // Gateway mode forces BytesEnabled on the caller's own options object and logs a
                // warning. It then starts the inter-gateway and, after that, calls Init, which
                // reads the inter-gateway's client and server connection maps. The cast relies on
                // the base CreateInternalRpcServer returning a GatewayRpcServer whenever
                // m_interGateway is set.
                if (m_interGateway != null)
                {
                    if (!options.BytesEnabled)
                    {
                        options.BytesEnabled = true;
                        Log.Hub.TraceWarning("Coerced BytesEnabled = True because it's for Gateway client functionality.");
                    }

                    await m_interGateway.StartInterGatewayAsync(this, hostId, getInterGatewayUris, interGatewayOptions).ConfigureAwait(false);
                    ((GatewayRpcServer)m_rpcServer).Init();
                }
            }
        }

        /// <summary>
        /// Uses the configured SequentialDisconnectInterval as the stagger between calls.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1006:DoNotNestGenericTypesInMemberSignatures")]
        public Task<IDictionary<RpcHubConnection, Object>> RefreshServersListAsync(Int64 newRevisionNumber)
        {
            return RefreshServersListAsync(newRevisionNumber, m_options.SequentialDisconnectInterval);
        }

        /// <summary>
        /// Asks every direct client (neither virtual nor a gateway client) to refresh its servers
        /// list, with up to ProcessorCount × 8 calls in flight. The result maps each connection
        /// either to its reported current revision (a boxed Int64) or to the exception its call
        /// threw, so one failing client never fails the batch. Example: 4 processors allow 32
        /// concurrent calls, and with a 100 ms stagger the k-th call to start carries Delay = k ×
        /// 100 ms.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1006:DoNotNestGenericTypesInMemberSignatures")]
        public async Task<IDictionary<RpcHubConnection, Object>> RefreshServersListAsync(Int64 newRevisionNumber, TimeSpan staggerInterval)
        {
            // A zero or negative interval is clamped to zero, which gives every call a Delay of
            // zero.
            if (staggerInterval <= TimeSpan.Zero) { staggerInterval = TimeSpan.Zero; } // For CA2208
            using (Log.Hub.TraceEntryExit())
            {
                RpcHubRefreshServersListRequest request = new RpcHubRefreshServersListRequest();
                request.NewRevisionNumber = newRevisionNumber;
                ConcurrentDictionary<RpcHubConnection, Object> results = new ConcurrentDictionary<RpcHubConnection, Object>();
                // delay accumulates across all tasks through Interlocked.Add. Each call therefore
                // gets a distinct, growing offset in the order tasks pass the semaphore, not in
                // connection order.
                int delay = 0;
                int interval = (int)staggerInterval.TotalMilliseconds;
                // The semaphore bounds concurrency. It is disposed only after WhenAll completes,
                // and every task releases it in finally before finishing.
                using (SemaphoreSlim semaphore = new SemaphoreSlim(Environment.ProcessorCount * 8))
                {
                    await Task.WhenAll
                    (
                        m_connections
                            .Where(item => !item.IsVirtual && !item.IsGatewayClient)
                            .Select<RpcHubConnection, Task>
                            (
                                async rpcHubConnection =>
                                {
                                    await semaphore.WaitAsync().ConfigureAwait(false);
                                    try
                                    {
                                        try
                                        {
                                            request.Delay = TimeSpan.FromMilliseconds(Interlocked.Add(ref delay, interval));
                                            Int64 currentRevisionNumber = 0;
                                            Log.Hub.TraceInformation("[HostId=\"{0}\", ConnectionId=\"{1}\"] Sending...", rpcHubConnection.HostId, rpcHubConnection.ConnectionId);
                                            using (Log.Hub.TracePerformance(t => string.Format("[HostId=\"{0}\", ConnectionId=\"{1}\", CurrentRevisionNumber={2}] Took: {3}", rpcHubConnection.HostId, rpcHubConnection.ConnectionId, currentRevisionNumber, ((Stopwatch)t).Elapsed)))
                                            {
                                                RpcHubRefreshServersListReply c = await rpcHubConnection.Connection.GetProxy<IRpcHubClient>(RpcHubServer.RpcHubClientServiceId).RefreshServersListAsync(request).ConfigureAwait(false);
                                                currentRevisionNumber = c.CurrentRevisionNumber;
                                                results.TryAdd(rpcHubConnection, currentRevisionNumber);
                                            }
                                        }
                                        catch (Exception e)
                                        {
                                            // The exception becomes that connection's result. It
                                            // is logged only while the hub is not disposed, so
                                            // shutdown does not flood the error log.
                                            results.TryAdd(rpcHubConnection, e);
                                            if (!this.IsDisposed)
                                            {
                                                Log.Hub.TraceError("[HostId=\"{0}\", ConnectionId=\"{1}\"] Error: {2}", rpcHubConnection.HostId, rpcHubConnection.ConnectionId, e);
                                            }
                                        }
                                    }
                                    finally
                                    {
                                        // Release sits in the outer finally, so the slot is
                                        // returned even if recording or logging a failure throws.
                                        semaphore.Release();
                                    }
                                }
                            )
                    ).ConfigureAwait(false);
                }
                // The task completes only after every selected connection has replied or failed.
                return results;
            }
        }

        /// <summary>
        /// Disconnects direct clients one at a time, skipping gateway clients and virtual
        /// connections, with the configured interval before each disconnect.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1006:DoNotNestGenericTypesInMemberSignatures")]
        public Task<IDictionary<RpcHubConnection, Object>> DisconnectNonGatewayClientsAsync()
        {
            return DisconnectSequentiallyAsync(item => !item.IsGatewayClient && !item.IsVirtual, m_options.SequentialDisconnectInterval);
        }

        [SuppressMessage("Microsoft.Design", "CA1006:DoNotNestGenericTypesInMemberSignatures")]
        public Task<IDictionary<RpcHubConnection, Object>> DisconnectNonGatewayClientsAsync(TimeSpan staggerInterval)
        {
            return DisconnectSequentiallyAsync(item => !item.IsGatewayClient && !item.IsVirtual, staggerInterval);
        }

        /// <summary>
        /// The filter here is IsGatewayClient alone.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1006:DoNotNestGenericTypesInMemberSignatures")]
        public Task<IDictionary<RpcHubConnection, Object>> DisconnectGatewayClientsAsync()
        {
            return DisconnectSequentiallyAsync(item => item.IsGatewayClient, m_options.SequentialDisconnectInterval);
        }

        [SuppressMessage("Microsoft.Design", "CA1006:DoNotNestGenericTypesInMemberSignatures")]
        public Task<IDictionary<RpcHubConnection, Object>> DisconnectGatewayClientsAsync(TimeSpan staggerInterval)
        {
            return DisconnectSequentiallyAsync(item => item.IsGatewayClient, staggerInterval);
        }

        /// <summary>
        /// Disconnects each matching connection in the m_connections snapshot taken when the loop
        /// starts, strictly one after another; connections that arrive later are not touched. It
        /// waits staggerInterval before each disconnect, including the first. Example: three
        /// matches with a 2 s interval begin disconnecting at about 2 s, 4 s and 6 s, plus the time
        /// each DisconnectAsync takes.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1006:DoNotNestGenericTypesInMemberSignatures")]
        public async Task<IDictionary<RpcHubConnection, Object>> DisconnectSequentiallyAsync(Func<RpcHubConnection, Boolean> predicate, TimeSpan staggerInterval)
        {
            if (staggerInterval <= TimeSpan.Zero) { staggerInterval = TimeSpan.Zero; } // For CA2208
            using (Log.Hub.TraceEntryExit())
            {
                ConcurrentDictionary<RpcHubConnection, Object> results = new ConcurrentDictionary<RpcHubConnection, Object>();
                // Run in sequence.
                foreach (RpcHubConnection rpcHubConnection in m_connections.Where(predicate))
                {
                    try
                    {
                        // Task.Delay(TimeSpan.Zero) completes at once, so a zero interval
                        // disconnects back to back.
                        await Task.Delay(staggerInterval).ConfigureAwait(false);
                        Log.Hub.TraceInformation("[HostId=\"{0}\", ConnectionId=\"{1}\"] Disconnecting...", rpcHubConnection.HostId, rpcHubConnection.ConnectionId);
                        await rpcHubConnection.Connection.DisconnectAsync().ConfigureAwait(false);
                        // null marks success, so callers must test a value for Exception rather
                        // than for null.
                        results.TryAdd(rpcHubConnection, null);
                    }
                    catch (Exception e)
                    {
                        results.TryAdd(rpcHubConnection, e);
                        if (!this.IsDisposed)
                        {
                            Log.Hub.TraceError("[HostId=\"{0}\", ConnectionId=\"{1}\"] Error: {2}", rpcHubConnection.HostId, rpcHubConnection.ConnectionId, e);
                        }
                    }
                }
                return results;
            }
        }
        #region On(***)Async handlers

        /// <summary>
        /// Raises ServerAcceptConnectionAsync. A throwing handler is logged and swallowed, so the
        /// accept decision uses whatever IsAccepted value handlers set before the failure.
        /// </summary>
        protected virtual async Task OnServerAcceptConnectionAsync(RpcHubServerAcceptConnectionEventArgs eventArgs)
        {
            using (Log.Hub.TraceEntryExit())
            {
                // The delegate is copied to a local so a concurrent unsubscribe cannot null it
                // between the check and the invoke.
                var asyncEventHandler = ServerAcceptConnectionAsync;
                if (asyncEventHandler != null)
                {
                    try
                    {
                        await asyncEventHandler.InvokeAsync(eventArgs).ConfigureAwait(false);
                    }
                    catch (Exception e)
                    {
                        if (!this.IsDisposed)
                        {
                            Log.Hub.TraceError("Error: {0}", e);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Raised after the connection is registered and before the inner server's own connecting
        /// step. Handler errors are logged, not rethrown.
        /// </summary>
        protected virtual async Task OnServerConnectingAsync(RpcHubServerConnectedEventArgs eventArgs)
        {
            using (Log.Hub.TraceEntryExit())
            {
                var asyncEventHandler = ServerConnectingAsync;
                if (asyncEventHandler != null)
                {
                    try
                    {
                        await asyncEventHandler.InvokeAsync(eventArgs).ConfigureAwait(false);
                    }
                    catch (Exception e)
                    {
                        if (!this.IsDisposed)
                        {
                            Log.Hub.TraceError("Error: {0}", e);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Logs every connection on one verbose line when there are at most 100, otherwise only the
        /// count, and then raises ServerConnectedAsync with errors logged and swallowed. Example:
        /// 150 connections print "150 Connection(s): { . . . }", since the doubled braces in the
        /// format string are escapes.
        /// </summary>
        protected virtual async Task OnServerConnectedAsync(RpcHubServerConnectedEventArgs eventArgs)
        {
            using (Log.Hub.TraceEntryExit())
            {
                if (Connections.Count <= 100)
                {
                    Log.Hub.TraceVerbose("{0} Connection(s): {1}", Connections.Count, Connections.Count > 0 ? "\n{\n   " + String.Join(",\n   ", from c in Connections select "[" + c.Value.ToString() + "]") + "\n}" : "{ }");
                }
                else
                {
                    Log.Hub.TraceVerbose("{0} Connection(s): {{ . . . }}", Connections.Count);
                }
                var asyncEventHandler = ServerConnectedAsync;
                if (asyncEventHandler != null)
                {
                    try
                    {
                        await asyncEventHandler.InvokeAsync(eventArgs).ConfigureAwait(false);
                    }
                    catch (Exception e)
                    {
                        if (!this.IsDisposed)
                        {
                            Log.Hub.TraceError("Error: {0}", e);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Runs after RpcServer_ServerDisconnectedAsync has updated the registry, so the listing
        /// shows connections after the removal.
        /// </summary>
        protected virtual async Task OnServerDisconnectedAsync(RpcHubServerDisconnectedEventArgs eventArgs)
        {
            using (Log.Hub.TraceEntryExit())
            {
                if (Connections.Count <= 100)
                {
                    Log.Hub.TraceVerbose("{0} Connection(s): {1}", Connections.Count, Connections.Count > 0 ? "\n{\n   " + String.Join(",\n   ", from c in Connections select "[" + c.Value.ToString() + "]") + "\n}" : "{ }");
                }
                else
                {
                    Log.Hub.TraceVerbose("{0} Connection(s): {{ . . . }}", Connections.Count);
                }
                var asyncEventHandler = ServerDisconnectedAsync;
                if (asyncEventHandler != null)
                {
                    try
                    {
                        await asyncEventHandler.InvokeAsync(eventArgs).ConfigureAwait(false);
                    }
                    catch (Exception e)
                    {
                        if (!this.IsDisposed)
                        {
                            Log.Hub.TraceError("Error: {0}", e);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Unlike the other On*Async methods, this one does not catch handler exceptions. They
        /// fault the returned task and surface through ExchangePropertiesAsync or
        /// MulticastPropertiesAsync. It returns null when no handler is subscribed, otherwise
        /// whatever the handlers left in Response.
        /// </summary>
        protected virtual async Task<DynamicProperties> OnServerPropertiesReceivedAsync(RpcHubConnection from, DynamicProperties properties, PropertiesReceivedScenario scenario)
        {
            using (Log.Hub.TraceEntryExit())
            {
                var asyncEventHandler = ServerPropertiesReceivedAsync;
                if (asyncEventHandler != null)
                {
                    RpcHubServerPropertiesReceivedEventArgs eventArgs = new RpcHubServerPropertiesReceivedEventArgs(from, properties, scenario, false);
                    await asyncEventHandler.InvokeAsync(eventArgs).ConfigureAwait(false);
                    return eventArgs.Response;
                }
            }
            return null;
        }

        /// <summary>
        /// Fire-and-forget counterpart for one-way messages: handlers run on the thread pool, and
        /// the caller neither waits for them nor sees their errors.
        /// </summary>
        protected virtual void OnPropertiesReceivedOneWay(RpcHubConnection from, DynamicProperties properties, PropertiesReceivedScenario scenario)
        {
            using (Log.Hub.TraceEntryExit())
            {
                var asyncEventHandler = ServerPropertiesReceivedAsync;
                if (asyncEventHandler != null)
                {
                    RpcHubServerPropertiesReceivedEventArgs eventArgs = new RpcHubServerPropertiesReceivedEventArgs(from, properties, scenario, false);
                    Task.Run(() => asyncEventHandler.InvokeAsync(eventArgs));
                }
            }
        }

        /// <summary>
        /// The try block also covers reading the delegate. Errors are logged unless disposed, and
        /// the args then keep whatever ServersList the handlers set before failing.
        /// </summary>
        protected virtual async Task OnQueryServersListAsync(RpcHubQueryServersListEventArgs eventArgs)
        {
            using (Log.Hub.TraceEntryExit())
            {
                try
                {
                    var asyncEventHandler = QueryServersListAsync;
                    if (asyncEventHandler != null)
                    {
                        await asyncEventHandler.InvokeAsync(eventArgs).ConfigureAwait(false);
                    }
                }
                catch (Exception e)
                {
                    if (!this.IsDisposed)
                    {
                        Log.Hub.TraceError("Error: {0}", e);
                    }
                }
            }
        }

        #endregion

        /// <summary>
        /// Routes the base class's RPC operations through the inner server; it is null until
        /// StartServerAsync and again after Dispose.
        /// </summary>
        protected override RpcClient Owner
        {
            get { return m_rpcServer; }
        }

        /// <summary>
        /// Writes one trace line per completed RPC, with every timing in milliseconds to two
        /// decimals plus the peer's host ID. InternalRpcServer.OnRpcRoundtrip supplies the
        /// RpcHubConnection from the connection Tag.
        /// </summary>
        protected internal override void OnRpcRoundtrip(RpcHubConnection rpcHubConnection, string messageId, string serviceId, string operationId, TimeSpan localElapsed, TimeSpan remoteElapsed, TimeSpan sendLatency, TimeSpan networkLatency, TimeSpan dispatchLatency, TimeSpan totalLatency)
        {
            Log.Rpc.TraceInformation
            (
                "[MessageId=\"{0}\", ServiceId=\"{1}\", OperationId=\"{2}\", Local={3:0.00}, Remote={4:0.00}, SL={5:0.00}, NL={6:0.00}, DL={7:0.00}, TL={8:0.00}, HostId=\"{9}\"]",
                messageId,
                serviceId,
                operationId,
                localElapsed.TotalMilliseconds,
                remoteElapsed.TotalMilliseconds,
                sendLatency.TotalMilliseconds,
                networkLatency.TotalMilliseconds,
                dispatchLatency.TotalMilliseconds,
                totalLatency.TotalMilliseconds,
                rpcHubConnection.HostId
            );
        }

        /// <summary>
        /// The choice of inner server depends on m_interGateway, so this must run after
        /// StartServerAsync has set that field.
        /// </summary>
        protected virtual RpcServer CreateInternalRpcServer()
        {
            if (m_interGateway != null)
            {
                return new GatewayRpcServer(this, m_rpcOptions);
            }
            return new InternalRpcServer(this, m_rpcOptions);
        }

        /// <summary>
        /// Decides whether a WebSocket upgrade request may join the hub. It rejects with status 417
        /// when the host-ID header is missing, or when the hub already holds a connection for that
        /// host that was replaced less than MinConnectionReplacedInterval ago. Otherwise it raises
        /// ServerAcceptConnectionAsync and accepts only if a handler set IsAccepted. On every path
        /// that does not reject, the hub args are stored in AcceptTag for the connecting step.
        /// </summary>
        private async Task RpcServer_ServerAcceptConnectionAsync(RpcServerAcceptConnectionEventArgs eventArgs)
        {
            using (Log.Hub.TraceEntryExit())
            {
                NameValueCollection wsHeaders = eventArgs.Context.Request.Headers;
                string hostId = wsHeaders[HostIdHeaderKey];
                if (hostId == null)
                {
                    eventArgs.Reject(417, "Missing required http header: \"X-RpcHub-HostId\".");
                    return;
                }

                RpcHubConnection existingRpcHubConnection;
                DateTime replacedAt;
                // Example with MinConnectionReplacedInterval of 10 s: a host whose connection was
                // replaced 4 s ago is rejected, and one replaced 12 s ago is let through. A host
                // whose current connection was never replaced also passes, because
                // TryGetReplacedAt fails.
                if (m_connectionsByHostId.TryGetValue(hostId, out existingRpcHubConnection) && existingRpcHubConnection.TryGetReplacedAt(out replacedAt) && DateTime.UtcNow - replacedAt < m_options.MinConnectionReplacedInterval)
                {
                    // A positive ConnectionReplaceRejectDelay holds the rejection before it is
                    // sent, which slows a client that retries in a tight loop.
                    if (m_options.ConnectionReplaceRejectDelay > TimeSpan.Zero)
                    {
                        await Task.Delay(m_options.ConnectionReplaceRejectDelay).ConfigureAwait(false);
                    }
                    eventArgs.Reject(417, "Connection with X-RpcHub-HostId: \"" + hostId + "\" was already replaced les than " + m_options.MinConnectionReplacedInterval + " ago.");
                    return;
                }

                // The gateway-client header counts only on a gateway server, and only when it
                // equals "True" ignoring case; any other value, or no header, means a direct
                // client.
                bool isGatewayClient = false;
                if (m_interGateway != null)
                {
                    string gatewayClientHeader = wsHeaders[GatewayClientHeaderKey];
                    isGatewayClient = gatewayClientHeader != null && gatewayClientHeader.Equals(Boolean.TrueString, StringComparison.OrdinalIgnoreCase);
                }

                RpcHubServerAcceptConnectionEventArgs rpcHubAcceptConnectionEventArgs = new RpcHubServerAcceptConnectionEventArgs(eventArgs, hostId, eventArgs.Context.Request.Url, isGatewayClient);
                await OnServerAcceptConnectionAsync(rpcHubAcceptConnectionEventArgs).ConfigureAwait(false);
                if (rpcHubAcceptConnectionEventArgs.IsAccepted)
                {
                    // The accept data carries this server's own host ID and falls back to empty
                    // property sets when handlers left them null. AppData is passed through even
                    // when null.
                    RpcHubAcceptData acceptData = new RpcHubAcceptData()
                    {
                        RpcHubVersion = "1.0",
                        HostId = HostId,
                        ConnectionProperties = rpcHubAcceptConnectionEventArgs.ClientConnectionProperties ?? new DynamicProperties(),
                        Properties = rpcHubAcceptConnectionEventArgs.AcceptProperties ?? new DynamicProperties(),
                        AppData = rpcHubAcceptConnectionEventArgs.AcceptData,
                    };
                    eventArgs.Accept(acceptData);
                }
                // Set whether or not the request was accepted; RpcServer_ServerConnectingAsync
                // casts it back.
                eventArgs.AcceptTag = rpcHubAcceptConnectionEventArgs;
            }
        }

        /// <summary>
        /// Registers a newly upgraded connection under its host ID, replacing any existing one, and
        /// then raises ServerConnectingAsync. The connection Tag is set to the RpcHubConnection
        /// first, because the service targets, the disconnect handler and round-trip logging all
        /// read it. Errors are logged and swallowed, so a failure here does not stop the inner
        /// server's own connecting step.
        /// </summary>
        private async Task RpcServer_ServerConnectingAsync(RpcServerConnectedEventArgs eventArgs)
        {
            using (Log.Hub.TraceEntryExit())
            {
                try
                {
                    RpcHubServerAcceptConnectionEventArgs acceptEventArgs = (RpcHubServerAcceptConnectionEventArgs)eventArgs.AcceptTag;
                    RpcHubConnection rpcHubConnection = new RpcHubConnection(this, eventArgs.Connection, acceptEventArgs.HostId, acceptEventArgs.RequestUri, acceptEventArgs.ServerConnectionProperties);
                    rpcHubConnection.RemoteEndPointAddress = acceptEventArgs.Context.Request.RemoteEndPoint.Address.ToString();
                    eventArgs.Connection.Tag = rpcHubConnection;
                    Log.Hub.TraceInformation("[HostId=\"{0}\", ConnectionId=\"{1}\"]", rpcHubConnection.HostId, rpcHubConnection.ConnectionId);
                    Int64 connectionsRevision;
                    string replacedConnectionId;
                    // Registry changes happen under this lock so the dictionary, the m_connections
                    // snapshot and the revision counter move together. A replacement bumps the
                    // revision twice. Example: from revision 10, the old connection is removed and
                    // marked with 11, then the new one is added and its event carries 12.
                    lock (m_connectionsByHostId)
                    {
                        RpcHubConnection existingRpcHubConnection;
                        if (m_connectionsByHostId.TryGetValue(rpcHubConnection.HostId, out existingRpcHubConnection))
                        {
                            RpcHubConnection removedRpcHubConnection;
                            m_connectionsByHostId.TryRemove(rpcHubConnection.HostId, out removedRpcHubConnection);
                            Interlocked.Exchange(ref m_connections, m_connectionsByHostId.Select(i => i.Value).ToArray());
                            connectionsRevision = ++m_connectionsRevision;
                            // The old connection records its successor's id and the revision from
                            // its removal. When it later disconnects, GetReplacedBy is non-null,
                            // so the disconnect handler reuses that revision instead of removing
                            // the host ID, which now belongs to the new connection.
                            existingRpcHubConnection.MarkAsReplaced(rpcHubConnection.ConnectionId, connectionsRevision);
                            replacedConnectionId = existingRpcHubConnection.ConnectionId;
                            Log.Hub.TraceWarning("Existing connection found for HostId \"{0}\": [ConnectionId=\"{1}\"] being replaced by: [ConnectionId=\"{2}\"]", rpcHubConnection.HostId, replacedConnectionId, rpcHubConnection.ConnectionId);
                            // The old connection is closed on the thread pool, so the lock is not
                            // held across the disconnect. The continuation waits on the task to
                            // observe any failure and logs it unless the hub is disposed.
                            Task.Run(() => existingRpcHubConnection.Connection.DisconnectAsync(DisconnectedReason.LocalClose, m_options.SendTimeout).ContinueWith
                            (
                                task =>
                                {
                                    try
                                    {
                                        task.Wait();
                                    }
                                    catch (Exception e)
                                    {
                                        if (!IsDisposed)
                                        {
                                            Log.Hub.TraceError("Error attempting to disconnect [{0}]:" + Environment.NewLine + "{1}", existingRpcHubConnection, e);
                                        }
                                    }
                                },
                                TaskScheduler.Default
                            ));
                        }
                        else
                        {
                            replacedConnectionId = null;
                        }
                        // Any earlier entry for this host ID was removed above within the same
                        // lock, so the new connection takes its place.
                        m_connectionsByHostId.TryAdd(rpcHubConnection.HostId, rpcHubConnection);
                        Interlocked.Exchange(ref m_connections, m_connectionsByHostId.Select(i => i.Value).ToArray());
                        connectionsRevision = ++m_connectionsRevision;
                    }
                    // The connected args carry the new revision and the replaced connection id
                    // (null when nothing was replaced). They replace AcceptTag so
                    // RpcServer_ServerConnectedAsync can cast them back.
                    RpcHubServerConnectedEventArgs connectedEventArgs = new RpcHubServerConnectedEventArgs(rpcHubConnection, acceptEventArgs, connectionsRevision, replacedConnectionId);
                    eventArgs.AcceptTag = connectedEventArgs;
                    await OnServerConnectingAsync(connectedEventArgs).ConfigureAwait(false);
                }
                catch (Exception e)
                {
                    if (!IsDisposed)
                    {
                        Log.Hub.TraceError("Error: {0}", e);
                    }
                }
            }
        }

        /// <summary>
        /// Runs after the inner server's own connected step. It raises ServerConnectedAsync, and on
        /// a gateway server a new gateway client is then sent the current connection updates,
        /// tagged with the revision from its registration.
        /// </summary>
        [SuppressMessage("Microsoft.Usage", "CA1801:ReviewUnusedParameters", MessageId = "eventArgs")]
        private async Task RpcServer_ServerConnectedAsync(RpcServerConnectedEventArgs eventArgs)
        {
            using (Log.Hub.TraceEntryExit())
            {
                try
                {
                    RpcHubServerConnectedEventArgs rpcHubServerConnectedEventArgs = (RpcHubServerConnectedEventArgs)eventArgs.AcceptTag;
                    await OnServerConnectedAsync(rpcHubServerConnectedEventArgs).ConfigureAwait(false);
                    if (m_interGateway != null && rpcHubServerConnectedEventArgs.Connection.IsGatewayClient)
                    {
                        m_interGateway.SendUpdatesForNewGatewayClient(rpcHubServerConnectedEventArgs.Connection, rpcHubServerConnectedEventArgs.ConnectionsRevision);
                    }
                }
                catch (Exception e)
                {
                    if (!IsDisposed)
                    {
                        Log.Hub.TraceError("Error: {0}", e);
                    }
                }
            }
        }

        /// <summary>
        /// Removes the connection from the registry unless it was replaced, then raises
        /// ServerDisconnectedAsync. On a gateway server it also tells every inter-gateway peer that
        /// the gateway client's virtual connection is gone.
        /// </summary>
        private async Task RpcServer_ServerDisconnectedAsync(RpcServerDisconnectedEventArgs eventArgs)
        {
            using (Log.Hub.TraceEntryExit())
            {
                try
                {
                    Int64 connectionsRevision;
                    RpcHubConnection rpcHubConnection = (RpcHubConnection)eventArgs.Connection.Tag;
                    // A replaced connection's host ID now maps to its successor, so removing by
                    // host ID would drop the new connection. Instead, the revision recorded at
                    // replacement is reported.
                    if (rpcHubConnection.GetReplacedBy() == null)
                    {
                        lock (m_connectionsByHostId)
                        {
                            RpcHubConnection removedRpcHubConnection;
                            m_connectionsByHostId.TryRemove(rpcHubConnection.HostId, out removedRpcHubConnection);
                            Interlocked.Exchange(ref m_connections, m_connectionsByHostId.Select(i => i.Value).ToArray());
                            connectionsRevision = ++m_connectionsRevision;
                        }
                    }
                    else
                    {
                        connectionsRevision = rpcHubConnection.GetConnectionsRevision();
                    }
                    Log.Hub.TraceInformation("[HostId=\"{0}\", ConnectionId=\"{1}\"] ConnectionsRevision={2}{3}", rpcHubConnection.HostId, rpcHubConnection.ConnectionId, connectionsRevision, eventArgs.ExceptionCaught != null ? " caused by: " + Environment.NewLine + eventArgs.ExceptionCaught.GetBaseException().Message : string.Empty);
                    RpcHubServerDisconnectedEventArgs disconnectedEventArgs = new RpcHubServerDisconnectedEventArgs(rpcHubConnection, connectionsRevision, eventArgs.ExceptionCaught);
                    await OnServerDisconnectedAsync(disconnectedEventArgs).ConfigureAwait(false);
                    if (m_interGateway != null && rpcHubConnection.IsGatewayClient)
                    {
                        // Peers receive the removal tagged with this hub's revision and identified
                        // by host ID plus the inner connection id.
                        RpcInterGatewayUpdateConnectionsRequest request = new RpcInterGatewayUpdateConnectionsRequest()
                        {
                            Revision = connectionsRevision,
                            Removed = new[] { new RpcInterGatewayVirtualConnectionInfo(rpcHubConnection.HostId, eventArgs.Connection.ConnectionId) },
                        };
                        m_interGateway.ForEachConnectionOneWay
                        (
                            peerConnection =>
                            {
                                Log.Hub.TraceVerbose("Updating peer: [{0}] with Removed: [{1}], ConnectionsRevision={2}", peerConnection, rpcHubConnection, connectionsRevision);
                                peerConnection.GetChannel<IRpcInterGateway>(RpcInterGatewayServiceId).UpdateConnectionsOneWay(request);
                            }
                        );
                    }
                }
                catch (Exception e)
                {
                    if (!IsDisposed)
                    {
                        Log.Hub.TraceError("Error: {0}", e);
                    }
                }
            }
        }

        /// <summary>
        /// On an inner-server restart, a non-gateway hub empties its registry and snapshot; the
        /// revision counter is left as it is. It returns a completed task because nothing is
        /// awaited.
        /// </summary>
        private Task RpcServer_RestartedAsync(EventArgs e)
        {
            using (Log.Hub.TraceEntryExit())
            {
                if (!IsGatewayServer)
                {
                    lock (m_connectionsByHostId)
                    {
                        m_connectionsByHostId.Clear();
                        Interlocked.Exchange(ref m_connections, new RpcHubConnection[0]);
                    }
                }
                return Task.CompletedTask;
            }
        }

        /// <summary>
        /// Per-connection handler for hub RPCs. Connected caches the owning hub and the
        /// RpcHubConnection from the Tag values set in StartServerAsync and
        /// RpcServer_ServerConnectingAsync, and every later call assumes both exist. It also runs
        /// the liveness timer: each CheckConnectionAsync cancels the pending timeout and schedules
        /// a new one, and Dispose cancels it.
        /// </summary>
        private sealed class RpcHubServerTarget : IRpcServerService, IRpcHubServer, IRpcHub, IRpcGatewayServer, IDisposable
        {
            private RpcHubServer m_rpcHubOwner;
            private RpcHubConnection m_rpcHubConnection;
            /// <summary>
            /// Pending timeout that disconnects the connection if the next CheckConnectionAsync
            /// does not arrive in time.
            /// </summary>
            private IDeferredSchedulerWorkItem m_workItem;

            void IRpcServerService.Connected(RpcService rpcService, RpcServerConnectedEventArgs eventArgs)
            {
                if (rpcService == null)
                {
                    throw new ArgumentNullException("rpcService");
                }

                if (eventArgs == null)
                {
                    throw new ArgumentNullException("eventArgs");
                }

                m_rpcHubOwner = (RpcHubServer)eventArgs.Connection.Owner.Tag;
                m_rpcHubConnection = (RpcHubConnection)eventArgs.Connection.Tag;
            }

            /// <summary>
            /// Heartbeat call. The reply reports the number of connections in the hub snapshot, and
            /// a direct client that sent a request may also get a new servers list. The timeout is
            /// then rearmed at NextCallIn plus 120 s, or at the default interval plus 120 s when
            /// the request is null or its NextCallIn is not positive. Example: with NextCallIn of
            /// 30 s, the connection is disconnected with reason Timeout if no further check arrives
            /// within 150 s.
            /// </summary>
            async Task<RpcHubCheckConnectionReply> IRpcHub.CheckConnectionAsync(RpcHubCheckConnectionRequest request)
            {
                // Cancel currently waiting work item
                StaticThreadPoolDeferredScheduler.Instance.TryCancel(m_workItem);
                RpcHubCheckConnectionReply reply = new RpcHubCheckConnectionReply();
                reply.ConnectedClients = m_rpcHubOwner.m_connections.Length;
                // Gateway clients are excluded, so only direct clients receive servers list data.
                if (request != null && !m_rpcHubConnection.IsGatewayClient) // Only direct client connections may request servers list info.
                {
                    RpcHubQueryServersListEventArgs eventArgs = new RpcHubQueryServersListEventArgs(m_rpcHubConnection, request.ServersListRevisionNumber);
                    await m_rpcHubOwner.OnQueryServersListAsync(eventArgs).ConfigureAwait(false);
                    if (eventArgs.ServersList != null)
                    {
                        // A list is sent only when NewRevisionNumber is strictly greater than
                        // CurrentRevisionNumber. For example, 5 over 4 sends it, while 4 over 4
                        // logs a warning and sends nothing.
                        if (eventArgs.NewRevisionNumber <= eventArgs.CurrentRevisionNumber)
                        {
                            Log.Hub.TraceWarning("Unexpected: NewRevisionNumber={0} CurrentRevisionNumber={1}. Servers list will not be sent to the client.", eventArgs.NewRevisionNumber, eventArgs.CurrentRevisionNumber);
                        }
                        else
                        {
                            // Send servers list info
                            reply.ServersListRevisionNumber = eventArgs.NewRevisionNumber;
                            // The list is copied into a new dictionary with ordinal key
                            // comparison, so the reply does not share the handler's collection.
                            // ToDictionary throws on a duplicate key, which faults this call.
                            reply.ServersList = eventArgs.ServersList.ToDictionary(item => item.Key, item => item.Value, StringComparer.Ordinal);
                        }
                    }
                }
                TimeSpan nextCallIn;
                if (request == null || request.NextCallIn <= TimeSpan.Zero)
                {
                    nextCallIn = IntervalSequencer.DefaultMaxInterval;
                    Log.Hub.TraceInformation("[{0}] is OK. Next call expected within {1} (default)", m_rpcHubConnection, nextCallIn);
                }
                else
                {
                    nextCallIn = request.NextCallIn;
                    Log.Hub.TraceInformation("[{0}] is OK. Next call expected within {1}", m_rpcHubConnection, nextCallIn);
                }
                // The work item's state is the connection. When it fires, it logs and disconnects
                // on the thread pool using RpcConnection.DefaultDisconnectTimeout, logging any
                // error unless the hub is disposed. m_workItem is overwritten with the new handle,
                // so the next check or Dispose cancels this one.
                m_workItem = StaticThreadPoolDeferredScheduler.Instance.ScheduleIn
                (
                    nextCallIn + TimeSpan.FromSeconds(120),
                    state =>
                    {
                        Log.Hub.TraceWarning("Timeout: {0}. Disconnecting [{1}]", nextCallIn, m_rpcHubConnection);
                        Task.Run(() => m_rpcHubConnection.Connection.DisconnectAsync(DisconnectedReason.Timeout, RpcConnection.DefaultDisconnectTimeout).ContinueWith
                        (
                            task =>
                            {
                                try
                                {
                                    task.Wait();
                                }
                                catch (Exception e)
                                {
                                    if (!m_rpcHubOwner.IsDisposed)
                                    {
                                        Log.Hub.TraceError("Error attempting to disconnect [{0}]:" + Environment.NewLine + "{1}", m_rpcHubConnection, e);
                                    }
                                }
                            },
                            TaskScheduler.Default
                        ));
                    },
                    m_rpcHubConnection
                );
                return reply;
            }

            /// <summary>
            /// The incoming dictionary is cast to DynamicProperties, so any other dictionary type
            /// throws InvalidCastException, and the handlers' Response is wrapped back into
            /// Properties. If the handler task faults, t.Result rethrows inside the continuation
            /// and faults the returned task. The continuation runs synchronously when the handler
            /// task completes.
            /// </summary>
            [MethodImpl(MethodImplOptions.AggressiveInlining)] 
            Task<Properties> IRpcHub.ExchangePropertiesAsync(Properties properties)
            {
                return m_rpcHubOwner.OnServerPropertiesReceivedAsync(m_rpcHubConnection, (DynamicProperties)properties.Dictionary, PropertiesReceivedScenario.SingleTarget)
                    .ContinueWith(t => new Properties { Dictionary = t.Result }, CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
            }

            /// <summary>
            /// Same as ExchangePropertiesAsync, but handlers see the Multicast scenario.
            /// </summary>
            [MethodImpl(MethodImplOptions.AggressiveInlining)] 
            Task<Properties> IRpcHub.MulticastPropertiesAsync(Properties properties)
            {
                return m_rpcHubOwner.OnServerPropertiesReceivedAsync(m_rpcHubConnection, (DynamicProperties)properties.Dictionary, PropertiesReceivedScenario.Multicast)
                    .ContinueWith(t => new Properties { Dictionary = t.Result }, CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
            }

            /// <summary>
            /// Returns at once; handlers run later on the thread pool, and any Response they set is
            /// discarded.
            /// </summary>
            [MethodImpl(MethodImplOptions.AggressiveInlining)] 
            void IRpcHub.SendPropertiesOneWay(Properties properties)
            {
                m_rpcHubOwner.OnPropertiesReceivedOneWay(m_rpcHubConnection, (DynamicProperties)properties.Dictionary, PropertiesReceivedScenario.SingleTarget);
            }

            [MethodImpl(MethodImplOptions.AggressiveInlining)] 
            void IRpcHub.MulticastPropertiesOneWay(Properties properties)
            {
                m_rpcHubOwner.OnPropertiesReceivedOneWay(m_rpcHubConnection, (DynamicProperties)properties.Dictionary, PropertiesReceivedScenario.Multicast);
            }

            /// <summary>
            /// Cancels any pending timeout so a closed connection's timer cannot fire a disconnect
            /// afterwards. All errors are swallowed, so disposal never throws from here.
            /// </summary>
            public void Dispose()
            {
                try
                {
                    StaticThreadPoolDeferredScheduler.Instance.TryCancel(m_workItem);
                }
                catch
                { }
            }
        }

        /// <summary>
        /// Per-connection receiver for raw byte streams. It caches the hub and connection from the
        /// Tag values in the same way as RpcHubServerTarget and hands every stream to the hub's
        /// OnBytesReceived.
        /// </summary>
        private sealed class RpcHubBytesTarget : IRpcBytesReceiver, IRpcServerBytesService
        {
            private RpcHubServer m_rpcHubOwner;
            private RpcHubConnection m_rpcHubConnection;

            void IRpcServerBytesService.Connected(RpcServerConnectedEventArgs eventArgs)
            {
                if (eventArgs == null)
                {
                    throw new ArgumentNullException("eventArgs");
                }

                m_rpcHubOwner = (RpcHubServer)eventArgs.Connection.Owner.Tag;
                m_rpcHubConnection = (RpcHubConnection)eventArgs.Connection.Tag;
            }

            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            void IRpcBytesReceiver.BytesReceived(RpcConnection rpcConnection, Stream stream)
            {
                m_rpcHubOwner.OnBytesReceived(m_rpcHubConnection, stream);
            }
        }

        /// <summary>
        /// Inner RpcServer that forwards lifecycle callbacks to the hub, with a fixed order per
        /// event. Accept runs the hub first and calls the base only if accepted. Connecting runs
        /// the hub first, so the connection Tag is set before the base step. Connected runs the
        /// base first and the hub after, and disconnect runs the hub first, then the base.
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
                await m_rpcHubServer.RpcServer_ServerAcceptConnectionAsync(eventArgs).ConfigureAwait(false);
                if (eventArgs.IsAccepted)
                {
                    await base.OnServerAcceptConnectionAsync(eventArgs).ConfigureAwait(false);
                }
            }

            protected override async Task OnServerDisconnectedAsync(RpcServerDisconnectedEventArgs eventArgs)
            {
                await m_rpcHubServer.RpcServer_ServerDisconnectedAsync(eventArgs).ConfigureAwait(false);
                await base.OnServerDisconnectedAsync(eventArgs).ConfigureAwait(false);
            }

            protected override async Task OnServerConnectingAsync(RpcServerConnectedEventArgs eventArgs)
            {
                await m_rpcHubServer.RpcServer_ServerConnectingAsync(eventArgs).ConfigureAwait(false);
                await base.OnServerConnectingAsync(eventArgs).ConfigureAwait(false);
            }

            protected override async Task OnServerConnectedAsync(RpcServerConnectedEventArgs eventArgs)
            {
                await base.OnServerConnectedAsync(eventArgs).ConfigureAwait(false);
                await m_rpcHubServer.RpcServer_ServerConnectedAsync(eventArgs).ConfigureAwait(false);
            }

            protected internal override void OnRpcRoundtrip(RpcConnection rpcConnection, string messageId, string serviceId, string operationId, TimeSpan localElapsed, TimeSpan remoteElapsed, TimeSpan sendLatency, TimeSpan networkLatency, TimeSpan dispatchLatency, TimeSpan totalLatency)
            {
                m_rpcHubServer.OnRpcRoundtrip((RpcHubConnection)rpcConnection.Tag, messageId, serviceId, operationId, localElapsed, remoteElapsed, sendLatency, networkLatency, dispatchLatency, totalLatency);
            }

            /// <summary>
            /// Routes a missing inter-gateway destination to the hub, which notifies the source
            /// connection.
            /// </summary>
            internal override void HandleInterGatewayNotFound(RpcConnection rpcConnection, string interGatewayId)
            {
                m_rpcHubServer.HandleInterGatewayNotFound((RpcHubConnection)rpcConnection.Tag, interGatewayId);
            }
        }

        /// <summary>
        /// Gateway-mode inner server. It uses RpcGatewayTransport and resolves forwarding targets
        /// in the inter-gateway's client and server connection maps, checking the client map first.
        /// </summary>
        private sealed class GatewayRpcServer : InternalRpcServer
        {
            /// <summary>
            /// Both maps stay null until Init runs, and each is re-captured when the matching
            /// inter-gateway endpoint stops. Forwarding lookups therefore depend on
            /// StartServerAsync having finished its gateway step.
            /// </summary>
            private ConcurrentDictionary<string, RpcConnection> m_interGatewayClientConnections;
            private ConcurrentDictionary<string, RpcConnection> m_interGatewayServerConnections;

            public GatewayRpcServer(RpcHubServer rpcHubServer, RpcOptions rpcOptions)
                : base(rpcHubServer, rpcOptions)
            {
            }

            /// <summary>
            /// Subscribes to StoppedAsync first, then fills each map only if it is still null
            /// (CompareExchange against null). A map already set by a stop handler that ran in
            /// between is kept.
            /// </summary>
            internal void Init()
            {
                m_rpcHubServer.m_interGateway.m_rpcClient.StoppedAsync += new AsyncEventHandler<EventArgs>(
                    e =>
                    {
                        if (m_rpcHubServer.m_interGateway.m_rpcClient != null) // This occurs only when Dispose for RpcHubServer, in which case the following is only valuable if retained for debugging.
                        {
                            Interlocked.Exchange(ref m_interGatewayClientConnections, m_rpcHubServer.m_interGateway.m_rpcClient.m_connections);
                        }
                        return Task.CompletedTask;
                    }
                );
                Interlocked.CompareExchange(ref m_interGatewayClientConnections, m_rpcHubServer.m_interGateway.m_rpcClient.m_connections, null);
                m_rpcHubServer.m_interGateway.m_rpcServer.StoppedAsync += new AsyncEventHandler<EventArgs>(
                    e =>
                    {
                        if (m_rpcHubServer.m_interGateway.m_rpcServer != null) // This occurs only when Dispose for RpcHubServer, in which case the following is only valuable if retained for debugging.
                        {
                            Interlocked.Exchange(ref m_interGatewayServerConnections, m_rpcHubServer.m_interGateway.m_rpcServer.m_connections);
                        }
                        return Task.CompletedTask;
                    }
                );
                Interlocked.CompareExchange(ref m_interGatewayServerConnections, m_rpcHubServer.m_interGateway.m_rpcServer.m_connections, null);
            }

            /// <summary>
            /// The transport is built with the multiple-acks option and the inner server's
            /// send-queue thread pool.
            /// </summary>
            internal override RpcWebSocketTransport CreateTransport(System.Net.WebSockets.WebSocket webSocket)
            {
                return new RpcGatewayTransport(webSocket, m_options.m_sendMultipleAcks, m_sendQueueThreadPool);
            }

            /// <summary>
            /// Ids are matched as Guid.ToString() text, the hyphenated lowercase form. When neither
            /// map holds the id, TryGetValue leaves rpcConnection null, and null is returned.
            /// </summary>
            internal override RpcConnection LookupConnectionForForwarding(Guid connectionId)
            {
                RpcConnection rpcConnection;
                if (!m_interGatewayClientConnections.TryGetValue(connectionId.ToString(), out rpcConnection))
                {
                    m_interGatewayServerConnections.TryGetValue(connectionId.ToString(), out rpcConnection);
                }
                return rpcConnection;
            }

            /// <summary>
            /// A gateway destination that cannot be found is reported the same way as a missing
            /// inter-gateway.
            /// </summary>
            internal override void HandleGatewayDestinationNotFound(RpcConnection rpcConnection, string destinationId)
            {
                m_rpcHubServer.HandleInterGatewayNotFound((RpcHubConnection)rpcConnection.Tag, destinationId);
            }
        }

        /// <summary>
        /// Disposal happens once. A null m_rpcServer means the hub was never started or is already
        /// disposed, and Interlocked.Exchange lets only one concurrent caller proceed. The inner
        /// server is disposed before the inter-gateway, each failure is logged without stopping the
        /// next step, and base.Dispose runs in finally on every path, including both early returns.
        /// </summary>
        [SuppressMessage("Microsoft.Usage", "CA2213:DisposableFieldsShouldBeDisposed", MessageId = "m_rpcServer")]
        protected override void Dispose(Boolean disposing)
        {
            try
            {
                Log.Hub.TraceEntry();
                if (m_rpcServer == null)
                {
                    return;
                }
                RpcServer rpcServer = Interlocked.Exchange(ref m_rpcServer, null);
                if (rpcServer == null)
                {
                    return;
                }
                try
                {
                    rpcServer.Dispose();
                }
                catch (Exception e)
                {
                    Log.Hub.TraceError("Error: {0}", e);
                }
                if (m_interGateway != null)
                {
                    try
                    {
                        m_interGateway.Dispose();
                    }
                    catch (Exception e)
                    {
                        Log.Hub.TraceError("Error: {0}", e);
                    }
                    m_interGateway = null;
                }
            }
            finally
            {
                base.Dispose(disposing);
                Log.Hub.TraceExit("RpcHubServer.Dispose");
            }
        }

        /// <summary>
        /// Tells the connection that sent a message that destinationId could not be reached,
        /// through the gateway client proxy. Send failures are logged, not thrown.
        /// </summary>
        internal void HandleInterGatewayNotFound(RpcHubConnection rpcHubConnection, string destinationId)
        {
            using (Log.Hub.TraceEntryExit("For: [{0}]", rpcHubConnection))
            {
                try
                {
                    rpcHubConnection.GetChannel<IRpcGatewayClient>(RpcGatewayClientServiceId).ForwardFailedOneWay(new RpcGatewayForwardFailedRequest() { ConnectionId = destinationId });
                }
                catch (Exception e)
                {
                    if (!IsDisposed)
                    {
                        Log.Hub.TraceError("Error: {0}", e);
                    }
                }
            }
        }

        /// <summary>
        /// Called when an inter-gateway peer joins. Every local gateway client first learns of the
        /// peer's virtual connection, then the new peer learns of all local gateway clients; both
        /// messages carry the revision read under ThisLock. It returns early when the hub has no
        /// connections at all.
        /// </summary>
        internal void MulticastAddedVirtualServerToAllGatewayClients(RpcHubConnection newInterGatewayConnection)
        {
            using (Log.Hub.TraceEntryExit("Added: [{0}]", newInterGatewayConnection))
            {
                // m_connections is read once, so both notifications use the same snapshot even if
                // connections change meanwhile.
                RpcHubConnection[] interGatewayConnections = m_connections;
                Int64 myConnectionsRevision;
                lock (ThisLock)
                {
                    if (interGatewayConnections.Length == 0)
                    {
                        return;
                    }
                    myConnectionsRevision = m_connectionsRevision;
                }
                RpcGatewayClientUpdateConnectionsRequest request;

                request = new RpcGatewayClientUpdateConnectionsRequest() { Revision = myConnectionsRevision, Added = new[] { new RpcInterGatewayVirtualConnectionInfo(newInterGatewayConnection.HostId, newInterGatewayConnection.ConnectionId) } };
                // Update all local gateway clients about the newly added gateway peer.
                foreach (RpcHubConnection rpcHubConnection in interGatewayConnections)
                {
                    if (rpcHubConnection.IsGatewayClient)
                    {
                        Log.Hub.TraceVerbose("Updating gateway client: [{0}] with Added: [{1}], ConnectionsRevision={2}", rpcHubConnection, newInterGatewayConnection, myConnectionsRevision);
                        rpcHubConnection.GetChannel<IRpcGatewayClient>(RpcGatewayClientServiceId).UpdateConnectionsOneWay(request);
                    }
                }

                // Notify the new gateway peer about local gateway clients
                RpcHubConnection[] newGatewayClients = interGatewayConnections.Where(c => c.IsGatewayClient).ToArray();
                if (newGatewayClients.Length > 0)
                {
                    // Added is a deferred query over the newGatewayClients array, enumerated when
                    // the request is read, not here.
                    RpcInterGatewayUpdateConnectionsRequest newInterGatewayRequest = new RpcInterGatewayUpdateConnectionsRequest()
                    {
                        Revision = myConnectionsRevision,
                        Added = from c in newGatewayClients select new RpcInterGatewayVirtualConnectionInfo(c.HostId, c.ConnectionId),
                    };
                    // Lists up to 100 clients in the log, otherwise only the count.
                    if (newGatewayClients.Length <= 100)
                    {
                        Log.Hub.TraceVerbose("Updating peer: [{0}] with Added: {1} Connection(s): {2},\nConnectionsRevision={3}", newInterGatewayConnection, newGatewayClients.Length, "\n{\n   " + String.Join(",\n   ", from c in newGatewayClients select ("[" + c.ToString() + "]")) + "\n}", myConnectionsRevision);
                    }
                    else
                    {
                        Log.Hub.TraceVerbose("Updating peer: [{0}] with Added: {1} Connection(s), ConnectionsRevision={2}", newInterGatewayConnection, newGatewayClients.Length, myConnectionsRevision);
                    }
                    newInterGatewayConnection.GetChannel<IRpcInterGateway>(RpcInterGatewayServiceId).UpdateConnectionsOneWay(newInterGatewayRequest);
                }
            }
        }

        /// <summary>
        /// Called when an inter-gateway peer leaves. Under ThisLock, it selects local connections
        /// whose Connection.Gateway is the removed peer's connection and removes them from this hub
        /// via UpdateVirtualConnections. Every local gateway client is then told that the peer
        /// itself is gone. Both steps use the revision read under the lock, and the method returns
        /// early when the hub has no connections.
        /// </summary>
        internal void MulticastRemovedVirtualServerToAllGatewayClients(RpcHubConnection removedInterGatewayConnection)
        {
            using (Log.Hub.TraceEntryExit("Removed: [{0}]", removedInterGatewayConnection))
            {
                RpcHubConnection[] interGatewayConnections = m_connections;
                Int64 myConnectionsRevision;
                lock (ThisLock)
                {
                    if (interGatewayConnections.Length == 0)
                    {
                        return;
                    }
                    myConnectionsRevision = m_connectionsRevision;
                    RpcGatewayClientUpdateConnectionsRequest myRequest;
                    RpcHubConnection[] myConnections = (from c in interGatewayConnections
                                                            where (object)c.Connection.Gateway == (object)removedInterGatewayConnection.Connection // identify the matching interGateway peer connection
                                                            select c).ToArray(); // snapshot since connections can either be added or removed any time
                    if (myConnections.Length > 0)
                    {
                        myRequest = new RpcGatewayClientUpdateConnectionsRequest() { Revision = myConnectionsRevision, Removed = from c in myConnections select new RpcInterGatewayVirtualConnectionInfo(c.HostId, c.ConnectionId) };
                        if (myConnections.Length <= 100)
                        {
                            Log.Hub.TraceVerbose("Updating self: [{0}] with Removed: {1} Connection(s): {2},\nConnectionsRevision={3}", this, myConnections.Length, "\n{\n   " + String.Join(",\n   ", from c in myConnections select ("[" + c.ToString() + "]")) + "\n}", myConnectionsRevision);
                        }
                        else
                        {
                            Log.Hub.TraceVerbose("Updating self: [{0}] with Removed: {1} Connection(s), ConnectionsRevision={2}", this, myConnections.Length, myConnectionsRevision);
                        }
                        // This runs inside ThisLock, so the local removal finishes before any
                        // gateway client is told about the peer's removal.
                        UpdateVirtualConnections(m_rpcServer, false, removedInterGatewayConnection, myRequest);
                    }
                }

                RpcGatewayClientUpdateConnectionsRequest request;

                request = new RpcGatewayClientUpdateConnectionsRequest() { Revision = myConnectionsRevision, Removed = new[] { new RpcInterGatewayVirtualConnectionInfo(removedInterGatewayConnection.HostId, removedInterGatewayConnection.ConnectionId) } };
                // Update all local gateway clients about the removed gateway peer.
                foreach (RpcHubConnection rpcHubConnection in interGatewayConnections)
                {
                    if (rpcHubConnection.IsGatewayClient)
                    {
                        Log.Hub.TraceVerbose("Updating gateway client: [{0}] with Removed: [{1}], ConnectionsRevision={2}", rpcHubConnection, removedInterGatewayConnection, myConnectionsRevision);
                        rpcHubConnection.GetChannel<IRpcGatewayClient>(RpcGatewayClientServiceId).UpdateConnectionsOneWay(request);
                    }
                }
            }
        }

        /// <summary>
        /// Called when a peer reports a failed dispatch to connectionId. If that id belongs to a
        /// connection on the inner server, that connection is told through DispatchFailedOneWay,
        /// naming the inter-gateway connection's id. An unknown id is only logged as a warning, and
        /// send errors are logged unless disposed.
        /// </summary>
        internal void PropagateGatewayDispatchFailed(RpcHubConnection interGatewayConnection, string connectionId)
        {
            using (Log.Hub.TraceEntryExit("From: [{0}]", interGatewayConnection))
            {
                try
                {
                    RpcConnection rpcConnection;
                    if (m_rpcServer.m_connections.TryGetValue(connectionId, out rpcConnection))
                    {
                        RpcHubConnection rpcHubConnection = (RpcHubConnection)rpcConnection.Tag;
                        Log.Hub.TraceWarning("To: [{0}]", rpcHubConnection);
                        rpcConnection.GetProxy<IRpcGatewayClient>(RpcGatewayClientServiceId).DispatchFailedOneWay(new RpcGatewayDispatchFailedRequest() { ConnectionId = interGatewayConnection.ConnectionId });
                    }
                    else
                    {
                        Log.Hub.TraceWarning("DestinationId \"{0}\" not found.", connectionId);
                    }
                }
                catch (Exception e)
                {
                    if (!IsDisposed)
                    {
                        Log.Hub.TraceError("Error: {0}", e);
                    }
                }
            }
        }

        /// <summary>
        /// The setter stores the value locally and in the base class in one assignment, so both
        /// hold the same instance after each set.
        /// </summary>
        protected RpcHubServerOptions Options
        {
            get { return m_options; }
            set { base.Options = m_options = value; }
        }
    }
}
