using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Net.WebSockets;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Obrotro.Diagnostics.Tracing;
using Obrotro.Networking.WebSocket.Core;
using Obrotro.Networking.WebSocket.Rpc;
using Obrotro.Networking.WebSocket.Tracing;

namespace Obrotro.Networking.WebSocket.Hub
{
    /// <summary>
    /// Specialized RPC hub server that creates a web mesh (at one level) for use by RpcHubGateway.
    /// </summary>
    public class RpcHubInterGateway : RpcHubServer
    {
        /// <summary>
        /// Gateway peer resolved as client instead.
        /// </summary>
        const string RpcGatewayServerAcceptConnectionRejectedDescription = "Gateway peer resolved as client instead.";

        RpcHubServer m_ownerRpcHubServer;
        RpcHubInterGatewayOptions m_options;

        #region Static
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static RpcHubInterGateway GetInterGatewayInstance(string instanceName = "")
        {
            return GetInstance(instanceName, () => new RpcHubInterGateway(instanceName));
        }
        #endregion

        #region Public
        /// <summary>
        /// Gets the hub server associated to this hub.
        /// This is allowed to be null, when the instance has not yet been associated to an hub and therefore acts as
        /// a client.
        /// </summary>
        public RpcHubServer HubServer => m_ownerRpcHubServer;
        #endregion

        #region Protected
        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="instanceName">
        /// Friendly identifier of the instance.
        /// The default is an empty string "".
        /// It is used for logging purposes.
        /// </param>
        protected RpcHubInterGateway(string instanceName)
            : base(instanceName)
        {
        }

