/*
 * Links a hub server to its peer hub servers so that they form a mesh of gateways that share their
 * connections and the load of gateway clients per group. Startup binds the owner server, registers
 * the inter-gateway RPC service, starts listening, and connects as a client only to peers whose
 * HostId sorts ordinally lower. Peers that sort higher are sent a wake-up connection, which they
 * reject so that they connect back instead. Each pair of hosts therefore ends up with a single
 * link, opened by the higher host. Per-group client counts travel with the check-connection
 * exchange, and rebalance intent is shared through timestamped one-way calls guarded by ThisLock.
 */
using Obrotro.Networking.WebSocket.Core;
using Obrotro.Networking.WebSocket.Rpc;
using Obrotro.Networking.WebSocket.Tracing;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.WebSockets;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;

namespace Obrotro.Networking.WebSocket.Hub
{
    public class RpcHubInterGateway : RpcHubServer
    {
        /// <summary>
        /// Text of the rejection that a higher-ordered host sends back to a wake-up call;
        /// WakeUpPeersAsync compares the received message to it exactly, so both uses must stay
        /// identical.
        /// </summary>
        private const string RpcGatewayServerAcceptConnectionRejectedDescription = "Gateway peer resolved as client instead.";
        /// <summary>
        /// Set once by StartInterGatewayAsync; the nested RPC client and server read its
        /// m_rpcServer in their constructors, so it must be assigned before the server or client is
        /// started.
        /// </summary>
        private RpcHubServer m_ownerRpcHubServer;
        RpcHubInterGatewayOptions m_options;
        /// <summary>
        /// Timestamp of the most recent rebalance claim, from this host or a peer, read and written
        /// only under ThisLock; it starts at DateTime.MinValue, so the first
        /// AdvertiseRebalanceIntent always claims.
        /// </summary>
        private DateTime m_lastRebalance;
        /// <summary>
        /// HostId of whoever made that claim; it stays null until a first claim is recorded.
        /// </summary>
        private string? m_lastRebalanceHostId;

        /// <summary>
        /// Hides the base Options with the inter-gateway type; the setter writes the base property
        /// and the field together so both views keep the same object.
        /// </summary>
        public new RpcHubInterGatewayOptions Options
        {
            get => m_options;

            protected set => base.Options = m_options = value;
        }

        public RpcHubServer HubServer => m_ownerRpcHubServer;

        /// <summary>
        /// Peers that have not yet reported counts through a check-connection exchange are skipped,
        /// and the owner's own counts come last, keyed by the owner's HostId.
        /// </summary>
        public IEnumerable<KeyValuePair<string, IEnumerable<KeyValuePair<string, int>>>> GetLoadSummary()
        {
            foreach (var connection in m_connections)
            {
                var clients = connection.GatewayClientsByGroup;
                if (clients != null)
                    yield return new(connection.HostId, clients);
            }

            yield return new(m_ownerRpcHubServer.HostId, m_connectedClientsByGroup);
        }

        /// <summary>
        /// Passes GetInstance a factory that can build a new gateway under the given instance name
        /// when one is needed.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public new static RpcHubInterGateway GetInterGatewayInstance(string instanceName = "")
        {
            return GetInstance(instanceName, () => new RpcHubInterGateway(instanceName));
        }

        /// <summary>
        /// Number of gateway clients connected locally per group; StartInterGatewayAsync seeds each
        /// configured rebalance group with 0, and the check-connection exchange sends these counts
        /// to peers.
        /// </summary>
        internal ConcurrentDictionary<string, int> m_connectedClientsByGroup = new();

        protected RpcHubInterGateway(string instanceName)
            : base(instanceName)
        {
        }

