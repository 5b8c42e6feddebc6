using Obrotro.Diagnostics.Tracing;
using Obrotro.Networking.WebSocket.Core;
using Obrotro.Networking.WebSocket.Rpc;
using Obrotro.Networking.WebSocket.Tracing;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;

namespace Obrotro.Networking.WebSocket.Hub
{
    /// <summary>
    /// <para>An event-based, bi-directional RPC Hub Client abstraction over a WebSocket</para>
    /// </summary>
    public partial class RpcHubClient : IDisposable
        , IHaveRpcRequestReplyInspectors // This interface exposes generic rpc request/reply interception methods. See RpcRequestReplyInspectors
    {
        #region Rpc service methods

        #region IRpcHubClient Service Endpoint public surface

        /// <summary>
        /// <para>Gets/sets the client request out inspector. Passes an <see cref="RpcMessageInfo"/> immediately 
        /// before queuing an <see cref="RpcRequest"/> for sending for round-trip calls.</para>
        /// <para> The DynamicProperty values in the inspector are carried by the RPC request and can be extracted on
        /// the server side using the <see cref="IRpcRequestInInspector"/></para>
        /// </summary>
        public IRpcRequestOutInspector ClientRequestOutInspector
        {
            // All four Client*Inspector properties forward straight to the underlying RPC client,
            // so a value set here replaces the one on m_rpcClient. They hold no state of their
            // own.
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => m_rpcClient.RequestOutInspector;
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            set => m_rpcClient.RequestOutInspector = value;
        }

        /// <summary>
        /// <para>Gets/sets the client request in inspector. Passes an <see cref="RpcMessageInfo"/> inspector on behalf 
        /// of <see cref="RpcDispatchTask"/>.</para>
        /// <para>The DynamicProperty values in the inspector are coming from the RPC request, and can be set on the 
        /// server side using a <see cref="IRpcRequestInInspector"/> on the server.</para>
        /// </summary>
        public IRpcRequestInInspector ClientRequestInInspector
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => m_rpcClient.RequestInInspector;
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            set => m_rpcClient.RequestInInspector = value;
        }