        /// <summary>
        /// Sets multiple info that's shared by all (different) server instances that
        /// are used to implement a gateway.
        /// Also started the client part of the inter-gateway, that connects to
        /// the WebSocket servers of the other gateways.
        /// </summary>
        /// <param name="rpcHubServer">Owner of this instance.</param>
        /// <param name="hostId">Host id for the new server to create.</param>
        /// <param name="getInterGatewayUris">
        /// Delegate to invoke to get the list of other gateways to connect to so that the web mesh of gateways
        /// is established.
        /// </param>
        /// <param name="interGatewayOptions">
        /// Options that applies to the inter-gateway server and client WebSocket instances.
        /// </param>
        [SuppressMessage("Microsoft.Design", "CA1006:DoNotNestGenericTypesInMemberSignatures")]
        protected internal virtual async Task StartInterGatewayAsync(
            RpcHubServer rpcHubServer,
            string hostId,
            RpcHubGetUrisToConnectTo getInterGatewayUris,
            RpcHubInterGatewayOptions interGatewayOptions)
        {
            using (Log.Hub.TraceEntryExit(new TC(typeof(RpcHubInterGateway).Name), "RpcHubInterGateway.StartInterGatewayAsync"))
            {
                // Only zero is accepted here, so any other value is overwritten before the options
                // reach the server and client starts, and a warning records the change.
                if (interGatewayOptions.MaxBaseUrisToConnectTo != 0)
                {
                    interGatewayOptions.MaxBaseUrisToConnectTo = 0;
                    Log.Hub.TraceWarning(new TC(typeof(RpcHubInterGateway).Name), "RpcHubInterGateway.StartInterGatewayAsync - Coerced MaxBaseUrisToConnectTo = 0 because it's the only value supported by RpcHubInterGateway.");
                }

                lock (ThisLock)
                {
                    // Calling this again with the same owner is allowed. A different owner is
                    // rejected, so one instance never serves two hub servers.
                    if (m_ownerRpcHubServer != null && m_ownerRpcHubServer != rpcHubServer)
                    {
                        throw new InvalidOperationException("Already associated to a hub server.");
                    }
                    m_ownerRpcHubServer = rpcHubServer;
                }

                // Add proxy (to client side gateway i.e. to be called by socket gateways)
                AddProxies(
                    new RpcProxy<IRpcInterGateway>
                    {
                        m_serviceId = RpcInterGatewayServiceId
                    });

                // Add service (implemented by hub socket servers i.e. called by socket gateways)
                AddServices(
                    new RpcService<IRpcInterGateway, RpcInterGatewayTarget>(rpcConnection => new RpcInterGatewayTarget(m_ownerRpcHubServer))
                    {
                        m_serviceId = RpcInterGatewayServiceId
                    });

                RpcHubUriInfo[] uriInfos;
                try
                {
                    // The delegate getInterGatewayUris is invoked to get a list of base URI (with HostIds)
                    // that can be used for creating a WebSocket connection to each target.
                    var delegateUriInfos = await getInterGatewayUris(null).ConfigureAwait(false);

                    // The result is materialized once here, so the HostId check and the wake-up
                    // filter below both see the same snapshot even if the delegate is lazy.
                    uriInfos = delegateUriInfos.ToArray();
                }
                catch (Exception exp)
                {
                    // Check for disposal.
                    if (IsDisposed)
                    {
                        // Disposed => Nothing to do.
                        return;
                    }

                    // Failed to get the list of target gateways we need to connect to.
                    // A retry will be attempted at a later time.
                    Log.Hub.TraceError(new TC(typeof(RpcHubInterGateway).Name), "RpcHubInterGateway.StartInterGatewayAsync - Error: {0}", exp);
                    // On failure an empty array stands in for the list. The server and client
                    // still start, and the null-list retry path below fetches peers again later.
                    uriInfos = new RpcHubUriInfo[0];
                }

                // All targets need to have a non-null HostId. This will ensures that connected gateways know each other.
                if (uriInfos.Any(uriInfo => uriInfo.HostId == null))
                {
                    throw new InvalidOperationException("The getInterGatewayUris delegate returned invalid data.HostId are all required to be non-null.");
                }

                // Start as a server.
                await StartServerAsync(hostId, interGatewayOptions).ConfigureAwait(false);

                // Start as a client (for the peers alpha-ordered before this one).
                var getInterGatewayUrisNoData = new RpcHubGetUrisToConnectTo(
                    async e => (await getInterGatewayUris(null).ConfigureAwait(false)).Where(uriInfo => string.CompareOrdinal(uriInfo.HostId, hostId) < 0));
                await StartClientAsync(hostId, getInterGatewayUrisNoData, interGatewayOptions).ConfigureAwait(false);

                if (uriInfos.Length > 0)
                {
                    // The peers alpha-ordered after this one are the ones that connect to this one as clients,
                    // so they need to be woken up.
                    var wakeUpList = new ConcurrentDictionary<string, RpcHubUriInfo>(StringComparer.OrdinalIgnoreCase);
                    // Only peers whose HostId sorts after this one are woken up, because they are
                    // the ones expected to connect here as clients. Peers that sort before this
                    // one are reached by StartClientAsync.
                    foreach (var targetUriInfo in uriInfos.Where(uriInfo => string.CompareOrdinal(uriInfo.HostId, hostId) > 0))
                    {
                        wakeUpList.TryAdd(targetUriInfo.HostId, targetUriInfo);
                    }

                    // WakeUpPeersAsync returns true while some peers are still left in the list.
                    // Only then is a background retry started, beginning at retry count 1.
                    if (await WakeUpPeersAsync(wakeUpList).ConfigureAwait(false))
                    {
                        Task.Factory.StartNew(() => RetryWakeUpPeersAsync(getInterGatewayUris, wakeUpList, 1), CancellationToken.None, TaskCreationOptions.LongRunning, TaskScheduler.Default);
                    }
                }
                else
                {
                    // The initial list was empty, either because the delegate failed or because it
                    // returned nothing. The retry loop is given a null list, so it fetches the
                    // peers itself on each pass.
                    Task.Factory.StartNew(() => RetryWakeUpPeersAsync(getInterGatewayUris, null, 0), CancellationToken.None, TaskCreationOptions.LongRunning, TaskScheduler.Default);
                }
            }
        }