        /// <summary>
        /// Order matters here: the owner is bound before any proxy, service, server or client is
        /// created, and URIs are fetched once up front to choose which peers to wake. A failed
        /// fetch is logged and treated as an empty list, unless the gateway is disposed, in which
        /// case startup stops quietly. A null HostId in the result throws, because the ordinal
        /// HostId ordering that splits the work between connecting and waking needs every id.
        /// </summary>
        protected internal virtual async Task StartInterGatewayAsync(
            RpcHubServer rpcHubServer,
            string hostId,
            RpcHubGetUrisToConnectTo getInterGatewayUris,
            RpcHubInterGatewayOptions interGatewayOptions)
        {
            using var logEntryExit = Log.Hub.TraceEntryExit(m_tcms, "RpcHubInterGateway.StartInterGatewayAsync");

            // Any other value is forced to 0 and a warning is logged, because the client side has
            // to reach every lower-ordered peer that the delegate returns.
            if (interGatewayOptions.MaxBaseUrisToConnectTo != 0)
            {
                interGatewayOptions.MaxBaseUrisToConnectTo = 0;
                Log.Hub.TraceWarning(m_tcms, $"RpcHubInterGateway.StartInterGatewayAsync - Coerced MaxBaseUrisToConnectTo = 0 because it's the only value supported by {nameof(RpcHubInterGateway)}.");
            }

            // Calling again with the same owner is allowed, but a different owner throws, so a
            // gateway serves only one hub server.
            lock (ThisLock)
            {
                if (m_ownerRpcHubServer != null && m_ownerRpcHubServer != rpcHubServer)
                    throw new InvalidOperationException("Already associated to a hub server.");

                m_ownerRpcHubServer = rpcHubServer;
            }

            try
            {
                // A failure while seeding the counters is only logged, so startup carries on with
                // whatever groups were added.
                if (rpcHubServer.Options.RebalanceGroups != null)
                    foreach (var item in rpcHubServer.Options.RebalanceGroups)
                    {
                        m_connectedClientsByGroup.TryAdd(item.Key, 0);
                    }
            }
            catch (Exception exception)
            {
                if (IsDisposed)
                    return;

                Log.Hub.TraceError(m_tcms, "RpcHubInterGateway.StartInterGatewayAsync - Error initializing ConnectedClientsByGroup: {0}", exception);
            }

            AddProxies(new RpcProxy<IRpcInterGateway>
            {
                m_serviceId = RpcInterGatewayServiceId
            });

            // Each connection gets its own target bound to the owner server, and the target
            // records its connection when the RPC layer reports Connected.
            AddServices(new RpcService<IRpcInterGateway, RpcInterGatewayTarget>(rpcConnection => new RpcInterGatewayTarget(m_ownerRpcHubServer))
            {
                m_serviceId = RpcInterGatewayServiceId
            });

            RpcHubUriInfo[] uriInfos;
            try
            {
                var enumerableUriInfos = await getInterGatewayUris(null).ConfigureAwait(false);

                uriInfos = enumerableUriInfos.ToVector();
            }
            catch (Exception exception)
            {
                if (IsDisposed)
                    return;

                Log.Hub.TraceError(m_tcms, "RpcHubInterGateway.StartInterGatewayAsync - GetInterGatewayUris failed. Error: {0}", exception);
                uriInfos = Array.Empty<RpcHubUriInfo>();
            }

            if (uriInfos.Any(uriInfo => uriInfo.HostId == null))
                throw new InvalidOperationException("The getInterGatewayUris delegate returned invalid data.HostId are all required to be non-null.");

            // A value of 0 means a default of a quarter of the processors with a floor of two: 16
            // processors give 4 threads, and 4 processors give max(2, 1) = 2.
            if (interGatewayOptions.ListenerThreads == 0)
                interGatewayOptions.ListenerThreads = Math.Max(2, Environment.ProcessorCount / 4);

            await StartServerAsync(hostId, interGatewayOptions).ConfigureAwait(false);

            // The client side calls this delegate again on each run, so peers that appear later
            // are picked up, and it keeps only peers whose HostId is ordinally lower than this
            // host's id.
            var interGatewayGetPeerUris = new RpcHubGetUrisToConnectTo(async _ =>
            {
                var uriInfos = await getInterGatewayUris(null).ConfigureAwait(false);

                return uriInfos.Where(uriInfo => string.CompareOrdinal(uriInfo.HostId, hostId) < 0);
            });

            await StartClientAsync(hostId, interGatewayGetPeerUris, interGatewayOptions, interGatewayOptions.WaitForFirstClientRun).ConfigureAwait(false);

            // Peers with a higher id are never connected to directly; they are woken, and they
            // connect back through their own client side.
            if (uriInfos.Length != 0)
            {
                var wakeUpList = new ConcurrentDictionary<string, RpcHubUriInfo>(StringComparer.OrdinalIgnoreCase);
                foreach (var uriInfo in uriInfos.Where(uriInfo => string.CompareOrdinal(uriInfo.HostId, hostId) > 0))
                {
                    wakeUpList.TryAdd(uriInfo.HostId, uriInfo);
                }

                // Retrying starts with the count at 1 because the first attempt has already
                // happened; the retry runs in the background and startup does not wait for it.
                if (await WakeUpPeersAsync( wakeUpList).ConfigureAwait(false))
                    _ = Task.Factory.StartNew(() => RetryWakeUpPeersAsync(getInterGatewayUris, wakeUpList, 1), CancellationToken.None, TaskCreationOptions.LongRunning, TaskScheduler.Default);
            }
            else
                _ = Task.Factory.StartNew(() => RetryWakeUpPeersAsync(getInterGatewayUris, null, 0), CancellationToken.None, TaskCreationOptions.LongRunning, TaskScheduler.Default);
        }

        /// <summary>
        /// Each pass first waits a Fibonacci-growing delay. Without a list it fetches the URIs and
        /// collects the higher-ordered peers. With a list it drops hosts that already appear in
        /// Connections, because those peers have connected back. The loop ends when the list
        /// empties, when a wake-up round leaves nothing, after the normal path sees the count at
        /// 10, or when the error path sees it at 35. Both paths increment the same counter.
        /// </summary>
        private async Task RetryWakeUpPeersAsync(RpcHubGetUrisToConnectTo getInterGatewayUris, ConcurrentDictionary<string, RpcHubUriInfo>? wakeUpList, int retryCount)
        {
            using var logEntryExit = Log.Hub.TraceEntryExit(m_tcms, "RpcHubInterGateway.RetryWakeUpPeersAsync");

            var fibonacciTimeSpan = new FibonacciTimeSpan();

            while (true)
            {
                await StaticThreadPoolDeferredScheduler.Instance.Delay(fibonacciTimeSpan.GetNext()).ConfigureAwait(false);

                try
                {
                    if (wakeUpList == null)
                    {
                        // A null list is only replaced once at least one higher-ordered peer is
                        // found; until then the next pass fetches again.
                        var uris = await getInterGatewayUris(null).ConfigureAwait(false);

                        foreach (var uriInfo in uris.Where(uriInfo => string.CompareOrdinal(uriInfo.HostId, m_hostId) > 0))
                        {
                            wakeUpList ??= new ConcurrentDictionary<string, RpcHubUriInfo>(StringComparer.OrdinalIgnoreCase);
                            wakeUpList.TryAdd(uriInfo.HostId, uriInfo);
                        }
                    }
                    else
                    {
                        foreach (var connection in Connections)
                        {
                            _ = wakeUpList.TryRemove(connection.Key, out _);
                        }
                    }

                    if (wakeUpList != null)
                    {
                        if (wakeUpList.IsEmpty)
                            return;

                        if (!await WakeUpPeersAsync(wakeUpList).ConfigureAwait(false))
                            return;
                    }

                    // Starting from 0, the eleventh normal pass sees 10 and stops; starting from
                    // 1, the tenth pass does.
                    if (retryCount++ == 10)
                        return;
                }
                catch (Exception exception)
                {
                    if (IsDisposed)
                        return;

                    if (retryCount++ == 35)
                    {
                        Log.Hub.TraceError(m_tcms, "RpcHubInterGateway.RetryWakeUpPeersAsync - Last attempt {0} failed. Error: {1}", retryCount, exception);

                        return;
                    }

                    Log.Hub.TraceWarning(m_tcms, "RpcHubInterGateway.RetryWakeUpPeersAsync - Attempt {0} failed. Ignoring error: {1}", retryCount, exception);
                }
            }
        }