        /// <summary>
        /// <para>Gets/sets the client reply out inspector. Passes an <see cref="RpcMessageInfo"/> inspector 
        /// immediately before queuing the <see cref="RpcReply"/> for sending and on behalf of <see cref="RpcDispatchTask"/>.</para>
        /// <para>The DynamicProperty values in the inspector are carried by the RPC reply and can be read on the 
        /// sending side using the <see cref="IRpcReplyInInspector"/>.</para>
        /// </summary>
        public IRpcReplyOutInspector ClientReplyOutInspector
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => m_rpcClient.ReplyOutInspector;
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            set => m_rpcClient.ReplyOutInspector = value;
        }

        /// <summary>
        /// <para>Gets/sets the client reply in inspector. Passes an <see cref="RpcMessageInfo"/> inspector immediately 
        /// after receiving a reply.</para>
        /// <para>The DynamicProperty values in the inspector are coming from the RPC reply, and can be set on the 
        /// sending side using a <see cref="IRpcReplyOutInspector"/>.</para>
        /// </summary>
        public IRpcReplyInInspector ClientReplyInInspector
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => m_rpcClient.ReplyInInspector;
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            set => m_rpcClient.ReplyInInspector = value;
        }

        /// <summary>
        /// Gets/sets the request out inspector. Same as <see cref="ClientRequestOutInspector"/>.
        /// </summary>
        public virtual IRpcRequestOutInspector RequestOutInspector
        {
            // The virtual inspector properties forward to the Client* properties. An override that
            // stores its own value would bypass m_rpcClient, and the RPC client would never see
            // it.
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => ClientRequestOutInspector;
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            set => ClientRequestOutInspector = value;
        }

        /// <summary>
        /// Gets/sets the request in inspector. Same as <see cref="ClientRequestInInspector"/>.
        /// </summary>
        public virtual IRpcRequestInInspector RequestInInspector
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => ClientRequestInInspector;
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            set => ClientRequestInInspector = value;
        }

        /// <summary>
        /// Gets/sets the reply out inspector. Same as <see cref="ClientReplyOutInspector"/>.
        /// </summary>
        public virtual IRpcReplyOutInspector ReplyOutInspector
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => ClientReplyOutInspector;
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            set => ClientReplyOutInspector = value;
        }

        /// <summary>
        /// Gets/sets the reply in inspector. Same as <see cref="ClientReplyInInspector"/>.
        /// </summary>
        public virtual IRpcReplyInInspector ReplyInInspector
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => ClientReplyInInspector;
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            set => ClientReplyInInspector = value;
        }
        #endregion // Rpc service

        #region IRpcHubServer methods as virtual members API

        /// <summary>
        /// This method is used to exchange properties between caller and callee. This is the only traditional request-response
        /// type of call in this API and the reply is sent back as the return value of this method.
        /// </summary>
        /// <param name="hostId">
        /// The Id of the hub to address the properties to.
        /// To "Reply" to a request simply use the <see cref="RpcHubRequestInfo.Origin"/>
        /// It will throw <see cref="InvalidOperationException"/> when <paramref name="hostId"/> is not in the connections list.
        /// </param>
        /// <param name="properties"><see cref="DynamicProperties"/> to send to the other end of the connection.</param>
        /// <returns>Dynamic Properties coming from the remote side</returns>
        /// <exception cref="InvalidOperationException">When <paramref name="hostId"/> not in the connections list.</exception>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public async Task<DynamicProperties> ExchangePropertiesAsync(string hostId, DynamicProperties properties)
        {
            // An unknown hostId fails at once with InvalidOperationException, before any proxy is
            // created or anything is sent.
            if (!m_connectionsByHostId.TryGetValue(hostId, out var connection)) //RpcHubConnection
            {
                throw new InvalidOperationException(string.Format(CultureInfo.InvariantCulture, "HostId \"{0}\" not found", hostId));
            }

            // The service id depends on which side opened the connection. On a connection this hub
            // opened as client, the peer's server endpoint is called; otherwise the peer's client
            // endpoint is called.
            var serviceProxy = connection.Connection.GetProxy<IRpcHub>(connection.Connection.IsClient ? RpcHubServerServiceId : RpcHubClientServiceId);

            // The reply is unwrapped from its Properties envelope and cast back to
            // DynamicProperties for the caller.
            return (DynamicProperties)(await serviceProxy.ExchangePropertiesAsync(new Properties { Dictionary = properties })
                .ConfigureAwait(continueOnCapturedContext: false))
                .Dictionary;
        }
        /// <summary>
        /// This method is used to send out properties from the caller to the callee. This is the only one-way type
        /// of call in this API. 
        /// The caller can use it to send things like hello-signals, wake-up signals, etc. No reply can be sent as a result
        /// of getting a call to this method.
        /// </summary>
        /// <param name="properties"><see cref="DynamicProperties"/> to send to the other end of the connection.</param>
        /// <exception cref="InvalidOperationException">When there are no connections.</exception>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void SendPropertiesOneWay(DynamicProperties properties)
        {
            // The connection is picked to read IsClient and choose the service id. The proxy
            // itself comes from the same connection, so the service id matches its side.
            var connection = GetConnectionRoundRobin();
            // A null pick means there are no connections, and this is reported as
            // InvalidOperationException instead of a null dereference.
            if (connection == null) throw new InvalidOperationException("No channels are aavailable.");

            var serviceProxy = connection.Connection.GetProxy<IRpcHub>(connection.Connection.IsClient ? RpcHubServerServiceId : RpcHubClientServiceId);
            serviceProxy.SendPropertiesOneWay(new Properties() { Dictionary = properties });
        }

        /// <summary>
        /// This method is used to send out properties from the caller to the callee. This is the only one-way type
        /// of call in this API. 
        /// The caller can use it to send things like hello-signals, wake-up signals, etc. No reply can be sent as a result
        /// of getting a call to this method.
        /// </summary>
        /// <param name="hostId">
        /// The Id of the hub to address the properties to.
        /// To "Reply" to a request simply use the <see cref="RpcHubRequestInfo.Origin"/>
        /// It will throw <see cref="InvalidOperationException"/> when <paramref name="hostId"/> is not in the connections list.
        /// </param>
        /// <param name="properties"><see cref="DynamicProperties"/> to send to the other end of the connection.</param>
        /// <exception cref="InvalidOperationException">When <paramref name="hostId"/> is not in the connections list.</exception>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void SendPropertiesOneWay(string hostId, DynamicProperties properties)
        {
            // The lookup is the same as in ExchangePropertiesAsync, so an unknown host fails the
            // same way.
            if (!m_connectionsByHostId.TryGetValue(hostId, out var connection)) //RpcHubConnection
            {
                throw new InvalidOperationException(string.Format(CultureInfo.InvariantCulture, "HostId \"{0}\" not found", hostId));
            }

            var serviceProxy = connection.Connection.GetProxy<IRpcHub>(connection.Connection.IsClient ? RpcHubServerServiceId : RpcHubClientServiceId);

            serviceProxy.SendPropertiesOneWay(new Properties() { Dictionary = properties });
        }

        /// <summary>
        /// This method is the multicast equivalent of <see cref="SendPropertiesOneWay(DynamicProperties)"/>.
        /// All connections recieve this request. 
        /// Multiple handlers might exist on each side, but within a remote side, one of them will be given the request.
        /// Unless the call is one-way, the remote sides send back "Replies". All of these replies are agregated into the 
        /// return value.
        /// </summary>
        /// <param name="properties"><see cref="DynamicProperties"/> to send to the other end of all the connections.</param>
        /// <param name="oneWay">When true, the properties are sent one-way and no replies are collected.</param>
        /// <param name="maxDegreeOfParallelism">The amount of connections to process in parallel. 
        /// When less then one, the number of processors in this machine * 8.
        /// </param>
        /// <returns>
        /// A dictionary keyed by connection holding either the reply <see cref="DynamicProperties"/> or the
        /// <see cref="Exception"/> raised for that connection.
        /// </returns>
        public async Task<IDictionary<RpcHubConnection, object>> MulticastPropertiesAsync(
            DynamicProperties properties, bool oneWay = true, int maxDegreeOfParallelism = 0)
        {
            // Every per-connection failure is caught and stored in the result, so the returned
            // task does not fault because a peer failed. Example: 3 connections, one throws; the
            // dictionary holds 2 replies and 1 exception, or 1 exception only when oneWay is true.
            using var tracer = Log.Hub.TraceEntryExit(new TC(m_tcms), "RpcHubClient.MulticastPropertiesAsync");

            // Zero or a negative value picks a default of eight sends per processor. Example: on a
            // 4-processor machine, 32 connections are sent to at once and the rest wait on the
            // semaphore.
            if (maxDegreeOfParallelism <= 0)
            {
                maxDegreeOfParallelism = (Environment.ProcessorCount * 8);
            }

            // The sends complete on several threads at once, so the results map must allow
            // concurrent writes. Each connection adds at most one entry, so TryAdd never meets a
            // duplicate key here.
            var results = new ConcurrentDictionary<RpcHubConnection, object>();
            // The semaphore is disposed when the method returns, which is only after Task.WhenAll
            // has finished and every Release has run.
            using var semaphore = new SemaphoreSlim(maxDegreeOfParallelism);
            // The connections array is read once here. Connections added or removed during the
            // multicast are not part of this call.
            await Task.WhenAll(m_connections.Select(async rpcHubConnection =>
            {
                // The wait is outside the try block, so Release in the finally only runs for a
                // slot that was actually acquired.
                await semaphore.WaitAsync().ConfigureAwait(false);

                try
                {
                    Log.Hub.TraceInformation(new TC(m_tcms), "RpcHubClient.MulticastPropertiesAsync - [HostId=\"{0}\", ConnectionId=\"{1}\"] Sending...",
                        rpcHubConnection.HostId, rpcHubConnection.ConnectionId);

                    using (Log.Hub.TracePerformance(new TC(m_tcms), "RpcHubClient.MulticastPropertiesAsync - [HostId=\"{0}\", ConnectionId=\"{1}\"] Took: {{Elapsed}}",
                        rpcHubConnection.HostId, rpcHubConnection.ConnectionId))
                    {
                        var serviceProxy = rpcHubConnection.Connection.GetProxy<IRpcHub>(
                            rpcHubConnection.Connection.IsClient ? RpcHubServerServiceId : RpcHubClientServiceId);

                        // One-way sends add nothing on success, so with oneWay true the dictionary
                        // only ever holds exceptions.
                        if (oneWay)
                        {
                            serviceProxy.MulticastPropertiesOneWay(new Properties() { Dictionary = properties });
                            return;
                        }

                        // Only round-trip calls reach this line. The reply dictionary is stored as
                        // the value for this connection.
                        results.TryAdd(rpcHubConnection, (await serviceProxy.MulticastPropertiesAsync(new Properties() { Dictionary = properties })
                            .ConfigureAwait(false)).Dictionary);

                    }
                }
                catch (Exception ex)
                {
                    results.TryAdd(rpcHubConnection, ex);

                    // Failures while the client is being disposed are expected as connections
                    // close, so they are still recorded in the results but are not logged.
                    if (!IsDisposed)
                    {
                        Log.Hub.TraceError(new TC(m_tcms), "RpcHubClient.MulticastPropertiesAsync - [HostId=\"{0}\", ConnectionId=\"{1}\"] Error: {2}",
                            rpcHubConnection.HostId, rpcHubConnection.ConnectionId, ex);
                    }
                }
                finally
                {
                    semaphore.Release();
                }
            })).ConfigureAwait(false);

            return results;
        }
        #endregion // IRpcHubClient methods as virtual members API

        #endregion // Rpc service methods

        #region Virtual members

        #region Events
        /// <summary>
        /// Called before the hub client is about to connect to the remote endpoint which has the <see cref="IRpcHub"/> endpoint
        /// </summary>
        protected virtual async Task OnClientConnectingAsync(RpcHubClientConnectingEventArgs eventArgs)
        {
            using var tracer = Log.Hub.TraceEntryExit(new TC(m_tcms), "RpcHubClient.OnClientConnectingAsync");

            if (ClientConnectingAsync != null)
            {
                try
                {
                    await ClientConnectingAsync.InvokeAsync(eventArgs).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    if (!IsDisposed)
                    {
                        Log.Hub.TraceError(new TC(m_tcms), "RpcHubClient.OnClientConnectingAsync - Error: {0}", ex);
                    }
                }
            }
        }

        /// <summary>
        /// Called when the hub client has failed to connect to the remote endpoint which has the <see cref="IRpcHub"/> endpoint
        /// </summary>
        protected virtual async Task OnClientConnectingFailedAsync(RpcHubClientConnectingFailedEventArgs eventArgs)
        {
            using var tracer = Log.Hub.TraceEntryExit(new TC(m_tcms), "RpcHubClient.OnClientConnectingFailedAsync");

            if (ClientConnectingFailedAsync != null)
            {
                try
                {
                    await ClientConnectingFailedAsync.InvokeAsync(eventArgs).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    if (!IsDisposed)
                    {
                        Log.Hub.TraceError(new TC(m_tcms), "RpcHubClient.OnClientConnectingFailedAsync - Error: {0}", ex);
                    }
                }
            }
        }

        /// <summary>
        /// Called when the hub client has accepted a connection from the remote endpoint with the <see cref="IRpcHub"/> endpoint
        /// </summary>
        protected virtual async Task OnClientConnectionAcceptedAsync(RpcHubClientConnectionAcceptedEventArgs eventArgs)
        {
            using var tracer = Log.Hub.TraceEntryExit(new TC(m_tcms), "RpcHubClient.OnClientConnectionAcceptedAsync");

            if (ClientConnectionAcceptedAsync != null)
            {
                try
                {
                    await ClientConnectionAcceptedAsync.InvokeAsync(eventArgs).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    if (!IsDisposed)
                    {
                        Log.Hub.TraceError(new TC(m_tcms), "RpcHubClient.OnClientConnectionAcceptedAsync - Error: {0}", ex);
                    }
                }
            }
        }

        /// <summary>
        /// Called when the hub client has successfully connected to the remote endpoint with the <see cref="IRpcHub"/> endpoint. 
        /// <para>
        /// This is a good place to call <see cref="ExchangePropertiesAsync"/> or <see cref="SendPropertiesOneWay(string, DynamicProperties)"/> as the 
        /// client now has a usable connection. e.g. <see cref="RpcHubClient.ExchangePropertiesAsync(string, DynamicProperties)"/>
        /// Note that <see cref="ExchangePropertiesAsync(string, DynamicProperties)"/> may not be successful in this
        /// method as it may be invoked before the service endpoint (<see cref="IRpcHub"/>) is fully setup.
        /// </para>
        /// </summary>
        protected virtual async Task OnClientConnectedAsync(RpcHubClientConnectedEventArgs eventArgs)
        {
            using var tracer = Log.Hub.TraceEntryExit(new TC(m_tcms), "RpcHubClient.OnClientConnectedAsync");

            // Up to 100 connections are listed one by one, and the newly connected one is marked
            // with '*'. Above 100, only that connection is written, so the trace line stays
            // bounded.
            if (m_connections.Length <= 100)
            {
                Log.Hub.TraceVerbose(new TC(m_tcms), "RpcHubClient.OnClientConnectedAsync - {0} Connection(s): {1} \nConnectionsRevision={2}", m_connections.Length,
                    m_connections.Length != 0 ? ("\n{\n  " + string.Join(",\n  ", m_connections.Select(c => (eventArgs.Connection == c ? "*[" : " [") + c + "]"))) + "\n}" : "{ }",
                    eventArgs.ConnectionsRevision);
            }
            else
            {
                Log.Hub.TraceVerbose(new TC(m_tcms), "RpcHubClient.OnClientConnectedAsync - {0} Connection(s): \n{{\n  *[{1}]\n   . . .\n}} ConnectionsRevision={2}",
                    m_connections.Length, eventArgs.Connection, eventArgs.ConnectionsRevision);
            }

            // Handler exceptions are logged and swallowed, so a failing subscriber never breaks
            // the connect sequence that raised this event.
            if (ClientConnectedAsync != null)
            {
                try
                {
                    await ClientConnectedAsync.InvokeAsync(eventArgs).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    if (!IsDisposed)
                    {
                        Log.Hub.TraceError(new TC(m_tcms), "RpcHubClient.OnClientConnectedAsync - Error: {0}", ex);
                    }
                }
            }
        }

        /// <summary>
        /// Called when the hub client has successfully disconnected from the remote endpoint with the <see cref="IRpcHub"/> endpoint
        /// </summary>
        protected virtual async Task OnClientDisconnectedAsync(RpcHubClientDisconnectedEventArgs eventArgs)
        {
            using var tracer = Log.Hub.TraceEntryExit(new TC(m_tcms), "RpcHubClient.OnClientDisconnectedAsync - [{0}]", eventArgs.Connection);

            // The 100-connection cap works as in OnClientConnectedAsync. Above it, no connection
            // is listed, not even the one that was removed.
            if (m_connections.Length <= 100)
            {
                Log.Hub.TraceVerbose(new TC(m_tcms), "RpcHubClient.OnClientDisconnectedAsync - {0} Connection(s): {1} \nConnectionsRevision={2}", m_connections.Length,
                    m_connections.Length != 0 ? ("\n{\n   " + string.Join(",\n   ", m_connections.Select(c => "[" + c + "]")) + "\n}")
                        : "{ }", eventArgs.ConnectionsRevision);
            }
            else
            {
                Log.Hub.TraceVerbose(new TC(m_tcms), "RpcHubClient.OnClientDisconnectedAsync - {0} Connection(s): {{ . . . }} ConnectionsRevision={1}",
                    m_connections.Length, eventArgs.ConnectionsRevision);
            }

            // Handler exceptions are logged and swallowed here as well, so a subscriber cannot
            // stop disconnect processing.
            if (ClientDisconnectedAsync != null)
            {
                try
                {
                    await ClientDisconnectedAsync.InvokeAsync(eventArgs).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    if (!IsDisposed)
                    {
                        Log.Hub.TraceError(new TC(m_tcms), "RpcHubClient.OnClientDisconnectedAsync - Error: {0}", ex);
                    }
                }
            }
        }

        /// <summary>
        /// Called when the hub client has received a request from the other end of the connection to exchange properties
        /// </summary>
        /// <returns>
        /// The properties to return to the remote end of the connection as the response to the <see cref="ExchangePropertiesAsync"/> call.
        /// </returns>
        protected virtual async Task<DynamicProperties> OnClientPropertiesReceivedAsync(RpcHubConnection from,
            DynamicProperties properties, PropertiesReceivedScenario scenario)
        {
            using var tracer = Log.Hub.TraceEntryExit(new TC(m_tcms), "RpcHubClient.OnClientPropertiesReceivedAsync");

            // Unlike the other event raisers, this one has no try/catch. A handler exception
            // travels back to the caller, so a failing round-trip handler can surface to the
            // remote side rather than being swallowed.
            if (ClientPropertiesReceivedAsync != null)
            {
                // Handlers set Response on the event args. Whatever value is there after all
                // handlers have run becomes the reply.
                var eventArgs = new RpcHubClientPropertiesReceivedEventArgs(from, properties, scenario);
                await ClientPropertiesReceivedAsync.InvokeAsync(eventArgs).ConfigureAwait(false);
                return eventArgs.Response;
            }
            // With no subscribers, the reply to the remote side is null.
            return null;
        }

        /// <summary>
        /// Called when the hub client has received a request from the other end of the connection to exchange or multicast properties one way
        /// </summary>
        protected virtual async Task OnPropertiesReceivedOneWayAsync(RpcHubConnection from,
            DynamicProperties properties, PropertiesReceivedScenario scenario)
        {
            using var tracer = Log.Hub.TraceEntryExit(new TC(m_tcms), "RpcHubClient.OnPropertiesReceivedOneWayAsync");

            // This shares the ClientPropertiesReceivedAsync event with the round-trip path. The
            // scenario argument lets handlers tell the two apart, and any Response they set is
            // ignored here because one-way calls send no reply.
            if (ClientPropertiesReceivedAsync != null)
            {
                // There is no reply channel for a one-way call, so errors can only be logged,
                // never returned to the sender.
                try
                {
                    var eventArgs = new RpcHubClientPropertiesReceivedEventArgs(from, properties, scenario);
                    await ClientPropertiesReceivedAsync.InvokeAsync(eventArgs).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    if (!IsDisposed)
                    {
                        Log.Hub.TraceError(new TC(m_tcms), "RpcHubClient.OnPropertiesReceivedOneWayAsync - Error: {0}", ex);
                    }
                }
            }
        }


        /// <summary>
        /// Called when the hub client has received a list of the servers hosted at the other end of the connection
        /// </summary>
        protected virtual async Task OnServersListReceivedAsync(RpcHubServersListReceivedEventArgs eventArgs)
        {
            using var tracer = Log.Hub.TraceEntryExit(new TC(m_tcms), "RpcHubClient.OnServersListReceivedAsync");

            if (ServersListReceivedAsync != null)
            {
                try
                {
                    await ServersListReceivedAsync.InvokeAsync(eventArgs).ConfigureAwait(false);

                }
                catch (Exception ex)
                {
                    if (!IsDisposed)
                    {
                        Log.Hub.TraceError(new TC(m_tcms), "RpcHubClient.OnServersListReceivedAsync - Error: {0}", ex);
                    }
                }
            }
        }

        /// <summary>
        /// Called when the hub client is about to disconnect from the remote endpoint which has the <see cref="IRpcHub"/> endpoint.
        /// </summary>
        protected virtual async Task OnClientPreDisconnectAsync(RpcHubConnection from, DynamicProperties properties)
        {
            using var tracer = Log.Hub.TraceEntryExit(new TC(m_tcms), "RpcHubClient.OnClientPreDisconnectAsync");

            // No try/catch is used here, so a handler exception reaches the code that is
            // disconnecting.
            if (ClientPreDisconnectAsync != null)
            {
                var eventArgs = new RpcHubClientPreDisconnectEventArgs(from, properties);
                await ClientPreDisconnectAsync.InvokeAsync(eventArgs).ConfigureAwait(false);
            }
        }
        #endregion // Events

        /// <summary>
        /// The underlying RPC client
        /// </summary>
        protected virtual RpcClient Owner => m_rpcClient;

        /// <summary>
        /// Called when an RPC round trip has completed. Traces the timings of the round trip.
        /// </summary>
        protected internal virtual void OnRpcRoundtrip(IRpcHubRoundtripArgs rpcHubRoundtripArgs,
            TimeSpan localElapsed, TimeSpan remoteElapsed, TimeSpan sendLatency,
            TimeSpan networkLatency, TimeSpan dispatchLatency, TimeSpan totalLatency)
        {
            // The ConnectionId goes into the trace context and the timings are written in
            // milliseconds to two decimals. Example: a TimeSpan of 1.2345 ms is logged as 1.23.
            Log.Rpc.TraceInformation(new TC(m_tcms) { { "ConnectionId", rpcHubRoundtripArgs.Connection.ConnectionId } },
                "RpcHubClient.OnRpcRoundtrip - [MessageId=\"{0}\", ServiceId=\"{1}\", OperationId=\"{2}\", Local={3:0.00}, Remote={4:0.00}, SL={5:0.00}, NL={6:0.00}, DL={7:0.00}, TL={8:0.00}, HostId=\"{9}\"]",
                rpcHubRoundtripArgs.RequestInfo.MessageId, rpcHubRoundtripArgs.RequestInfo.ServiceId, rpcHubRoundtripArgs.RequestInfo.OperationId,
                localElapsed.TotalMilliseconds, remoteElapsed.TotalMilliseconds, sendLatency.TotalMilliseconds, networkLatency.TotalMilliseconds,
                dispatchLatency.TotalMilliseconds, totalLatency.TotalMilliseconds, rpcHubRoundtripArgs.Connection.HostId);
        }

        /// <summary>
        /// Creates an internal RPC client, which is a drop-in replacement for generic RPC client
        /// </summary>
        protected virtual RpcClient CreateInternalRpcClient() => m_isGatewayClient
            ? new GatewayRpcClient(this, m_rpcOptions)
            : new InternalRpcClient(this, m_rpcOptions);

        /// <summary>
        /// Called when virtual connections have been added. Raises the VirtualConnectionsAdded event.
        /// </summary>
        protected virtual void OnVirtualConnectionsAdded(RpcHubVirtualConnectionsAddedEventArgs eventArgs)
        {
            using var tracer = Log.Hub.TraceEntryExit(new TC(m_tcms), "RpcHubClient.OnVirtualConnectionsAdded");

            // The delegate is copied to a local first, so a subscriber that unsubscribes on
            // another thread between the null check and the call cannot cause a null invocation.
            var handler = VirtualConnectionsAdded;
            if (handler != null)
            {
                try
                {
                    // This is a synchronous event. All handlers run on the calling thread, and the
                    // first one that throws stops the handlers after it from running.
                    handler(this, eventArgs);
                }
                catch (Exception ex)
                {
                    if (!IsDisposed)
                    {
                        Log.Hub.TraceError(new TC(m_tcms), "RpcHubClient.OnVirtualConnectionsAdded - Error: {0}", ex);
                    }
                }
            }
        }

        #endregion // Virtual members
    }
}