        /// <summary>
        /// Retries wake-ups with Fibonacci-growing delays. If the list is null, the peers are
        /// fetched again on each pass until the list is non-empty. Otherwise, peers that are
        /// already connected are dropped from the list. The loop returns when the list is empty,
        /// when every peer has been woken, after the successful pass where the attempt count
        /// reaches 10, or after the failed pass where it reaches 35.
        /// </summary>
        async Task RetryWakeUpPeersAsync(
            RpcHubGetUrisToConnectTo getInterGatewayUris,
            ConcurrentDictionary<string, RpcHubUriInfo> wakeUpList,
            int retryCount)
        {
            using (Log.Hub.TraceEntryExit(new TC(typeof(RpcHubInterGateway).Name), "RpcHubInterGateway.RetryWakeUpPeersAsync"))
            {
                // We want to attempt to wake up peers until the list is empty or until the attempts are exhausted.
                var fibonacciTimeSpan = new FibonacciTimeSpan();
                while (true)
                {
                    // The delay comes before the first attempt, so a retry never follows the
                    // initial wake-up pass immediately.
                    await StaticThreadPoolDeferredScheduler.Instance.Delay(fibonacciTimeSpan.GetNext()).ConfigureAwait(false);
                    try
                    {
                        // Get a new list of target gateways to wake up,
                        // or exclude the ones we already connected to.
                        if (wakeUpList == null)
                        {
                            var targetGateways = await getInterGatewayUris(null).ConfigureAwait(false);

                            // This uses the HostId property, not a captured argument, so it
                            // filters against the id set when the server was started.
                            foreach (var targetGateway in targetGateways.Where(uriInfo => string.CompareOrdinal(uriInfo.HostId, HostId) > 0))
                            {
                                if (wakeUpList == null)
                                {
                                    wakeUpList = new ConcurrentDictionary<string, RpcHubUriInfo>(StringComparer.OrdinalIgnoreCase);
                                }
                                wakeUpList.TryAdd(targetGateway.HostId, targetGateway);
                            }
                        }
                        else
                        {
                            // Connections is assumed to be keyed by the peer HostId, the same key
                            // used in the wake-up list, so peers that are already connected are
                            // removed.
                            foreach (var connection in Connections)
                            {
                                wakeUpList.TryRemove(connection.Key, out var removedValue);
                            }
                        }

                        if (wakeUpList != null)
                        {
                            if (wakeUpList.Count == 0)
                            {
                                // Done.
                                return;
                            }

                            // Attempt again to wake up the remaining gateways.
                            if (!await WakeUpPeersAsync(wakeUpList).ConfigureAwait(false))
                            {
                                // All gateways woken up. Done.
                                return;
                            }
                        }

                        // Successful passes and failed passes both advance the same retryCount.
                        // The limit of 10 is only checked after a pass with no exception, so the
                        // counter can jump past 10 through failures and then run on until it
                        // reaches 35.
                        var attempt = retryCount++;

                        // After 10 attempts, let the periodic wakeups handle the missing connections over time.
                        if (attempt == 10)
                        {
                            // Done.
                            return;
                        }
                    }
                    catch (Exception exp)
                    {
                        // Check for disposal.
                        if (IsDisposed)
                        {
                            // Disposed => Nothing to do.
                            return;
                        }

                        var attempt = retryCount++;

                        // Final retry?
                        if (attempt == 35)
                        {
                            Log.Hub.TraceError(new TC(typeof(RpcHubInterGateway).Name), "RpcHubInterGateway.RetryWakeUpPeersAsync - Last attempt {0} failed. Error: {1}", retryCount, exp);

                            // Done.
                            return;
                        }

                        // Retry failed. Attempt another retry.
                        Log.Hub.TraceWarning(new TC(typeof(RpcHubInterGateway).Name), "RpcHubInterGateway.RetryWakeUpPeersAsync - Attempt {0} failed. Ignoring error: {1}", retryCount, exp);
                    }
                }
            }
        }