        /// <summary>
        /// Every listed peer is contacted in parallel, and a peer is removed from the shared list
        /// only when its exact wake-up rejection is recognised. Peers that accept, fail, or already
        /// have a connection stay listed, and a later retry pass removes connected hosts. The
        /// result tells the caller whether anything remains to retry.
        /// </summary>
        private async Task<bool> WakeUpPeersAsync(ConcurrentDictionary<string, RpcHubUriInfo> wakeUpList)
        {
            await Task.WhenAll(wakeUpList.Select(async item =>
            {
                var uriInfo = item.Value;

                Log.Hub.TraceEntry(m_tcms, "RpcHubInterGateway.WakeUpPeersAsync - Attempt to wakeup: \"{0}\"", uriInfo.HostId);

                var succeeded = false;

                try
                {
                    RpcConnection? rpcConnection = null;

                    try
                    {
                        // A host that is already in Connections needs no wake-up, so nothing is
                        // sent to it on this pass.
                        if (!Connections.ContainsKey(uriInfo.HostId))
                        {
                            // The header carries this host's id, which the peer compares against
                            // its own id to decide whether to reject the connection and connect
                            // back.
                            var connectOptions = new ConnectOptions
                            {
                                Proxy = DefaultWebProxy,
                                TraceExceptions = false,
                            }.SetRequestHeader("X-RpcHub-HostId", m_hostId);

                            rpcConnection = await Owner.ConnectAsync(uriInfo.Uri, connectOptions).ConfigureAwait(false);
                        }
                    }
                    catch (Exception exception)
                    {
                        // Only the exact rejection chain counts as success: a
                        // ConnectionRejectedException carrying the shared description, wrapping a
                        // WebSocketException that wraps a WebException whose message contains the
                        // status passed to Reject, each with the HResult values tested here. Any
                        // other failure leaves the peer in the list.
                        if (exception is ConnectionRejectedException connectionRejectedException
                            && connectionRejectedException.HResult == unchecked((int)0x80131500)
                            && connectionRejectedException.Message == RpcGatewayServerAcceptConnectionRejectedDescription
                            && connectionRejectedException.InnerException is WebSocketException webSocketException
                            && webSocketException.HResult == unchecked((int)0x80004005)
                            && webSocketException.WebSocketErrorCode == WebSocketError.Success
                            && webSocketException.InnerException is WebException webException
                            && webException.HResult == unchecked((int)0x80131509)
                            && webException.Message.Contains("(409)"))
                        {
                            succeeded = true;

                            _ = wakeUpList.TryRemove(uriInfo.HostId, out var _);
                        }
                        else
                        {
                            _ = IsDisposed;
                        }
                    }

                    // A peer that accepts the wake-up connection is disconnected straight away,
                    // because the lasting link is opened from the other side.
                    if (rpcConnection != null)
                        await rpcConnection.DisconnectAsync().ConfigureAwait(false);
                }
                finally
                {
                    Log.Hub.TraceExit(m_tcms, "RpcHubInterGateway.WakeUpPeersAsync - Attempt to wakeup: \"{0}\". Succeeded={1}", uriInfo.HostId, succeeded);
                }              
            })).ConfigureAwait(false);

            // Indicates whether to reschedule
            return !wakeUpList.IsEmpty;
        }

        /// <summary>
        /// Runs in two steps: the new gateway client is first sent every current peer connection as
        /// an added virtual connection under the local connections revision. All peers are then
        /// told about the new gateway client under the revision supplied by the server. When there
        /// are no peer connections, the method returns before sending anything to either side.
        /// </summary>
        internal void SendUpdatesForNewGatewayClient(RpcHubConnection newGatewayClientConnection, long serverConnectionsRevision)
        {
            // The connections array is read once, so the count checked, the list sent and the log
            // all use the same set.
            var connections = m_connections;
            long connectionsRevision;

            lock (ThisLock)
            {
                if (connections.Length == 0)
                    return;

                connectionsRevision = m_connectionsRevision;
            }

            var request = new RpcGatewayClientUpdateConnectionsRequest
            {
                Revision = connectionsRevision,
                Added = connections.Select(c => new RpcInterGatewayVirtualConnectionInfo(c.HostId, c.ConnectionId, c.RpcHubVersion.ToString(), c.ConnectSequence, c.ConnectTime)),
            };

            // Note: It's not efficient to log every message on a busy server
            if (connections.Length <= 100)
                Log.Hub.TraceVerbose(m_tcms, "RpcHubServer.SendUpdatesForNewGatewayClient - Updating gateway client: [{0}] with Added: {1} Connection(s): {2},\nConnectionsRevision={3}", newGatewayClientConnection, connections.Length, "\n{\n   " + string.Join(",\n   ", connections.Select(c => "[" + c + "]")) + "\n}", connectionsRevision);
            else
                Log.Hub.TraceVerbose(m_tcms, "RpcHubServer.SendUpdatesForNewGatewayClient - Updating gateway client: [{0}] with Added: {1} Connection(s), ConnectionsRevision={2}", newGatewayClientConnection, connections.Length, connectionsRevision);

            // Send to new gateway-client-connection
            {
                var clientService = newGatewayClientConnection.GetChannel<IRpcGatewayClient>(RpcGatewayClientServiceId);

                clientService.UpdateConnectionsOneWay(request);
            }

            // Send info about the new gateway-client-connection to all peers
            var request2 = new RpcInterGatewayUpdateConnectionsRequest
            {
                Revision = serverConnectionsRevision,
                Added = new[] { new RpcInterGatewayVirtualConnectionInfo(newGatewayClientConnection.HostId, newGatewayClientConnection.ConnectionId, newGatewayClientConnection.RpcHubVersion.ToString(), newGatewayClientConnection.ConnectSequence, newGatewayClientConnection.ConnectTime) },
            };

            ForEachConnectionOneWay(peerConnection =>
            {
                Log.Hub.TraceVerbose(m_tcms, "RpcHubServer.SendUpdatesForNewGatewayClient - Updating peer: [{0}] with Added: [{1}], ConnectionsRevision={2}", peerConnection, newGatewayClientConnection, serverConnectionsRevision);

                var service = peerConnection.GetChannel<IRpcInterGateway>(RpcInterGatewayServiceId);

                service.UpdateConnectionsOneWay(request2);
            });
        }

        /// <summary>
        /// Rebalancing starts only once the timer sequence has run for at least the owner's
        /// RebalanceInterval and rebalance groups are configured. Errors, including those from the
        /// base handler, are logged unless the gateway is disposed, so the timer callback never
        /// throws.
        /// </summary>
        protected override async Task OnSequencedTimerAsync(SequencedTimerEventArgs e)
        {
            try
            {
                await base.OnSequencedTimerAsync(e).ConfigureAwait(false);

                var elapsed = e.ElapsedSinceSequenceStart;

                Log.Hub.TraceInformation(m_tcms, "RpcHubInterGateway.OnSequencedTimerAsync - ElapsedSinceSequenceStart={0}", elapsed.TotalSeconds);

                if (elapsed >= m_ownerRpcHubServer.Options.RebalanceInterval)
                {
                    if (m_ownerRpcHubServer.Options.RebalanceGroups != null)
                        m_ownerRpcHubServer.RebalanceGatewayClients();
                }
            }
            catch (Exception exception)
            {
                if (!IsDisposed)
                    Log.Hub.TraceError(m_tcms, "RpcHubInterGateway.OnSequencedTimerAsync - Error: {0}", exception);
            }
        }

        protected override async Task OnClientConnectingAsync(RpcHubClientConnectingEventArgs eventArgs)
        {
            using var logEntryExit = Log.Hub.TraceEntryExit(m_tcms, "RpcHubInterGateway.OnClientConnectingAsync");

            await base.OnClientConnectingAsync(eventArgs).ConfigureAwait(false);
        }

        protected override async Task OnClientConnectingFailedAsync(RpcHubClientConnectingFailedEventArgs eventArgs)
        {
            using var logEntryExit = Log.Hub.TraceEntryExit(m_tcms, "RpcHubInterGateway.OnClientConnectingFailedAsync");

            await base.OnClientConnectingFailedAsync(eventArgs).ConfigureAwait(false);
        }

        protected override async Task OnClientConnectionAcceptedAsync(RpcHubClientConnectionAcceptedEventArgs eventArgs)
        {
            using var logEntryExit = Log.Hub.TraceEntryExit(m_tcms, "RpcHubInterGateway.OnClientConnectionAcceptedAsync");

            await base.OnClientConnectionAcceptedAsync(eventArgs).ConfigureAwait(false);
        }

        /// <summary>
        /// The base handler runs first, so the peer connection is registered before the owner tells
        /// its gateway clients about the new virtual server.
        /// </summary>
        protected override async Task OnClientConnectedAsync(RpcHubClientConnectedEventArgs eventArgs)
        {
            using var logEntryExit = Log.Hub.TraceEntryExit(m_tcms, "RpcHubInterGateway.OnClientConnectedAsync");
            
            await base.OnClientConnectedAsync(eventArgs).ConfigureAwait(false);

            m_ownerRpcHubServer.MulticastAddedVirtualServerToAllGatewayClients(eventArgs.Connection);
        }