        /// <summary>
        /// Tries all peers in the list at once. Returns true if any peer is still in the list
        /// afterwards, meaning it was not woken up.
        /// </summary>
        async Task<bool> WakeUpPeersAsync(ConcurrentDictionary<string, RpcHubUriInfo> wakeUpList)
        {
            // Connect as a client to each peer, so that the peer rejects the connection and wakes up.
            await Task.WhenAll(
                wakeUpList.Select(
                    async item =>
                    {
                        var uriInfo = item.Value;

                        Log.Hub.TraceEntry(new TC(typeof(RpcHubInterGateway).Name), "RpcHubInterGateway.WakeUpPeersAsync - Attempt to wakeup: \"{0}\"", uriInfo.HostId);

                        var gatewayWokenUp = false;
                        try
                        {
                            RpcConnection connection = null;
                            try
                            {
                                try
                                {
                                    bool alreadyConnected;
                                    lock (ThisLock)
                                    {
                                        // Ignore if we already know about this gateway.
                                        alreadyConnected = Connections.ContainsKey(uriInfo.HostId);
                                    }

                                    // The ContainsKey check and the connect call are not atomic,
                                    // so a peer may connect between them; that case simply
                                    // succeeds or is rejected as usual.
                                    if (!alreadyConnected)
                                    {
                                        // Prepare connection options.
                                        // By sending our own Id as header, the peer will be able to compare it with their own,
                                        // and reject the connection if our Id is alpha-ordered lesser than their own.
                                        var connectOptions = new ConnectOptions { Proxy = DefaultWebProxy, TraceExceptions = false }.SetRequestHeader("X-RpcHub-HostId", HostId);

                                        // A successful connect does not count as a wake-up: the
                                        // peer stays in the list and the connection is closed in
                                        // the finally block below.
                                        connection = await Owner.ConnectAsync(uriInfo.Uri, connectOptions).ConfigureAwait(false);
                                    }
                                }
                                catch (Exception exp)
                                {
                                    // A wake-up only counts as successful when the whole rejection
                                    // chain matches what OnServerAcceptConnectionAsync produces: a
                                    // 409 response carrying
                                    // RpcGatewayServerAcceptConnectionRejectedDescription. Any
                                    // other failure leaves the peer in the wake-up list to be
                                    // tried again.
                                    if (exp is ConnectionRejectedException connectionRejectedException &&
                                        connectionRejectedException.HResult == -2146233088 &&
                                        connectionRejectedException.Message == RpcGatewayServerAcceptConnectionRejectedDescription &&
                                        connectionRejectedException.InnerException is WebSocketException webSocketException &&
                                        webSocketException.HResult == -2147467259 &&
                                        webSocketException.WebSocketErrorCode == WebSocketError.Success &&
                                        webSocketException.InnerException is System.Net.WebException webException &&
                                        webException.HResult == -2146233079 &&
                                        webException.Message.Contains("(409)"))
                                    {
                                        // Gateway peer resolved as client.
                                        gatewayWokenUp = true;
                                        wakeUpList.TryRemove(uriInfo.HostId, out var removedValue);
                                    }
                                    else
                                    {
                                        // Check for disposal.
                                        if (IsDisposed)
                                        {
                                            // Disposed => Nothing to do.
                                            return;
                                        }
                                    }
                                }
                            }
                            finally
                            {
                                if (connection != null)
                                {
                                    // Any connection that was actually made here is closed again.
                                    // Only the rejection matters as a wake-up signal, not a live
                                    // link.
                                    await connection.DisconnectAsync().ConfigureAwait(false);
                                }
                            }
                        }
                        finally
                        {
                            Log.Hub.TraceExit(new TC(typeof(RpcHubInterGateway).Name), "RpcHubInterGateway.WakeUpPeersAsync - Attempt to wakeup: \"{0}\". Succeeded={1}", uriInfo.HostId, gatewayWokenUp);
                        }
                    })).ConfigureAwait(false);

            // This is read after all attempts have finished. It counts the peers that were not
            // confirmed as woken up.
            return (wakeUpList.Count > 0);
        }

        /// <summary>
        /// Send updates to all added virtual connections to the newly connected inter-gateway client.
        /// </summary>
        /// <param name="newGatewayClientConnection">Inter-gateway RPC client connection that has been created.</param>
        /// <param name="serverConnectionsRevision">Revision of connections for the gateway client, when the operation has started.</param>
        internal void SendUpdatesForNewGatewayClient(RpcHubConnection newGatewayClientConnection, long serverConnectionsRevision)
        {
            // Read a copy of the server virtual connections.
            var virtualConnections = m_connections;

            long connectionsRevision;
            lock (ThisLock)
            {
                // With no virtual connections, nothing is sent, not even the announcement of the
                // new client to the peers below.
                if (virtualConnections.Length == 0)
                {
                    return;
                }
                connectionsRevision = m_connectionsRevision;
            }

            // Announce the virtual connections available on the server.
            var request = new RpcGatewayClientUpdateConnectionsRequest
            {
                Revision = connectionsRevision,
                Added = virtualConnections.
                    Select(connection => new RpcInterGatewayVirtualConnectionInfo(connection.HostId, connection.ConnectionId)),
            };

            // Announce to the new gateway client
            if (virtualConnections.Length <= 100)
            {
                Log.Hub.TraceVerbose(new TC(typeof(RpcHubServer).Name), "RpcHubServer.SendUpdatesForNewGatewayClient - Updating gateway client: [{0}] with Added: {1} Connection(s): {2},\nConnectionsRevision={3}", newGatewayClientConnection, virtualConnections.Length, "\n{\n   " + string.Join(",\n   ", virtualConnections.Select(c => $"[{c}]")) + "\n}", connectionsRevision);
            }
            else
            {
                Log.Hub.TraceVerbose(new TC(typeof(RpcHubServer).Name), "RpcHubServer.SendUpdatesForNewGatewayClient - Updating gateway client: [{0}] with Added: {1} Connection(s), ConnectionsRevision={2}", newGatewayClientConnection, virtualConnections.Length, connectionsRevision);
            }
            newGatewayClientConnection.GetChannel<IRpcGatewayClient>(RpcGatewayClientServiceId).UpdateConnectionsOneWay(request);

            // Announce the newly added virtual connection to our known peers part of the web gateway mesh.
            var interGatewayUpdateConnectionsRequest = new RpcInterGatewayUpdateConnectionsRequest
            {
                Revision = serverConnectionsRevision,
                Added = new[]
                {
                    new RpcInterGatewayVirtualConnectionInfo(newGatewayClientConnection.HostId, newGatewayClientConnection.ConnectionId)
                },
            };
            // The peers are given the revision passed in by the caller, serverConnectionsRevision,
            // not the revision read under the lock above.
            ForEachConnectionOneWay(
                peerConnection =>
                {
                    Log.Hub.TraceVerbose(new TC(typeof(RpcHubServer).Name), "RpcHubServer.SendUpdatesForNewGatewayClient - Updating peer: [{0}] with Added: [{1}], ConnectionsRevision={2}", peerConnection, newGatewayClientConnection, serverConnectionsRevision);
                    peerConnection.GetChannel<IRpcInterGateway>(RpcInterGatewayServiceId).UpdateConnectionsOneWay(interGatewayUpdateConnectionsRequest);
                });
        }

        /// <inheritdoc />
        protected override async Task OnClientConnectingAsync(RpcHubClientConnectingEventArgs eventArgs)
        {
            using (Log.Hub.TraceEntryExit(new TC(typeof(RpcHubInterGateway).Name), "RpcHubInterGateway.OnClientConnectingAsync"))
            {
                await base.OnClientConnectingAsync(eventArgs).ConfigureAwait(false);
            }
        }

        /// <inheritdoc />
        protected override async Task OnClientConnectingFailedAsync(RpcHubClientConnectingFailedEventArgs eventArgs)
        {
            using (Log.Hub.TraceEntryExit(new TC(typeof(RpcHubInterGateway).Name), "RpcHubInterGateway.OnClientConnectingFailedAsync"))
            {
                await base.OnClientConnectingFailedAsync(eventArgs).ConfigureAwait(false);
            }
        }

        /// <inheritdoc />
        protected override async Task OnClientConnectionAcceptedAsync(RpcHubClientConnectionAcceptedEventArgs eventArgs)
        {
            using (Log.Hub.TraceEntryExit(new TC(typeof(RpcHubInterGateway).Name), "RpcHubInterGateway.OnClientConnectionAcceptedAsync"))
            {
                await base.OnClientConnectionAcceptedAsync(eventArgs).ConfigureAwait(false);
            }
        }

        /// <inheritdoc />
        protected override async Task OnClientConnectedAsync(RpcHubClientConnectedEventArgs eventArgs)
        {
            using (Log.Hub.TraceEntryExit(new TC(typeof(RpcHubInterGateway).Name), "RpcHubInterGateway.OnClientConnectedAsync"))
            {
                // Let base class do it's job first.
                await base.OnClientConnectedAsync(eventArgs).ConfigureAwait(false);

                // As a gateway, announce the (virtual) connection to all gateway clients on behalf of the socket server (as if they were directly connected).
                m_ownerRpcHubServer.MulticastAddedVirtualServerToAllGatewayClients(eventArgs.Connection);
            }
        }