        /// <summary>
        /// The removal is announced before the base handler runs, and the finally block makes sure
        /// the base handler still runs if the announcement throws.
        /// </summary>
        protected override async Task OnClientDisconnectedAsync(RpcHubClientDisconnectedEventArgs eventArgs)
        {
            using var logEntryExit = Log.Hub.TraceEntryExit(m_tcms, "RpcHubInterGateway.OnClientDisconnectedAsync");

            try
            {
                m_ownerRpcHubServer.MulticastRemovedVirtualServerToAllGatewayClients(eventArgs.Connection);
            }
            finally
            {
                await base.OnClientDisconnectedAsync(eventArgs).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// A caller whose HostId sorts lower is treating this call as a wake-up, so the call is
        /// rejected with the shared description and the timer is scheduled at once. That lets this
        /// host's client side reach the caller sooner. Callers that sort equal or higher go through
        /// the normal accept path.
        /// </summary>
        protected override async Task OnServerAcceptConnectionAsync(RpcHubServerAcceptConnectionEventArgs eventArgs)
        {
            using var logEntryExit = Log.Hub.TraceEntryExit(m_tcms, "RpcHubInterGateway.OnServerAcceptConnectionAsync");

            if (string.CompareOrdinal(eventArgs.HostId, m_hostId) < 0)
            {
                eventArgs.Reject(409, RpcGatewayServerAcceptConnectionRejectedDescription);

                Log.Hub.TraceInformation(m_tcms, "RpcHubClient.OnServerAcceptConnectionAsync - Wakeup call received");

                await m_sequencedTimer.ScheduleInAsync(TimeSpan.Zero, repeatAtFullEveryInterval: true, discardProcessedSequencesAtFullInterval: true).ConfigureAwait(false);
            }
            else
                await base.OnServerAcceptConnectionAsync(eventArgs).ConfigureAwait(false);
        }

        protected override async Task OnServerConnectingAsync(RpcHubServerConnectedEventArgs eventArgs)
        {
            using var logEntryExit = Log.Hub.TraceEntryExit(m_tcms, "RpcHubInterGateway.OnServerConnectingAsync");

            await base.OnServerConnectingAsync(eventArgs).ConfigureAwait(false);
        }

        /// <summary>
        /// The base handler runs before the multicast, as in OnClientConnectedAsync.
        /// </summary>
        protected override async Task OnServerConnectedAsync(RpcHubServerConnectedEventArgs eventArgs)
        {
            using var logEntryExit = Log.Hub.TraceEntryExit(m_tcms, "RpcHubInterGateway.OnServerConnectedAsync");

            await base.OnServerConnectedAsync(eventArgs).ConfigureAwait(false);

            m_ownerRpcHubServer.MulticastAddedVirtualServerToAllGatewayClients(eventArgs.Connection);
        }

        protected override async Task OnServerDisconnectedAsync(RpcHubServerDisconnectedEventArgs eventArgs)
        {
            using var logEntryExit = Log.Hub.TraceEntryExit(m_tcms, "RpcHubInterGateway.OnServerDisconnectedAsync");

            try
            {
                m_ownerRpcHubServer.MulticastRemovedVirtualServerToAllGatewayClients(eventArgs.Connection);
            }
            finally
            {
                await base.OnServerDisconnectedAsync(eventArgs).ConfigureAwait(false);
            }
        }

        protected override RpcClient CreateInternalRpcClient()
        {
            return new InterGatewayRpcClient(this, m_rpcOptions);
        }

        protected override RpcServer CreateInternalRpcServer()
        {
            return new InterGatewayRpcServer(this, m_rpcOptions);
        }

        /// <summary>
        /// Reports back to the peer the message came from that the destination connection id was
        /// not found here; send errors are logged unless the gateway is disposed.
        /// </summary>
        internal void PropagateGatewayDestinationNotFound(RpcHubConnection interGatewayConnection, string connectionId)
        {
            using var logEntryExit = Log.Hub.TraceEntryExit(m_tcms, "RpcHubInterGateway.PropagateGatewayDestinationNotFound - From: [{0}], ConnectionId=\"{1}\"", interGatewayConnection, connectionId);

            try
            {
                var service = interGatewayConnection.GetChannel<IRpcInterGateway>(RpcInterGatewayServiceId);

                service.DispatchFailedOneWay(new RpcGatewayDispatchFailedRequest { ConnectionId = connectionId });
            }
            catch (Exception exception)
            {
                if (!IsDisposed)
                    Log.Hub.TraceError(m_tcms, "RpcHubInterGateway.PropagateGatewayDestinationNotFound - Error: {0}", exception);
            }
        }

        /// <summary>
        /// The connection id is looked up among the internal client's connections first and then
        /// among the internal server's. If it is found, that peer is told which server connection
        /// failed to dispatch. An unknown id sends nothing.
        /// </summary>
        internal void PropagateClientDispatchFailed(RpcHubConnection serverConnection, string connectionId)
        {
            using var logEntryExit = Log.Hub.TraceEntryExit(m_tcms, "RpcHubInterGateway.PropagateClientDispatchFailed - From: [{0}]", serverConnection);

            try
            {
                if (m_rpcClient.m_connections.TryGetValue(connectionId, out var clientRpcConnection) || m_rpcServer.m_connections.TryGetValue(connectionId, out clientRpcConnection))
                {
                    var proxy = clientRpcConnection.GetProxy<IRpcInterGateway>(RpcInterGatewayServiceId);

                    proxy.ClientDispatchFailedOneWay(new RpcGatewayDispatchFailedRequest { ConnectionId = serverConnection.ConnectionId });
                }
            }
            catch (Exception exception)
            {
                if (!IsDisposed)
                    Log.Hub.TraceError(m_tcms, "RpcHubInterGateway.PropagateClientDispatchFailed - Error: {0}", exception);
            }
        }

        /// <summary>
        /// The three check-connection hooks form one exchange: the caller attaches its local group
        /// counts, the callee stores them on the connection and replies with its own, and the
        /// caller stores the reply. Afterwards both sides hold each other's counts on their
        /// RpcHubConnection.
        /// </summary>
        internal override void BeforeCheckConnection(RpcHubCheckConnectionRequest request)
        {
            request.GatewayClientsByGroup = m_connectedClientsByGroup.CollectionToVector();
        }

        internal override void HandleCheckConnection(RpcHubConnection rpcHubConnection, RpcHubCheckConnectionRequest request, RpcHubCheckConnectionReply reply)
        {
            rpcHubConnection.GatewayClientsByGroup = request.GatewayClientsByGroup;

            reply.GatewayClientsByGroup = m_connectedClientsByGroup.CollectionToVector();
        }

        internal override void AfterCheckConnection(RpcHubConnection rpcHubConnection, RpcHubCheckConnectionReply reply)
        {
            rpcHubConnection.GatewayClientsByGroup = reply.GatewayClientsByGroup;
        }

        /// <summary>
        /// The first entry matching the group in each peer's reported counts is added, and then the
        /// local count; a group missing locally adds 0. For example, peers reporting 3 and 5 with 2
        /// local give 10.
        /// </summary>
        internal int GetTotalGatewayClients(string groupName)
        {
            Log.Hub.TraceEntry(m_tcms, "RpcHubInterGateway.GetTotalGatewayClients - [GroupName={0}]", groupName);

            var peersTotal = 0;

            foreach (var connection in m_connections)
            {
                var clients = connection.GatewayClientsByGroup;
                if (clients != null)
                    foreach (var pair in clients)
                    {
                        if (pair.Key == groupName)
                        {
                            peersTotal += pair.Value;
                            Log.Hub.TraceVerbose(m_tcms, "RpcHubInterGateway.GetTotalGatewayClients - [GroupName={0}, HostId='{1}, Load={2}, PeersTotal={3}]", groupName, connection.HostId, pair.Value, peersTotal);
                            break;
                        }
                    }
            }

            m_connectedClientsByGroup.TryGetValue(groupName, out var connectedLocal);

            var result = connectedLocal + peersTotal;
            
            Log.Hub.TraceVerbose(m_tcms, "RpcHubInterGateway.GetTotalGatewayClients - [GroupName={0}, HostId='{1}, Load={2}, PeersTotal={3}]", groupName, m_hostId, connectedLocal, result);
            Log.Hub.TraceExit(m_tcms, "RpcHubInterGateway.GetTotalGatewayClients - [GroupName={0}, Peers={1}, Mine={2}, Result={3}]", groupName, peersTotal, connectedLocal, result);

            return result;
        }

        /// <summary>
        /// Only peers are compared; the local host is not a candidate, so the caller has to weigh
        /// its own load separately. A tie keeps the peer found first, and the scan stops at the
        /// first load of 0. For example, peers A:4, B:1 and C:0 give (C, 0). If no peer reports the
        /// group, the result is (null, int.MaxValue).
        /// </summary>
        internal KeyValuePair<string?, int> GetLeastLoadedServer(string groupName)
        {
            Log.Hub.TraceEntry(m_tcms, "RpcHubInterGateway.GetLeastLoadedServer - [GroupName={0}]", groupName);

            string? result = null;
            var min = int.MaxValue;
            foreach (var connection in m_connections)
            {
                var clients = connection.GatewayClientsByGroup;
                if (clients != null)
                {
                    foreach (var pair in clients)
                    {
                        if (pair.Key == groupName)
                        {
                            if (pair.Value < min)
                            {
                                min = pair.Value;
                                result = connection.HostId;
                            }

                            Log.Hub.TraceVerbose(m_tcms, "RpcHubInterGateway.GetLeastLoadedServer - [GroupName={0}, HostId='{1}, Load={2}, Min={3}]", groupName, connection.HostId, pair.Value, min);

                            break;
                        }
                    }

                    // No load can be lower than 0, so the remaining peers are not scanned.
                    if (min == 0)
                        break;
                }
            }

            Log.Hub.TraceExit(m_tcms, "RpcHubInterGateway.GetLeastLoadedServer - [GroupName={0}, Result='{1}', Min={2}]", groupName, result, min);

            return new (result, min);
        }

        /// <summary>
        /// Called through RpcInterGatewayTarget when a peer announces a rebalance. Only a strictly
        /// newer timestamp replaces the stored claim; equal or older ones are logged and ignored,
        /// so every host ends up keeping the latest claim it has seen.
        /// </summary>
        void BeforeRebalanceOneWay(RpcHubConnection interGatewayConnection, RpcGatewayBeforeRebalanceRequest request)
        {
            try
            {
                lock (ThisLock)
                {
                    if (request.Timestamp > m_lastRebalance)
                    {
                        m_lastRebalance = request.Timestamp;
                        m_lastRebalanceHostId = interGatewayConnection.HostId;

                        Log.Hub.TraceInformation(m_tcms, $"{nameof(RpcHubInterGateway)}.{nameof(BeforeRebalanceOneWay)} - Update [LastRebalance='{{0}}', LastRebalanceHostId={{1}}]", m_lastRebalance, m_lastRebalanceHostId);
                    }
                    else
                        Log.Hub.TraceInformation(m_tcms, $"{nameof(RpcHubInterGateway)}.{nameof(BeforeRebalanceOneWay)} - Keep [LastRebalance='{{0}}', LastRebalanceHostId={{1}}] Ignore request with [LastRebalance='{{2}}', LastRebalanceHostId={{3}}]", m_lastRebalance, m_lastRebalanceHostId, request.Timestamp, interGatewayConnection.HostId);
                }
            }
            catch (Exception exception)
            {
                if (!IsDisposed)
                    Log.Hub.TraceError(m_tcms, $"{nameof(RpcHubInterGateway)}.{nameof(BeforeRebalanceOneWay)} - From: [{{0}}]. Error: {{1}}", interGatewayConnection, exception);
            }
        }

        /// <summary>
        /// Returns the HostId of the recent claimant while the last claim is younger than
        /// RebalanceInterval, which can be this host's own id. Otherwise it records a new claim for
        /// the owner and returns null to mean that the caller may rebalance. For example, with a
        /// 60-second interval and a claim made 20 seconds ago, the method returns that claim's
        /// HostId.
        /// </summary>
        internal string? AdvertiseRebalanceIntent()
        {
            DateTime localEpoch;

            lock (ThisLock)
            {
                // The clock is read inside the lock, so the check and the new claim use the same
                // instant, and that same instant is then sent to peers.
                localEpoch = DateTime.UtcNow;

                var elapsedSinceLastRebalance = localEpoch - m_lastRebalance;
                if (elapsedSinceLastRebalance < m_ownerRpcHubServer.Options.RebalanceInterval)
                {
                    Log.Hub.TraceVerbose(m_tcms, "RpcHubInterGateway.CanRebalance - Return: '{0}' because it advertised at {1} ({2} seconds ago)", m_lastRebalanceHostId, m_lastRebalance, elapsedSinceLastRebalance.TotalSeconds);

                    return m_lastRebalanceHostId;
                }

                m_lastRebalance = localEpoch;
                m_lastRebalanceHostId = m_ownerRpcHubServer.HostId;
            }

            // The timestamp is sent to peers outside the lock. A failure for one peer is logged
            // and the loop moves on to the next, so the other peers still learn of the claim.
            foreach (var connection in m_connections)
            {
                try
                {
                    Log.Hub.TraceVerbose(m_tcms, "RpcHubInterGateway.CanRebalance - Advertising rebalance intent to: '{0}'", connection.HostId);

                    var service = connection.GetChannel<IRpcInterGateway>(RpcInterGatewayServiceId);

                    service.BeforeRebalanceOneWay(new RpcGatewayBeforeRebalanceRequest { Timestamp = localEpoch });
                }
                catch (Exception exception)
                {
                    if (!IsDisposed)
                        Log.Hub.TraceError(m_tcms, "RpcHubInterGateway.AdvertiseRebalanceIntent - Error: {0}", exception);
                }
            }

            return null;
        }

        /// <summary>
        /// Before any claim has been recorded, this is measured from DateTime.MinValue and so is
        /// very large.
        /// </summary>
        internal TimeSpan TimeElapsedSinceLastRebalance()
        {
            TimeSpan result;

            lock (ThisLock)
            {
                result = DateTime.UtcNow - m_lastRebalance;
            }

            Log.Hub.TraceVerbose(m_tcms, "RpcHubInterGateway.CanRebalance - Return: {0}", result);

            return result;
        }

        /// <summary>
        /// Returns the last claimant's HostId when it is another host, or null when the owner made
        /// the last claim. A null stored id also differs from the owner's id, so in that case null
        /// is returned through the first branch.
        /// </summary>
        internal string? CanRebalance()
        {
            lock (ThisLock)
            {
                if (m_ownerRpcHubServer.m_hostId != m_lastRebalanceHostId)
                {
                    Log.Hub.TraceVerbose(m_tcms, "RpcHubInterGateway.CanRebalance - HostId='{0}' LastRebalanceHostId='{1}'", m_ownerRpcHubServer.m_hostId, m_lastRebalanceHostId);

                    return m_lastRebalanceHostId;
                }

                Log.Hub.TraceVerbose(m_tcms, "RpcHubInterGateway.CanRebalance - Return null because LastRebalanceHostId='{0}' has not changed", m_lastRebalanceHostId);

                return null;
            }
        }

        /// <summary>
        /// Inbound side of the inter-gateway service: one instance per connection. It records that
        /// connection's RpcHubConnection from the Tag when the RPC layer reports Connected as
        /// client or as server, and then forwards each one-way call to the owner server along with
        /// that connection.
        /// </summary>
        sealed class RpcInterGatewayTarget : IRpcInterGateway, IRpcClientService, IRpcServerService
        {
            readonly RpcHubServer m_rpcHubServer;
            RpcHubConnection? m_rpcHubConnection;

            public RpcInterGatewayTarget(RpcHubServer rpcHubServer)
            {
                m_rpcHubServer = rpcHubServer;
            }

            void IRpcClientService.Connected(RpcService rpcService, RpcClientConnectedEventArgs eventArgs)
            {
                if (rpcService == null)
                    throw new ArgumentNullException(nameof(rpcService));

                if (eventArgs == null)
                    throw new ArgumentNullException(nameof(eventArgs));

                // The Tag is cast to RpcHubConnection, so the connection has to carry its hub
                // connection in the Tag by this point.
                m_rpcHubConnection = (RpcHubConnection)eventArgs.Connection.Tag!;
            }

            void IRpcServerService.Connected(RpcService rpcService, RpcServerConnectedEventArgs eventArgs)
            {
                if (rpcService == null)
                    throw new ArgumentNullException(nameof(rpcService));

                if (eventArgs == null)
                    throw new ArgumentNullException(nameof(eventArgs));

                m_rpcHubConnection = (RpcHubConnection)eventArgs.Connection.Tag!;
            }

            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            void IRpcInterGateway.UpdateConnectionsOneWay(RpcInterGatewayUpdateConnectionsRequest request)
            {
                m_rpcHubServer.UpdateVirtualConnections(m_rpcHubServer.m_rpcServer, false, m_rpcHubConnection!, request);
            }

            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            void IRpcInterGateway.DispatchFailedOneWay(RpcGatewayDispatchFailedRequest request)
            {
                m_rpcHubServer.OnServerDispatchFailed(m_rpcHubConnection!, request.ConnectionId!);
            }

            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            void IRpcInterGateway.ClientDispatchFailedOneWay(RpcGatewayDispatchFailedRequest request)
            {
                m_rpcHubServer.HandleClientDispatchFailed(m_rpcHubConnection!, request.ConnectionId!);
            }

            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            void IRpcInterGateway.BeforeRebalanceOneWay(RpcGatewayBeforeRebalanceRequest request)
            {
                // Goes through the owner server's m_interGateway rather than this class directly,
                // so that field must be set on the owner when a rebalance announcement arrives.
                m_rpcHubServer.m_interGateway!.BeforeRebalanceOneWay(m_rpcHubConnection!, request);
            }
        }

        /// <summary>
        /// Internal RPC client for peer links: it sends through gateway transports and forwards
        /// messages to connections held by the owner's RPC server.
        /// </summary>
        sealed class InterGatewayRpcClient : RpcHubClient.InternalRpcClient
        {
            private readonly RpcHubInterGateway m_rpcHubInterGateway;
            /// <summary>
            /// Holds the owner server's connection dictionary. It is taken once in the constructor
            /// and replaced with the server's current dictionary each time that server stops.
            /// </summary>
            private ConcurrentDictionary<string, RpcConnection> m_rpcServerConnections;

            public InterGatewayRpcClient(RpcHubClient rpcHubInterGateway,  RpcOptions rpcOptions)
                : base(rpcHubInterGateway, rpcOptions)
            {
                m_rpcHubInterGateway = (RpcHubInterGateway)rpcHubInterGateway;

                var rpcServer = m_rpcHubInterGateway.m_ownerRpcHubServer.m_rpcServer;

                rpcServer.StoppedAsync += e =>
                {
                    _ = Interlocked.Exchange(ref m_rpcServerConnections, rpcServer.m_connections);

                    return Task.CompletedTask;
                };

                // The field is still null during construction, so this store always succeeds;
                // CompareExchange keeps it from overwriting a value that the Stopped handler may
                // already have set.
                _ = Interlocked.CompareExchange(ref m_rpcServerConnections, rpcServer.m_connections, null);
            }

            internal override RpcWebSocketTransport CreateTransport(System.Net.WebSockets.WebSocket webSocket)
            {
                return new RpcGatewayTransport(webSocket, m_options.m_sendMultipleAcks, m_sendQueueThreadPool);
            }

            /// <summary>
            /// The Guid is looked up in its default string form; if no connection matches, null is
            /// returned.
            /// </summary>
            internal override RpcConnection LookupConnectionForForwarding(Guid connectionId)
            {
                m_rpcServerConnections.TryGetValue(connectionId.ToString(), out var rpcConnection);

                return rpcConnection!;
            }

            /// <summary>
            /// The failure is reported back over the peer connection the message came in on, using
            /// its RpcHubConnection Tag.
            /// </summary>
            internal override void HandleGatewayDestinationNotFound(RpcConnection rpcConnection, string destinationId)
            {
                m_rpcHubInterGateway.PropagateGatewayDestinationNotFound((RpcHubConnection)rpcConnection.Tag!, destinationId);
            }
        }

        /// <summary>
        /// Server-side counterpart of InterGatewayRpcClient: it tracks the owner's connections,
        /// creates transports and reports unknown destinations in the same way.
        /// </summary>
        internal class InterGatewayRpcServer : RpcHubServer.InternalRpcServer
        {
            private readonly RpcHubInterGateway m_rpcHubInterGateway;
            private ConcurrentDictionary<string, RpcConnection> m_rpcServerConnections;

            public InterGatewayRpcServer(RpcHubServer rpcHubInterGateway, RpcOptions rpcOptions)
                : base(rpcHubInterGateway, rpcOptions)
            {
                m_rpcHubInterGateway = (RpcHubInterGateway)rpcHubInterGateway;

                var rpcServer = m_rpcHubInterGateway.m_ownerRpcHubServer.m_rpcServer;

                rpcServer.StoppedAsync += e =>
                {
                    _ = Interlocked.Exchange(ref m_rpcServerConnections, rpcServer.m_connections);

                    return Task.CompletedTask;
                };

                // The same one-time initial capture as in the client; the Stopped handler
                // refreshes it later.
                _ = Interlocked.CompareExchange(ref m_rpcServerConnections, rpcServer.m_connections, null);
            }

            internal override RpcWebSocketTransport CreateTransport(System.Net.WebSockets.WebSocket webSocket)
            {
                return new RpcGatewayTransport(webSocket, m_options.m_sendMultipleAcks, m_sendQueueThreadPool);
            }

            /// <summary>
            /// A connection id that is unknown to the owner server returns null.
            /// </summary>
            internal override RpcConnection LookupConnectionForForwarding(Guid connectionId)
            {
                m_rpcServerConnections.TryGetValue(connectionId.ToString(), out var rpcConnection);

                return rpcConnection!;
            }

            internal override void HandleGatewayDestinationNotFound(RpcConnection rpcConnection, string destinationId)
            {
                m_rpcHubInterGateway.PropagateGatewayDestinationNotFound((RpcHubConnection)rpcConnection.Tag!, destinationId);
            }
        }
    }
}