        /// <inheritdoc />
        protected override async Task OnClientDisconnectedAsync(RpcHubClientDisconnectedEventArgs eventArgs)
        {
            using (Log.Hub.TraceEntryExit(new TC(typeof(RpcHubInterGateway).Name), "RpcHubInterGateway.OnClientDisconnectedAsync"))
            {
                // Announce the removed (virtual) connection to all gateway clients on behalf of the socket server (as if they were directly connected).
                m_ownerRpcHubServer.MulticastRemovedVirtualServerToAllGatewayClients(eventArgs.Connection);

                // Let base class do it's job.
                await base.OnClientDisconnectedAsync(eventArgs).ConfigureAwait(false);
            }
        }

        /// <inheritdoc />
        protected override async Task OnServerAcceptConnectionAsync(RpcHubServerAcceptConnectionEventArgs eventArgs)
        {
            using (Log.Hub.TraceEntryExit(new TC(typeof(RpcHubInterGateway).Name), "RpcHubInterGateway.OnServerAcceptConnectionAsync"))
            {
                // The comparison here matches the client filter and the wake-up filter, which
                // use CompareOrdinal. A connecting peer whose HostId sorts lower is refused, so
                // only one connection is kept between each pair of gateways.
                if (string.CompareOrdinal(eventArgs.HostId, HostId) < 0)
                {
                    // In order to prevent two connections to go from gateways to their peers, the connection is dropped,
                    // and this gateway connects to the peer as a client instead.

                    // Gateway peer resolved as client instead.
                    eventArgs.Reject(409, RpcGatewayServerAcceptConnectionRejectedDescription);

                    Log.Hub.TraceInformation(new TC(typeof(RpcHubClient).Name), "RpcHubClient.OnServerAcceptConnectionAsync - Wakeup call received");

                    // Run the sequencedTimer with an immediate scheduling.
                    await m_sequencedTimer.ScheduleInAsync(TimeSpan.Zero, true, true).ConfigureAwait(false);
                    return;
                }

                await base.OnServerAcceptConnectionAsync(eventArgs).ConfigureAwait(false);
            }
        }

        /// <inheritdoc />
        protected override async Task OnServerConnectingAsync(RpcHubServerConnectedEventArgs eventArgs)
        {
            using (Log.Hub.TraceEntryExit(new TC(typeof(RpcHubInterGateway).Name), "RpcHubInterGateway.OnServerConnectingAsync"))
            {
                await base.OnServerConnectingAsync(eventArgs).ConfigureAwait(false);
            }
        }

        /// <inheritdoc />
        protected override async Task OnServerConnectedAsync(RpcHubServerConnectedEventArgs eventArgs)
        {
            using (Log.Hub.TraceEntryExit(new TC(typeof(RpcHubInterGateway).Name), "RpcHubInterGateway.OnServerConnectedAsync"))
            {
                // Let base class do it's job first.
                await base.OnServerConnectedAsync(eventArgs).ConfigureAwait(false);

                // As a gateway, announce the (virtual) connection to all gateway clients on behalf of the socket server (as if they were directly connected).
                m_ownerRpcHubServer.MulticastAddedVirtualServerToAllGatewayClients(eventArgs.Connection);
            }
        }

        /// <inheritdoc />
        protected override async Task OnServerDisconnectedAsync(RpcHubServerDisconnectedEventArgs eventArgs)
        {
            using (Log.Hub.TraceEntryExit(new TC(typeof(RpcHubInterGateway).Name), "RpcHubInterGateway.OnServerDisconnectedAsync"))
            {
                // Announce the removed (virtual) connection to all gateway clients on behalf of the socket server (as if they were directly connected).
                m_ownerRpcHubServer.MulticastRemovedVirtualServerToAllGatewayClients(eventArgs.Connection);

                // Let base class do it's job.
                await base.OnServerDisconnectedAsync(eventArgs).ConfigureAwait(false);
            }
        }

        /// <inheritdoc />
        protected override RpcClient CreateInternalRpcClient()
        {
            return new InterGatewayRpcClient(this, m_rpcOptions);
        }

        /// <inheritdoc />
        protected override RpcServer CreateInternalRpcServer()
        {
            return new InterGatewayRpcServer(this, m_rpcOptions);
        }

        protected RpcHubInterGatewayOptions Options
        {
            get { return m_options; }
            // The value is stored both here and in the base class, so the base class sees the same
            // options object.
            set { base.Options = m_options = value; }
        }
        #endregion

        #region Private
        sealed class RpcInterGatewayTarget : IRpcInterGateway, IRpcClientService, IRpcServerService
        {
            readonly RpcHubServer m_rpcHubServer;

            RpcHubConnection m_rpcHubConnection;

            public RpcInterGatewayTarget(RpcHubServer rpcHubServer)
            {
                m_rpcHubServer = rpcHubServer;
            }

            void IRpcClientService.Connected(RpcService rpcService, RpcClientConnectedEventArgs eventArgs)
            {
                if (rpcService == null)
                {
                    throw new ArgumentNullException(nameof(rpcService));
                }

                if (eventArgs == null)
                {
                    throw new ArgumentNullException(nameof(eventArgs));
                }

                // The Tag of the connection is expected to be its RpcHubConnection. The target
                // stores it so that updates and failure reports can name the connection they came
                // from.
                m_rpcHubConnection = (RpcHubConnection)eventArgs.Connection.Tag;
            }

            void IRpcServerService.Connected(RpcService rpcService, RpcServerConnectedEventArgs eventArgs)
            {
                if (rpcService == null)
                {
                    throw new ArgumentNullException(nameof(rpcService));
                }

                if (eventArgs == null)
                {
                    throw new ArgumentNullException(nameof(eventArgs));
                }

                m_rpcHubConnection = (RpcHubConnection)eventArgs.Connection.Tag;
            }

            /// <summary>
            /// Add or remove virtual connections to the (real) underlying server.
            /// </summary>
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            void IRpcInterGateway.UpdateConnectionsOneWay(RpcInterGatewayUpdateConnectionsRequest request)
            {
                // The false argument is passed unchanged to UpdateVirtualConnections; this method
                // does not give it any meaning.
                m_rpcHubServer.UpdateVirtualConnections(m_rpcHubServer.m_rpcServer, false, m_rpcHubConnection, request);
            }

            /// <summary>
            /// Informs the gateway to initiate a remove procedure of the virtual connection to the specified peer HostId.
            /// </summary>
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            void IRpcInterGateway.DispatchFailedOneWay(RpcGatewayDispatchFailedRequest request)
            {
                m_rpcHubServer.PropagateGatewayDispatchFailed(m_rpcHubConnection, request.ConnectionId);
            }
        }

        sealed class InterGatewayRpcClient : RpcHubClient.InternalRpcClient
        {
            readonly RpcHubInterGateway m_rpcHubInterGateway;
            ConcurrentDictionary<string, RpcConnection> m_rpcServerConnections;

            public InterGatewayRpcClient(RpcHubClient rpcHubInterGateway, RpcOptions rpcOptions)
                : base(rpcHubInterGateway, rpcOptions)
            {
                m_rpcHubInterGateway = (RpcHubInterGateway)rpcHubInterGateway;

                // We are using the socket gateway server because it manages the connections to the remote peers that are sockets servers.
                var rpcServer = m_rpcHubInterGateway.m_ownerRpcHubServer.m_rpcServer;
                // When the owner's server stops, the cached dictionary is taken again from the
                // owner's current connections, so lookups keep using up-to-date data.
                rpcServer.StoppedAsync += e =>
                {
                    Interlocked.Exchange(ref m_rpcServerConnections, rpcServer.m_connections);
                    return Task.CompletedTask;
                };
                // The field is filled only if it is still null, so a value set by an early Stopped
                // event is not overwritten.
                Interlocked.CompareExchange(ref m_rpcServerConnections, rpcServer.m_connections, null);
            }

            internal override RpcWebSocketTransport CreateTransport(System.Net.WebSockets.WebSocket webSocket)
            {
                return new RpcGatewayTransport(webSocket, m_options.m_sendMultipleAcks, m_sendQueueThreadPool);
            }

            /// <summary>
            /// Attempt to retrieve the server-side RpcConnection that is the forwarding target for the specified connection ID.
            /// </summary>
            /// <param name="connectionId">Connection ID of the server to find.</param>
            /// <returns>The specified server-side connection. If the connection is not found, returns null.</returns>
            internal override RpcConnection LookupConnectionForForwarding(Guid connectionId)
            {
                // Connection IDs are keyed by the default Guid.ToString() text, the "D" format.
                m_rpcServerConnections.TryGetValue(connectionId.ToString(), out var serverConnection);
                return serverConnection;
            }

            /// <summary>
            /// Handler for GatewayDestinationNotFound. On the gateway, route it back to the source that contains the corresponding client connections.
            /// </summary>
            /// <param name="rpcConnection">Socket client RPC connection that couldn't be resolved to a virtual server.</param>
            /// <param name="destinationId">Destination socket RPC connection ID that could not be resolved to a virtual server.</param>
            internal override void HandleGatewayDestinationNotFound(RpcConnection rpcConnection, string destinationId)
            {
                // A message that could not be delivered is reported back to the connection it came
                // from, as a one-way DispatchFailed call.
                m_rpcHubInterGateway.PropagateGatewayDestinationNotFound((RpcHubConnection)rpcConnection.Tag, destinationId);
            }
        }

        internal class InterGatewayRpcServer : RpcHubServer.InternalRpcServer
        {
            readonly RpcHubInterGateway m_rpcHubInterGateway;
            ConcurrentDictionary<string, RpcConnection> m_rpcServerConnections;

            public InterGatewayRpcServer(RpcHubServer rpcHubInterGateway, RpcOptions rpcOptions)
                : base(rpcHubInterGateway, rpcOptions)
            {
                m_rpcHubInterGateway = (RpcHubInterGateway)rpcHubInterGateway;

                // We are using the socket gateway server because it manages the connections to the remote peers that are sockets servers.
                var rpcServer = m_rpcHubInterGateway.m_ownerRpcHubServer.m_rpcServer;
                rpcServer.StoppedAsync += e =>
                {
                    Interlocked.Exchange(ref m_rpcServerConnections, rpcServer.m_connections);
                    return Task.CompletedTask;
                };
                Interlocked.CompareExchange(ref m_rpcServerConnections, rpcServer.m_connections, null);
            }

            internal override RpcWebSocketTransport CreateTransport(System.Net.WebSockets.WebSocket webSocket)
            {
                return new RpcGatewayTransport(webSocket, m_options.m_sendMultipleAcks, m_sendQueueThreadPool);
            }

            /// <summary>
            /// Attempt to retrieve the server-side RpcConnection that is the forwarding target for the specified connection ID.
            /// </summary>
            /// <param name="connectionId">Connection ID of the server to find.</param>
            /// <returns>The specified server-side connection. If the connection is not found, returns null.</returns>
            internal override RpcConnection LookupConnectionForForwarding(Guid connectionId)
            {
                m_rpcServerConnections.TryGetValue(connectionId.ToString(), out var serverConnection);
                return serverConnection;
            }

            /// <summary>
            /// Handler for GatewayDestinationNotFound. On the gateway, route it back to the source that contains the corresponding client connections.
            /// </summary>
            /// <param name="rpcConnection">Socket server RPC connection that couldn't be resolved to a virtual client.</param>
            /// <param name="destinationId">Destination socket RPC connection ID that could not be resolved to a virtual client.</param>
            internal override void HandleGatewayDestinationNotFound(RpcConnection rpcConnection, string destinationId)
            {
                m_rpcHubInterGateway.PropagateGatewayDestinationNotFound((RpcHubConnection)rpcConnection.Tag, destinationId);
            }
        }
        #endregion

        internal void PropagateGatewayDestinationNotFound(RpcHubConnection interGatewayConnection, string connectionId)
        {
            using (Log.Hub.TraceEntryExit(new TC(typeof(RpcHubInterGateway).Name), "RpcHubInterGateway.PropagateGatewayDestinationNotFound - From: [{0}], ConnectionId=\"{1}\"", interGatewayConnection, connectionId))
            {
                var request = new RpcGatewayDispatchFailedRequest { ConnectionId = connectionId };

                try
                {
                    // This is a one-way send, so errors here are only logged. After the hub is
                    // disposed, failures are expected and are not logged.
                    interGatewayConnection.GetChannel<IRpcInterGateway>(RpcInterGatewayServiceId).DispatchFailedOneWay(request);
                }
                catch (Exception exp)
                {
                    if (!IsDisposed)
                    {
                        Log.Hub.TraceError(new TC(typeof(RpcHubInterGateway).Name), "RpcHubInterGateway.PropagateGatewayDestinationNotFound - Error: {0}", exp);
                    }
                }
            }
        }
    }
}
