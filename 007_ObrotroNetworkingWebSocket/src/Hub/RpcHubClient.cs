/*
 * Keeps a set of outbound WebSocket RPC connections to hub servers, one per server HostId, and
 * lets callers pick a channel by HostId or in round-robin order, fan calls out to every
 * connection, and exchange property bags. StartClientAsync builds an internal RpcClient and a
 * SequencedTimer. Each timer run finds URIs, connects, health-checks existing links and follows
 * the servers list that the servers send back. Connect and disconnect callbacks update
 * m_connectionsByHostId and rebuild the m_connections snapshot under the dictionary lock.
 * Instances are shared per type and name through a reference-counted weak registry, and gateway
 * mode adds virtual connections that travel over a gateway link.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Obrotro.Diagnostics.Tracing;
using Obrotro.Networking.WebSocket.Core;
using Obrotro.Networking.WebSocket.Rpc;
using Obrotro.Networking.WebSocket.Tracing;

namespace Obrotro.Networking.WebSocket.Hub
{
   /// <summary>Represents an RPC Hub client that keeps an outbound connection to an <see cref="RpcHubServer"/>.</summary>
   [SuppressMessage("Microsoft.Maintainability", "CA1506:AvoidExcessiveClassCoupling")]
   public class RpcHubClient : IDisposable
   {
      /// <summary>
      /// Main map from a remote HostId (ordinal, case-sensitive) to its hub connection. Writers
      /// lock on this dictionary object itself, so that a removal, an insertion and the
      /// m_connections rebuild happen as one step.
      /// </summary>
      internal ConcurrentDictionary<string, RpcHubConnection> m_connectionsByHostId;
      /// <summary>
      /// Raised on each change made by the connect and disconnect handlers; a replacement raises it
      /// twice, once for the removal and once for the insertion. The value goes into the connected
      /// and disconnected event args so listeners can order events.
      /// </summary>
      internal long m_connectionsRevision;
      /// <summary>
      /// Round-robin counter shared by every GetChannelRoundRobin, TryGetChannelRoundRobin and
      /// connection round-robin overload. It is only changed with Interlocked.Increment and is
      /// allowed to wrap past int.MaxValue.
      /// </summary>
      private int m_slot;
      /// <summary>
      /// Set to null once the last reference is disposed; UpdateVirtualConnections tests for null
      /// to stop work on a disposed instance.
      /// </summary>
      private string m_instanceName;
      /// <summary>
      /// Trace context text of the form InstanceName="name", passed to every log call and to the
      /// SequencedTimer.
      /// </summary>
      [SuppressMessage("Microsoft.Design", "CA1051:DoNotDeclareVisibleInstanceFields")] protected readonly string m_tcms;

      /// <summary>
      /// RPC settings handed to the internal RpcClient. Services, proxies and known types are added
      /// here, and BeforeStartAsync copies the start options into it.
      /// </summary>
      internal RpcOptions m_rpcOptions;

      /// <summary>
      /// Sent as a request header on every connect so the server learns this client's HostId.
      /// </summary>
      protected const string HostIdHeaderKey = "X-RpcHub-HostId";
      /// <summary>
      /// Added with the value "True" only when this instance runs in gateway mode.
      /// </summary>
      protected const string GatewayClientHeaderKey = "X-RpcHub-GatewayClient";

      /// <summary>
      /// Service id under which RpcHubClientTarget is registered and which servers call back into;
      /// the ids below name the server and gateway endpoints reached over the same connections.
      /// </summary>
      internal const string RpcHubClientServiceId = "*IRpcHubClient";
      internal const string RpcHubServerServiceId = "*IRpcHubServer";
      internal const string RpcInterGatewayServiceId = "*IRpcInterGateway";
      internal const string RpcGatewayClientServiceId = "*IRpcGatewayClient";
      internal const string RpcGatewayServerServiceId = "*IRpcGatewayServer";
      internal const string GatewayClientPropertyName = "*GatewayClient";

      /// <summary>
      /// Drives every connect and check cycle. RpcClient_RestartedAsync replaces it, and Dispose or
      /// a server Reset sets it to null, so code reads it under ThisLock and checks it for null.
      /// </summary>
      internal SequencedTimer m_sequencedTimer;
      /// <summary>
      /// True when the previous timer run failed to fetch URIs or had a failed connect; when
      /// MaxBaseUrisToConnectTo is 0, it forces the next run to fetch URIs again.
      /// </summary>
      private bool m_lastRunHadFailures;

      /// <summary>
      /// Created in StartClientAsync; null before start and after Dispose.
      /// </summary>
      internal RpcClient m_rpcClient;
      /// <summary>
      /// URI source called on each timer run that resets; the Func overload of StartClientAsync
      /// wraps its delegate into this type.
      /// </summary>
      [SuppressMessage("Microsoft.Design", "CA1051:DoNotDeclareVisibleInstanceFields")] protected RpcHubGetUrisToConnectTo m_getUrisToConnectToAsync;
      /// <summary>
      /// Latest servers list from a CheckConnectionAsync reply, keyed by server HostId; used to
      /// connect to extra servers and to set each connection's RequestUri.
      /// </summary>
      private IReadOnlyDictionary<string, Uri> m_serversList;
      /// <summary>
      /// Revision of the servers list last received; sent to servers in each check request so they
      /// can tell whether this client already holds their list.
      /// </summary>
      private long m_serversListRevisionNumber;
      /// <summary>
      /// Highest revision known to exist, from replies or from RefreshServersList calls; while it
      /// is above m_serversListRevisionNumber, the timer checks connections to fetch the newer
      /// list.
      /// </summary>
      private long m_serversListRevisionNumberToFetch;
      private bool m_isGatewayClient;

      /// <summary>
      /// Snapshot array of the m_connectionsByHostId values. It is replaced as a whole under the
      /// dictionary lock and read without locking by the round-robin and fan-out methods.
      /// </summary>
      internal RpcHubConnection[] m_connections = new RpcHubConnection[0];
      /// <summary>
      /// Starts at 1 because the creator holds the first reference; GetInstance adds one for each
      /// later caller, and teardown happens only when Dispose brings it to zero.
      /// </summary>
      private int m_refCount = 1;
      /// <summary>
      /// Set to an empty WebProxy when UseDefaultWebProxy is off and left null otherwise; passed as
      /// the Proxy on every connect.
      /// </summary>
      private IWebProxy m_defaultWebProxy;
      /// <summary>
      /// Keeps the last 10 ConnectedClients counts that servers report in CheckConnectionAsync
      /// replies.
      /// </summary>
      private MovingAverage m_connectedClients = new MovingAverage(10);
      private RpcHubClientOptions m_options;
      /// <summary>
      /// Guards the HostId and Options assignment, the servers-list fields and the m_sequencedTimer
      /// reference; the connection maps use their own lock.
      /// </summary>
      internal readonly object ThisLock = new object();

      /// <summary>
      /// Registry of instances keyed by assembly-qualified type name plus instance name, compared
      /// case-insensitively. Weak references let an instance nobody holds be collected.
      /// </summary>
      private static readonly Dictionary<string, WeakReference> s_instances = new Dictionary<string, WeakReference>(StringComparer.OrdinalIgnoreCase);

      /// <summary>Gets the name of this <see cref="RpcHubClient" /> instance.</summary>
      /// <value>The name of this <see cref="RpcHubClient" /> instance.</value>
      public string InstanceName
      {
         get { return m_instanceName; }
      }

      public RpcOptions RpcOptions
      {
         get { return m_rpcOptions; }
      }

      public object Tag { get; set; }

      /// <summary>
      /// Read-only view over the live m_connectionsByHostId, so it shows additions and removals as
      /// they happen rather than a snapshot.
      /// </summary>
      public IReadOnlyDictionary<string, RpcHubConnection> Connections { get; private set; }

      /// <summary>
      /// Raised synchronously from OnBytesReceived on the thread that received the bytes.
      /// </summary>
      public event EventHandler<RpcHubBytesReceivedEventArgs> BytesReceived;

      /// <summary>Occurs when <see cref="RpcHubClient" /> is about to open a <c>WebSocket</c> connection to an RPC Hub Server.</summary>
      [SuppressMessage("Microsoft.Naming", "CA1710:IdentifiersShouldHaveCorrectSuffix")]
      [SuppressMessage("Microsoft.Design", "CA1009:DeclareEventHandlersCorrectly")]
      public event AsyncEventHandler<RpcHubClientConnectingEventArgs> ClientConnectingAsync;

      ///<summary>Occurs when <see cref="RpcHubClient" /> fails attempting to open a <c>WebSocket</c> connection to an RPC Hub Server.</summary>
      [SuppressMessage("Microsoft.Naming", "CA1710:IdentifiersShouldHaveCorrectSuffix")]
      [SuppressMessage("Microsoft.Design", "CA1009:DeclareEventHandlersCorrectly")]
      public event AsyncEventHandler<RpcHubClientConnectingFailedEventArgs> ClientConnectingFailedAsync;

      ///<summary>Occurs when <see cref="RpcHubClient" /> receives a successful response from the opened <c>WebSocket</c> connection.</summary>
      [SuppressMessage("Microsoft.Naming", "CA1710:IdentifiersShouldHaveCorrectSuffix")]
      [SuppressMessage("Microsoft.Design", "CA1009:DeclareEventHandlersCorrectly")]
      public event AsyncEventHandler<RpcHubClientConnectionAcceptedEventArgs> ClientConnectionAcceptedAsync;

      ///<summary>Occurs when <see cref="RpcHubClient" /> has successfully connected to the remote server.</summary>
      [SuppressMessage("Microsoft.Naming", "CA1710:IdentifiersShouldHaveCorrectSuffix")]
      [SuppressMessage("Microsoft.Design", "CA1009:DeclareEventHandlersCorrectly")]
      public event AsyncEventHandler<RpcHubClientConnectedEventArgs> ClientConnectedAsync;

      ///<summary>Occurs when <see cref="RpcHubClient" /> has disconnected from the remote server, usually consequence of an error, but may be induced by the remote server for maintainance, load balancing, etc.</summary>
      [SuppressMessage("Microsoft.Naming", "CA1710:IdentifiersShouldHaveCorrectSuffix")]
      [SuppressMessage("Microsoft.Design", "CA1009:DeclareEventHandlersCorrectly")]
      public event AsyncEventHandler<RpcHubClientDisconnectedEventArgs> ClientDisconnectedAsync;

      ///<summary>Occurs when <see cref="RpcHubClient" /> has received a set of properties from the remote server.</summary>
      [SuppressMessage("Microsoft.Naming", "CA1710:IdentifiersShouldHaveCorrectSuffix")]
      [SuppressMessage("Microsoft.Design", "CA1009:DeclareEventHandlersCorrectly")]
      public event AsyncEventHandler<RpcHubClientPropertiesReceivedEventArgs> ClientPropertiesReceivedAsync;
      
      /// <summary>
      /// Raised by NewServersListAsync each time a CheckConnectionAsync reply carries a servers
      /// list.
      /// </summary>
      [SuppressMessage("Microsoft.Naming", "CA1710:IdentifiersShouldHaveCorrectSuffix")]
      [SuppressMessage("Microsoft.Design", "CA1009:DeclareEventHandlersCorrectly")]
      public event AsyncEventHandler<RpcHubServersListReceivedEventArgs> ServersListReceivedAsync;

      /// <summary>Gets or sets the hostID of this RPC Hub client.</summary>
      public string HostId { get; internal set; }

      /// <summary>
      /// True only after StartGatewayClientAsync has run; it selects GatewayRpcClient and the
      /// gateway request header.
      /// </summary>
      public bool IsGatewayClient
      {
         get { return m_isGatewayClient; }
      }

      /// <summary>
      /// Raised synchronously from UpdateVirtualConnections while the dictionary lock is still
      /// held.
      /// </summary>
      public event EventHandler<RpcHubVirtualConnectionsAddedEventArgs> VirtualConnectionsAdded;

      public event EventHandler<RpcHubVirtualConnectionsRemovedEventArgs> VirtualConnectionsRemoved;

      /// <summary>Gets the <see cref="IWebProxy" /> used to connect to the RPC Hub Server when <see cref="RpcHubClientOptions.UseDefaultWebProxy" /> is not set.</summary>
      /// <value>The <see cref="IWebProxy" /> used to connect to the server when <see cref="RpcHubClientOptions.UseDefaultWebProxy" /> is not set.</value>
      public IWebProxy DefaultWebProxy
      {
         get { return m_defaultWebProxy; }
      }

      /// <summary>
      /// Integer mean of the recorded ConnectedClients values, rounded down; 0 before any reply has
      /// been recorded.
      /// </summary>
      public int AverageConnectedClients
      {
         get { return m_connectedClients.Average; }
      }

      /// <summary>Gets an instance of this type.</summary>
      /// <param name="instanceName">Name to use to identify the instance.</param>
      /// <returns>Instance of this type.</returns>
      /// <remarks>
      ///    This method can be called as many times as interested.
      ///    The instance will only be destroyed when <see cref="Dispose"/> is call enough times.
      /// </remarks>
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      public static RpcHubClient GetClientInstance(string instanceName = "")
      {
         // GetInstance returns the registered instance with its count raised, or builds a new one
         // through the lambda; names that differ only by case map to the same key.
         return GetInstance<RpcHubClient>(instanceName, () => new RpcHubClient(instanceName));
      }

      /// <summary>
      /// Registers the hub proxy and the client-side service targets before any start, so the
      /// RpcOptions already carry them when the RpcClient is created.
      /// </summary>
      protected RpcHubClient(string instanceName)
      {
         m_instanceName = instanceName;

         m_tcms = string.Concat("InstanceName=\"", instanceName, "\"");
         using (Log.Hub.TraceEntryExit(new TC(m_tcms), "RpcHubClient.Ctor"))
         {
            m_rpcOptions = new RpcOptions();
            m_connectionsByHostId = new ConcurrentDictionary<string, RpcHubConnection>(StringComparer.Ordinal);
            // Wrapping the live dictionary means Connections never needs updating when the map
            // changes.
            Connections = new ReadOnlyDictionary<string, RpcHubConnection>(m_connectionsByHostId);

            // CheckExistingConnectionsAsync later builds its proxies from the factory registered
            // under this server service id.
            AddProxies(new RpcProxy<IRpcHubServer> { m_serviceId = RpcHubServerServiceId });

            AddServices(new RpcService<IRpcHubClient, RpcHubClientTarget> { m_serviceId = RpcHubClientServiceId });

            // The bytes service routes raw stream payloads to OnBytesReceived through
            // RpcHubBytesTarget.
            m_rpcOptions.BytesService = new RpcBytesService<RpcHubBytesTarget>();
         }
      }

      public override string ToString()
      {
         // Reads m_refCount and m_connections without locking, so the text is only a point-in-time
         // view.
         return ThreadStaticStringBuilder.ReleaseToString(ThreadStaticStringBuilder.Acquire().Append("InstanceName=\"").Append(m_instanceName).Append("\", RefCount=").Append(m_refCount).Append(", Connections=").Append(m_connections.Length));
      }

      [SuppressMessage("Microsoft.Design", "CA1006:DoNotNestGenericTypesInMemberSignatures")]
      public Task StartClientAsync(string hostId, Func<Task<IEnumerable<Uri>>> getUrisToConnectToAsync, RpcHubClientOptions options)
      {
         // Each returned Uri becomes an RpcHubUriInfo with no HostId, so the timer matches these
         // URIs to connections by host name. The timer event args are ignored, and a faulted
         // source task rethrows through t.Result as an AggregateException.
         return StartClientAsync(hostId, e => getUrisToConnectToAsync().ContinueWith(t => t.Result.Select(uri => new RpcHubUriInfo { Uri = uri }), TaskScheduler.Default), options);
      }

      [SuppressMessage("Microsoft.Design", "CA1006:DoNotNestGenericTypesInMemberSignatures")]
      public virtual async Task StartClientAsync(string hostId, RpcHubGetUrisToConnectTo getUrisToConnectToAsync, RpcHubClientOptions options)
      {
         using (Log.Hub.TraceEntryExit(new TC(m_tcms), "RpcHubClient.StartClientAsync"))
         {
            if (hostId == null) { throw new ArgumentNullException("hostId"); }
            if (getUrisToConnectToAsync == null) { throw new ArgumentNullException("getUrisToConnectToAsync"); }
            if (options == null) { throw new ArgumentNullException("options"); }
            // HostId and Options can be set once. A second start with an equal HostId and the same
            // options object passes, and any other values throw. Options are compared by
            // reference.
            lock (ThisLock)
            {
               if (HostId != null && HostId != hostId) { throw new InvalidOperationException("Already started."); }
               HostId = hostId;
               if (Options != null && Options != options) { throw new InvalidOperationException("Already started."); }
               Options = options;
            }

            // Assigned before the timer exists, so no timer run can call the delegate before it is
            // set.
            m_getUrisToConnectToAsync = getUrisToConnectToAsync;

            if (!m_options.UseDefaultWebProxy) 
            {
               // We can't just leave it NULL otherwise .NET will attempt to use the default web proxy and we don't want it.
               m_defaultWebProxy = new WebProxy();
            }

            // CreateInternalRpcClient reads m_isGatewayClient, which StartGatewayClientAsync sets
            // before calling this method.
            m_rpcClient = CreateInternalRpcClient();
            m_rpcClient.SendTimeout = m_options.SendTimeout;
            // RpcHubClientTarget and RpcHubBytesTarget read this Tag through Connection.Owner to
            // find this instance, so it is set before any connect happens.
            m_rpcClient.Tag = this;
            m_rpcClient.KeepAliveInterval = m_options.KeepAliveInterval;
            // After the RpcClient restarts, the handler clears all connection and servers-list
            // state and starts a fresh timer.
            m_rpcClient.RestartedAsync += RpcClient_RestartedAsync;

            // Copies the option values into m_rpcOptions; the timer, and with it the first
            // connect, is created only after this finishes.
            await BeforeStartAsync().ConfigureAwait(false);

            // When no sequencer is configured, a FibonacciIntervalSequencer sets the spacing
            // between check runs.
            m_sequencedTimer = new SequencedTimer(m_options.CheckConnectionsIntervalSequencer ?? new FibonacciIntervalSequencer(), m_tcms);
            m_sequencedTimer.DispatchAsync += SequencedTimer_DispatchAsync;

            Log.Hub.TraceInformation(new TC(m_tcms), "RpcHubClient.StartClientAsync - Scheduling timer run...");
            // A zero delay makes the first connect run start right away.
            await m_sequencedTimer.ScheduleInAsync(TimeSpan.Zero, true, true).ConfigureAwait(false);

            // Any change of a local network address triggers an immediate run to reconnect or
            // recheck.
            NetworkChange.NetworkAddressChanged += NetworkChange_NetworkAddressChanged;
         }
      }

      [SuppressMessage("Microsoft.Design", "CA1006:DoNotNestGenericTypesInMemberSignatures")]
      public virtual async Task StartGatewayClientAsync(string hostId, RpcHubGetUrisToConnectTo getUrisToConnectToAsync, RpcHubClientOptions options)
      {
         using (Log.Hub.TraceEntryExit(new TC(m_tcms), "RpcHubClient.StartGatewayClientAsync"))
         {
            // Set first so that CreateInternalRpcClient, called inside StartClientAsync, builds a
            // GatewayRpcClient.
            m_isGatewayClient = true;

            // The caller's options object itself is changed, not a copy.
            if (!options.BytesEnabled)
            {
               // Gateway clients require BytesService to exchange protocol information.
               options.BytesEnabled = true;
               Log.Hub.TraceWarning(new TC(m_tcms), "RpcHubClient.StartGatewayClientAsync - Coerced BytesEnabled = True because it's for Gateway client functionality.");
            }

            // With MaxBaseUrisToConnectTo at 1, the timer dials URIs one at a time and stops after
            // the first success, so a gateway client holds one base connection.
            if (options.MaxBaseUrisToConnectTo != 1)
            {
               Log.Hub.TraceWarning(new TC(m_tcms), "Changing m_options.MaxBaseUrisToConnectTo to 1");
               options.MaxBaseUrisToConnectTo = 1;
            }

            // Registers the gateway callback service, through which gateways push virtual
            // connection changes and forwarding failures; it has to be in place before
            // StartClientAsync creates the RpcClient.
            AddServices(new RpcService<IRpcGatewayClient>(RpcHubClientServiceId) { m_serviceId = RpcGatewayClientServiceId });

            await StartClientAsync(hostId, getUrisToConnectToAsync, options).ConfigureAwait(false);
         }
      }

      public void AddServices(params RpcService[] services)
      {
         // Forwards to m_rpcOptions; the constructor registers the built-in hub services through
         // the same path.
         m_rpcOptions.AddServices(services);
      }

      public void AddProxies(params RpcProxy[] proxies)
      {
         m_rpcOptions.AddProxies(proxies);
      }

      public void AddEncoderKnownTypes(params Type[] knownTypes)
      {
         m_rpcOptions.AddEncoderKnownTypes(knownTypes);
      }

      public void AddDecoderKnownTypes(params Type[] knownTypes)
      {
         m_rpcOptions.AddDecoderKnownTypes(knownTypes);
      }

      public IEnumerable<TContract> GetAllChannels<TContract>() where TContract : class
      {
         // The m_connections snapshot is read at call time, but GetChannel runs lazily for each
         // element as the result is enumerated.
         return m_connections.Select(connection => connection.GetChannel<TContract>());
      }

      public IEnumerable<TContract> GetAllChannels<TContract>(string serviceId) where TContract : class
      {
         return m_connections.Select(connection => connection.GetChannel<TContract>(serviceId));
      }

      [SuppressMessage("Microsoft.Naming", "CA1711:IdentifiersShouldNotHaveIncorrectSuffix")]
      [SuppressMessage("Microsoft.Design", "CA1006:DoNotNestGenericTypesInMemberSignatures")]
      public IEnumerable<Tuple<TContract, RpcHubConnection>> GetAllChannelsEx<TContract>() where TContract : class
      {
         // Pairs each channel with its connection so callers can tell which host produced which
         // result.
         return m_connections.Select(connection => new Tuple<TContract, RpcHubConnection>(connection.GetChannel<TContract>(), connection));
      }

      [SuppressMessage("Microsoft.Naming", "CA1711:IdentifiersShouldNotHaveIncorrectSuffix")]
      [SuppressMessage("Microsoft.Design", "CA1006:DoNotNestGenericTypesInMemberSignatures")]
      public IEnumerable<Tuple<TContract, RpcHubConnection>> GetAllChannelsEx<TContract>(string serviceId) where TContract : class
      {
         return m_connections.Select(connection => new Tuple<TContract, RpcHubConnection>(connection.GetChannel<TContract>(serviceId), connection));
      }

      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      public TContract GetChannelByHostId<TContract>(string hostId) where TContract : class
      {
         // TryGetValue on the concurrent dictionary needs no extra lock; a null hostId throws
         // ArgumentNullException from the dictionary.
         if (m_connectionsByHostId.TryGetValue(hostId, out var rpcHubConnection))
         {
            // Uses the connection's default proxy for TContract; the overloads with a serviceId
            // pick a specific service.
            return rpcHubConnection.Connection.GetProxy<TContract>();
         }

         throw new KeyNotFoundException(string.Format(System.Globalization.CultureInfo.CurrentCulture, "No channel available for HostId: \"{0}\".", hostId));
      }

      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      public TContract GetChannelByHostId<TContract>(string serviceId, string hostId) where TContract : class
      {
         if (m_connectionsByHostId.TryGetValue(hostId, out var rpcHubConnection))
         {
            return rpcHubConnection.Connection.GetProxy<TContract>(serviceId);
         }

         throw new KeyNotFoundException(string.Format(System.Globalization.CultureInfo.CurrentCulture, "No channel available for ServiceId: \"{0}\", HostId: \"{1}\".", serviceId, hostId));
      }

      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      [SuppressMessage("Microsoft.Design", "CA1021:AvoidOutParameters", MessageId = "1#")]
      public TContract GetChannelByHostId<TContract>(string hostId, out RpcHubConnection rpcHubConnection) where TContract : class
      {
         if (m_connectionsByHostId.TryGetValue(hostId, out rpcHubConnection))
         {
            return rpcHubConnection.Connection.GetProxy<TContract>();
         }

         rpcHubConnection = null;
         // The out value is cleared before throwing, so a caller that catches the exception never
         // sees a stale connection.
         throw new KeyNotFoundException(string.Format(System.Globalization.CultureInfo.CurrentCulture, "No channel available for HostId: \"{0}\".", hostId));
      }

      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      [SuppressMessage("Microsoft.Design", "CA1021:AvoidOutParameters", MessageId = "2#")]
      public TContract GetChannelByHostId<TContract>(string serviceId, string hostId, out RpcHubConnection rpcHubConnection) where TContract : class
      {
         if (m_connectionsByHostId.TryGetValue(hostId, out rpcHubConnection))
         {
            return rpcHubConnection.Connection.GetProxy<TContract>(serviceId);
         }

         rpcHubConnection = null;
         throw new KeyNotFoundException(string.Format(System.Globalization.CultureInfo.CurrentCulture, "No channel available for ServiceId: \"{0}\", HostId: \"{1}\".", serviceId, hostId));
      }

      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      public TContract GetChannelRoundRobin<TContract>() where TContract : class
      {
         // The field is copied once, so the length check and the indexing use the same array even
         // if a connect or disconnect swaps it meanwhile.
         var connections = m_connections;
         if (connections.Length == 0) { throw new InvalidOperationException("There are no connections available."); }

         // The uint cast keeps the index non-negative after the counter wraps: at int.MinValue the
         // uint value is 2147483648, and with 3 connections 2147483648 % 3 gives index 2. The
         // first call moves m_slot from 0 to 1, so it picks index 1 % length.
         var connIndex = (int)((uint)Interlocked.Increment(ref m_slot) % connections.Length);  // Safe, because zero connections is caught above.
         return connections[connIndex].Connection.GetProxy<TContract>();
      }

      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      public TContract GetChannelRoundRobin<TContract>(string serviceId) where TContract : class
      {
         var connections = m_connections;
         if (connections.Length == 0) { throw new InvalidOperationException("There are no connections available."); }

         var connIndex = (int)((uint)Interlocked.Increment(ref m_slot) % connections.Length);  // Safe, because zero connections is caught above.
         return connections[connIndex].Connection.GetProxy<TContract>(serviceId);
      }

      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      [SuppressMessage("Microsoft.Design", "CA1021:AvoidOutParameters", MessageId = "0#")]
      public TContract GetChannelRoundRobin<TContract>(out RpcHubConnection rpcHubConnection) where TContract : class
      {
         var connections = m_connections;
         // The out parameter has to be assigned on every path, including the one that throws.
         if (connections.Length == 0) { rpcHubConnection = null; throw new InvalidOperationException("There are no connections available."); }

         var connIndex = (int)((uint)Interlocked.Increment(ref m_slot) % connections.Length);  // Safe, because zero connections is caught above.
         rpcHubConnection = connections[connIndex];
         return connections[connIndex].Connection.GetProxy<TContract>();
      }

      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      [SuppressMessage("Microsoft.Design", "CA1021:AvoidOutParameters", MessageId = "1#")]
      public TContract GetChannelRoundRobin<TContract>(string serviceId, out RpcHubConnection rpcHubConnection) where TContract : class
      {
         var connections = m_connections;
         if (connections.Length == 0) { rpcHubConnection = null; throw new InvalidOperationException("There are no connections available."); }

         var connIndex = (int)((uint)Interlocked.Increment(ref m_slot) % connections.Length);  // Safe, because zero connections is caught above.
         rpcHubConnection = connections[connIndex];
         return connections[connIndex].Connection.GetProxy<TContract>(serviceId);
      }

      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      [SuppressMessage("Microsoft.Design", "CA1024:UsePropertiesWhereAppropriate")]
      public RpcHubConnection GetConnectionRoundRobin()
      {
         var connections = m_connections;
         if (connections.Length == 0) { throw new InvalidOperationException("There are no connections available."); }

         // Shares m_slot with the channel overloads, so mixed calls still rotate through one
         // sequence.
         var connIndex = (int)((uint)Interlocked.Increment(ref m_slot) % connections.Length);  // Safe, because zero connections is caught above.
         return connections[connIndex];
      }

      /// <summary>
      /// Same lookup as GetChannelByHostId, but an unknown HostId returns null instead of throwing.
      /// </summary>
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      public TContract TryGetChannelByHostId<TContract>(string hostId) where TContract : class
      {
         if (m_connectionsByHostId.TryGetValue(hostId, out var rpcHubConnection))
         {
            return rpcHubConnection.Connection.GetProxy<TContract>();
         }
         return default(TContract);
      }

      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      public TContract TryGetChannelByHostId<TContract>(string serviceId, string hostId) where TContract : class
      {
         if (m_connectionsByHostId.TryGetValue(hostId, out var rpcHubConnection))
         {
            return rpcHubConnection.Connection.GetProxy<TContract>(serviceId);
         }
         return default(TContract);
      }

      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      [SuppressMessage("Microsoft.Design", "CA1021:AvoidOutParameters", MessageId = "1#")]
      public TContract TryGetChannelByHostId<TContract>(string hostId, out RpcHubConnection rpcHubConnection) where TContract : class
      {
         if (m_connectionsByHostId.TryGetValue(hostId, out rpcHubConnection))
         {
            return rpcHubConnection.Connection.GetProxy<TContract>();
         }

         rpcHubConnection = null;
         return default(TContract);
      }

      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      [SuppressMessage("Microsoft.Design", "CA1021:AvoidOutParameters", MessageId = "2#")]
      public TContract TryGetChannelByHostId<TContract>(string serviceId, string hostId, out RpcHubConnection rpcHubConnection) where TContract : class
      {
         if (m_connectionsByHostId.TryGetValue(hostId, out rpcHubConnection))
         {
            return rpcHubConnection.Connection.GetProxy<TContract>(serviceId);
         }

         rpcHubConnection = null;
         return default(TContract);
      }

      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      public TContract TryGetChannelRoundRobin<TContract>() where TContract : class
      {
         var connections = m_connections;
         // Returns null instead of throwing when there are no connections.
         if (connections.Length == 0) { return default(TContract); }

         var connIndex = (int)((uint)Interlocked.Increment(ref m_slot) % connections.Length);  // Safe, because zero connections is caught above.
         return connections[connIndex].Connection.GetProxy<TContract>();
      }

      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      public TContract TryGetChannelRoundRobin<TContract>(string serviceId) where TContract : class
      {
         var connections = m_connections;
         if (connections.Length == 0) { return default(TContract); }

         var connIndex = (int)((uint)Interlocked.Increment(ref m_slot) % connections.Length);  // Safe, because zero connections is caught above.
         return connections[connIndex].Connection.GetProxy<TContract>(serviceId);
      }

      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      [SuppressMessage("Microsoft.Design", "CA1021:AvoidOutParameters", MessageId = "0#")]
      public TContract TryGetChannelRoundRobin<TContract>(out RpcHubConnection rpcHubConnection) where TContract : class
      {
         var connections = m_connections;
         if (connections.Length == 0) { rpcHubConnection = null; return default(TContract); }

         var connIndex = (int)((uint)Interlocked.Increment(ref m_slot) % connections.Length);  // Safe, because zero connections is caught above.
         rpcHubConnection = connections[connIndex];
         return connections[connIndex].Connection.GetProxy<TContract>();
      }

      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      [SuppressMessage("Microsoft.Design", "CA1021:AvoidOutParameters", MessageId = "1#")]
      public TContract TryGetChannelRoundRobin<TContract>(string serviceId, out RpcHubConnection rpcHubConnection) where TContract : class
      {
         var connections = m_connections;
         if (connections.Length == 0) { rpcHubConnection = null; return default(TContract); }

         var connIndex = (int)((uint)Interlocked.Increment(ref m_slot) % connections.Length);  // Safe, because zero connections is caught above.
         rpcHubConnection = connections[connIndex];
         return connections[connIndex].Connection.GetProxy<TContract>(serviceId);
      }

      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      [SuppressMessage("Microsoft.Design", "CA1024:UsePropertiesWhereAppropriate")]
      public RpcHubConnection TryGetConnectionRoundRobin()
      {
         var connections = m_connections;
         // Returns null when the snapshot is empty, so callers need no exception handling for a
         // disconnected client.
         if (connections.Length == 0) { return null; }

         var connIndex = (int)((uint)Interlocked.Increment(ref m_slot) % connections.Length);  // Safe, because zero connections is caught above.
         return connections[connIndex];
      }

      [SuppressMessage("Microsoft.Design", "CA1006:DoNotNestGenericTypesInMemberSignatures")]
      public async Task<IDictionary<RpcHubConnection, object>> ForEachConnectionAsync<TResult>(Func<RpcHubConnection, Task<TResult>> call, int maxDegreeOfParallelism = 0)
      {
         using (Log.Hub.TraceEntryExit(new TC(m_tcms), "RpcHubClient.ForEachConnectionAsync"))
         {
            // Zero or a negative value means eight calls per processor, e.g. 32 on a 4-processor
            // machine.
            if (maxDegreeOfParallelism <= 0)
            {
               maxDegreeOfParallelism = Environment.ProcessorCount * 8;
            }

            // Each connection maps to the call's result or to the exception it threw; a failing
            // call never faults the whole method.
            var results = new ConcurrentDictionary<RpcHubConnection, object>();
            using (var semaphore = new SemaphoreSlim(maxDegreeOfParallelism))
            {
               // All tasks start at once, but the semaphore lets only maxDegreeOfParallelism of
               // them run call at the same time.
               await Task.WhenAll(m_connections.Select(async rpcHubConnection =>
               {
                  await semaphore.WaitAsync().ConfigureAwait(false);

                  try
                  {
                     Log.Hub.TraceInformation(new TC(m_tcms), "RpcHubClient.ForEachConnectionAsync - [HostId=\"{0}\", ConnectionId=\"{1}\"] Sending...", rpcHubConnection.HostId, rpcHubConnection.ConnectionId);

                     using (Log.Hub.TracePerformance(new TC(m_tcms), "RpcHubClient.ForEachConnectionAsync - [HostId=\"{0}\", ConnectionId=\"{1}\"] Took: {{Elapsed}}", rpcHubConnection.HostId, rpcHubConnection.ConnectionId))
                     {
                        results.TryAdd(rpcHubConnection, await call(rpcHubConnection).ConfigureAwait(false));
                     }
                  }
                  catch (Exception e)
                  {
                     results.TryAdd(rpcHubConnection, e);
                     // Errors during teardown are expected and are not logged.
                     if (!IsDisposed)
                     {
                        Log.Hub.TraceError(new TC(m_tcms), "RpcHubClient.ForEachConnectionAsync - [HostId=\"{0}\", ConnectionId=\"{1}\"] Error: {2}", rpcHubConnection.HostId, rpcHubConnection.ConnectionId, e);
                     }
                  }
                  finally
                  {
                     semaphore.Release();
                  }
               })).ConfigureAwait(false);
            }

            return results;
         }
      }

      public void ForEachConnectionOneWay(Action<RpcHubConnection> call)
      {
         using (Log.Hub.TraceEntryExit(new TC(m_tcms), "RpcHubClient.ForEachConnectionOneWay"))
         {
            // Runs synchronously on the calling thread over the current snapshot; an exception
            // from call ends the loop and propagates.
            foreach (var rpcHubConnection in m_connections)
            {
               call(rpcHubConnection);
            }
         }
      }

      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      public async Task<DynamicProperties> ExchangePropertiesAsync(DynamicProperties properties)
      {
         // Takes the next connection in round-robin order; with no connections
         // GetConnectionRoundRobin throws InvalidOperationException.
         var rpcHubConnection = GetConnectionRoundRobin();
         if (rpcHubConnection == null) { throw new InvalidOperationException("No channels are aavailable."); }

         // Outbound connections (IsClient) call the server hub service, and other connections call
         // the client hub service id. The reply's Dictionary is cast back to DynamicProperties.
         var response = await rpcHubConnection.Connection.GetProxy<IRpcHub>(rpcHubConnection.Connection.IsClient ? RpcHubClient.RpcHubServerServiceId : RpcHubClient.RpcHubClientServiceId).ExchangePropertiesAsync(new Properties { Dictionary = properties }).ConfigureAwait(false);
         return (DynamicProperties)response.Dictionary;
      }

      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      public async Task<DynamicProperties> ExchangePropertiesAsync(string hostId, DynamicProperties properties)
      {
         // An unknown HostId throws InvalidOperationException here, unlike GetChannelByHostId,
         // which throws KeyNotFoundException.
         if (!m_connectionsByHostId.TryGetValue(hostId, out var rpcHubConnection)) { throw new InvalidOperationException(string.Format(null, "HostId \"{0}\" not found", hostId)); }

         var response = await rpcHubConnection.Connection.GetProxy<IRpcHub>(rpcHubConnection.Connection.IsClient ? RpcHubClient.RpcHubServerServiceId : RpcHubClient.RpcHubClientServiceId).ExchangePropertiesAsync(new Properties { Dictionary = properties }).ConfigureAwait(false);
         return (DynamicProperties)response.Dictionary;
      }

      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      public void SendPropertiesOneWay(DynamicProperties properties)
      {
         var rpcHubConnection = GetConnectionRoundRobin();
         if (rpcHubConnection == null) { throw new InvalidOperationException("No channels are aavailable."); }

         // One-way send; nothing waits for or reports the remote side's handling.
         rpcHubConnection.Connection.GetProxy<IRpcHub>(rpcHubConnection.Connection.IsClient ? RpcHubClient.RpcHubServerServiceId : RpcHubClient.RpcHubClientServiceId).SendPropertiesOneWay(new Properties { Dictionary = properties });
      }

      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      public void SendPropertiesOneWay(string hostId, DynamicProperties properties)
      {
         if (!m_connectionsByHostId.TryGetValue(hostId, out RpcHubConnection rpcHubConnection)) { throw new InvalidOperationException(string.Format(null, "HostId \"{0}\" not found", hostId)); }

         rpcHubConnection.Connection.GetProxy<IRpcHub>(rpcHubConnection.Connection.IsClient ? RpcHubClient.RpcHubServerServiceId : RpcHubClient.RpcHubClientServiceId).SendPropertiesOneWay(new Properties { Dictionary = properties });
      }

      [SuppressMessage("Microsoft.Design", "CA1006:DoNotNestGenericTypesInMemberSignatures")]
      public async Task<IDictionary<RpcHubConnection, object>> MulticastPropertiesAsync(DynamicProperties properties, bool oneWay = true, int maxDegreeOfParallelism = 0)
      {
         using (Log.Hub.TraceEntryExit(new TC(m_tcms), "RpcHubClient.MulticastPropertiesAsync"))
         {
            if (maxDegreeOfParallelism <= 0)
            {
               maxDegreeOfParallelism = Environment.ProcessorCount * 8;
            }

            var results = new ConcurrentDictionary<RpcHubConnection, object>();
            using (var semaphore = new SemaphoreSlim(maxDegreeOfParallelism))
            {
               await Task.WhenAll(m_connections.Select(async rpcHubConnection =>
               {
                  await semaphore.WaitAsync().ConfigureAwait(false);
                  try
                  {
                     Log.Hub.TraceInformation(new TC(m_tcms), "RpcHubClient.MulticastPropertiesAsync - [HostId=\"{0}\", ConnectionId=\"{1}\"] Sending...", rpcHubConnection.HostId, rpcHubConnection.ConnectionId);

                     using (Log.Hub.TracePerformance(new TC(m_tcms), "RpcHubClient.MulticastPropertiesAsync - [HostId=\"{0}\", ConnectionId=\"{1}\"] Took: {{Elapsed}}", rpcHubConnection.HostId, rpcHubConnection.ConnectionId))
                     {
                        var rpcHub = rpcHubConnection.Connection.GetProxy<IRpcHub>(rpcHubConnection.Connection.IsClient ? RpcHubServerServiceId : RpcHubClientServiceId);

                        // In one-way mode a successful send leaves no entry, so the result holds
                        // only exceptions; in two-way mode it holds each reply's Dictionary.
                        if (oneWay)
                        {
                           rpcHub.MulticastPropertiesOneWay(new Properties { Dictionary = properties });
                        }
                        else
                        {
                           results.TryAdd(rpcHubConnection, (await rpcHub.MulticastPropertiesAsync(new Properties { Dictionary = properties }).ConfigureAwait(false)).Dictionary);
                        }
                     }
                  }
                  catch (Exception e)
                  {
                     results.TryAdd(rpcHubConnection, e);
                     if (!IsDisposed)
                     {
                        Log.Hub.TraceError(new TC(m_tcms), "RpcHubClient.MulticastPropertiesAsync - [HostId=\"{0}\", ConnectionId=\"{1}\"] Error: {2}", rpcHubConnection.HostId, rpcHubConnection.ConnectionId, e);
                     }
                  }
                  finally
                  {
                     semaphore.Release();
                  }
               })).ConfigureAwait(false);
            }

            return results;
         }
      }

      protected virtual async Task OnClientConnectingAsync(RpcHubClientConnectingEventArgs eventArgs)
      {
         using (Log.Hub.TraceEntryExit(new TC(m_tcms), "RpcHubClient.OnClientConnectingAsync"))
         {
            // The handler is copied to a local so that one removed concurrently cannot leave a
            // null delegate between the check and the call.
            var clientConnectingAsync = ClientConnectingAsync;
            if (clientConnectingAsync != null)
            {
               try
               {
                  // Handler exceptions are logged and swallowed, so a failing subscriber cannot
                  // stop the connect loop that raised the event.
                  await clientConnectingAsync.InvokeAsync(eventArgs).ConfigureAwait(false);
               }
               catch (Exception e)
               {
                  if (!IsDisposed)
                  {
                     Log.Hub.TraceError(new TC(m_tcms), "RpcHubClient.OnClientConnectingAsync - Error: {0}", e);
                  }
               }
            }
         }
      }

      protected virtual async Task OnClientConnectingFailedAsync(RpcHubClientConnectingFailedEventArgs eventArgs)
      {
         using (Log.Hub.TraceEntryExit(new TC(m_tcms), "RpcHubClient.OnClientConnectingFailedAsync"))
         {
            var clientConnectingFailedAsync = ClientConnectingFailedAsync;
            if (clientConnectingFailedAsync != null)
            {
               try
               {
                  await clientConnectingFailedAsync.InvokeAsync(eventArgs).ConfigureAwait(false);
               }
               catch (Exception e)
               {
                  if (!IsDisposed)
                  {
                     Log.Hub.TraceError(new TC(m_tcms), "RpcHubClient.OnClientConnectingFailedAsync - Error: {0}", e);
                  }
               }
            }
         }
      }

      protected virtual async Task OnClientConnectionAcceptedAsync(RpcHubClientConnectionAcceptedEventArgs eventArgs)
      {
         using (Log.Hub.TraceEntryExit(new TC(m_tcms), "RpcHubClient.OnClientConnectionAcceptedAsync"))
         {
            var clientConnectionAcceptedAsync = ClientConnectionAcceptedAsync;
            if (clientConnectionAcceptedAsync != null)
            {
               try
               {
                  await clientConnectionAcceptedAsync.InvokeAsync(eventArgs).ConfigureAwait(false);
               }
               catch (Exception e)
               {
                  if (!IsDisposed)
                  {
                     Log.Hub.TraceError(new TC(m_tcms), "RpcHubClient.OnClientConnectionAcceptedAsync - Error: {0}", e);
                  }
               }
            }
         }
      }

      protected virtual async Task OnClientConnectedAsync(RpcHubClientConnectedEventArgs eventArgs)
      {
         using (Log.Hub.TraceEntryExit(new TC(m_tcms), "RpcHubClient.OnClientConnectedAsync"))
         {
            // The full connection list is logged only up to 100 entries to keep trace output
            // small.
            if (m_connections.Length <= 100)
            {
               Log.Hub.TraceVerbose(new TC(m_tcms), "RpcHubClient.OnClientConnectedAsync - {0} Connection(s): {1}", m_connections.Length, m_connections.Length > 0 ? ("\n{\n   " + string.Join(",\n   ", m_connections.Select(c => "[" + c.ToString() + "]")) + "\n}") : "{ }");
            }
            else
            {
               Log.Hub.TraceVerbose(new TC(m_tcms), "RpcHubClient.OnClientConnectedAsync - {0} Connection(s): {{ . . . }}", m_connections.Length);
            }

            var clientConnectedAsync = ClientConnectedAsync;
            if (clientConnectedAsync != null)
            {
               try
               {
                  await clientConnectedAsync.InvokeAsync(eventArgs).ConfigureAwait(false);
               }
               catch (Exception e)
               {
                  if (!IsDisposed)
                  {
                     Log.Hub.TraceError(new TC(m_tcms), "RpcHubClient.OnClientConnectedAsync - Error: {0}", e);
                  }
               }
            }
         }
      }

      protected virtual async Task OnClientDisconnectedAsync(RpcHubClientDisconnectedEventArgs eventArgs)
      {
         using (Log.Hub.TraceEntryExit(new TC(m_tcms), "RpcHubClient.OnClientDisconnectedAsync"))
         {
            if (m_connections.Length <= 100)
            {
               Log.Hub.TraceVerbose(new TC(m_tcms), "RpcHubClient.OnDisconnected - {0} Connection(s): {1}", m_connections.Length, m_connections.Length > 0 ? ("\n{\n   " + string.Join(",\n   ", m_connections.Select(c => "[" + c.ToString() + "]")) + "\n}") : "{ }");
            }
            else
            {
               Log.Hub.TraceVerbose(new TC(m_tcms), "RpcHubClient.OnDisconnected - {0} Connection(s): {{ . . . }}", m_connections.Length);
            }

            var clientDisconnectedAsync = ClientDisconnectedAsync;
            if (clientDisconnectedAsync != null)
            {
               try
               {
                  await clientDisconnectedAsync.InvokeAsync(eventArgs).ConfigureAwait(false);
               }
               catch (Exception e)
               {
                  if (!IsDisposed)
                  {
                     Log.Hub.TraceError(new TC(m_tcms), "RpcHubClient.OnClientDisconnectedAsync - Error: {0}", e);
                  }
               }
            }
         }
      }

      /// <summary>
      /// Unlike the other raisers, this one does not catch handler exceptions: they fault the
      /// returned task and reach the remote caller through RpcHubClientTarget. The result is the
      /// handler's Response, or null when nobody subscribes.
      /// </summary>
      protected virtual async Task<DynamicProperties> OnClientPropertiesReceivedAsync(RpcHubConnection from, DynamicProperties properties, PropertiesReceivedScenario scenario)
      {
         using (Log.Hub.TraceEntryExit(new TC(m_tcms), "RpcHubClient.OnClientPropertiesReceivedAsync"))
         {
            var clientPropertiesReceivedAsync = ClientPropertiesReceivedAsync;
            if (clientPropertiesReceivedAsync != null)
            {
               var eventArgs = new RpcHubClientPropertiesReceivedEventArgs(from, properties, scenario, false);
               await clientPropertiesReceivedAsync.InvokeAsync(eventArgs).ConfigureAwait(false);

               return eventArgs.Response;
            }

            return null;
         }
      }

      /// <summary>
      /// Used for one-way deliveries and for properties sent with the accept data; errors are only
      /// logged because there is no caller to return them to.
      /// </summary>
      protected virtual async Task OnPropertiesReceivedOneWayAsync(RpcHubConnection from, DynamicProperties properties, PropertiesReceivedScenario scenario)
      {
         using (Log.Hub.TraceEntryExit(new TC(m_tcms), "RpcHubClient.OnPropertiesReceivedOneWayAsync"))
         {
            var clientPropertiesReceivedAsync = ClientPropertiesReceivedAsync;
            if (clientPropertiesReceivedAsync != null)
            {
               try
               {
                  var eventArgs = new RpcHubClientPropertiesReceivedEventArgs(from, properties, scenario, false);
                  await clientPropertiesReceivedAsync.InvokeAsync(eventArgs).ConfigureAwait(false);
               }
               catch (Exception e)
               {
                  if (!IsDisposed)
                  {
                     Log.Hub.TraceError(new TC(m_tcms), "RpcHubClient.OnPropertiesReceivedOneWayAsync - Error: {0}", e);
                  }
               }
            }
         }
      }

      protected virtual async Task OnServersListReceivedAsync(RpcHubServersListReceivedEventArgs eventArgs)
      {
         using (Log.Hub.TraceEntryExit(new TC(m_tcms), "RpcHubClient.OnServersListReceivedAsync"))
         {
            var serversListReceivedAsync = ServersListReceivedAsync;
            if (serversListReceivedAsync != null)
            {
               try
               {
                  await serversListReceivedAsync.InvokeAsync(eventArgs).ConfigureAwait(false);
               }
               catch (Exception e)
               {
                  if (!IsDisposed)
                  {
                     Log.Hub.TraceError(new TC(m_tcms), "RpcHubClient.OnServersListReceivedAsync - Error: {0}", e);
                  }
               }
            }
         }
      }

      /// <summary>
      /// RestartOwner restarts whatever this returns; subclasses may supply a different RpcClient.
      /// </summary>
      protected virtual RpcClient Owner
      {
         get { return m_rpcClient; }
      }

      // This function is called a LOT
      protected internal virtual void OnRpcRoundtrip(RpcHubConnection rpcHubConnection, string messageId, string serviceId, string operationId, TimeSpan localElapsed, TimeSpan remoteElapsed, TimeSpan sendLatency, TimeSpan networkLatency, TimeSpan dispatchLatency, TimeSpan totalLatency)
      {
         // Logs each latency in milliseconds with two decimals; an override receives the per-call
         // timings together with the hub connection they belong to.
         Log.Rpc.TraceInformation("RpcHubClient.OnRpcRoundtrip - [MessageId=\"{0}\", ServiceId=\"{1}\", OperationId=\"{2}\", Local={3:0.00}, Remote={4:0.00}, SL={5:0.00}, NL={6:0.00}, DL={7:0.00}, TL={8:0.00}, HostId=\"{9}\"]", messageId, serviceId, operationId, localElapsed.TotalMilliseconds, remoteElapsed.TotalMilliseconds, sendLatency.TotalMilliseconds, networkLatency.TotalMilliseconds, dispatchLatency.TotalMilliseconds, totalLatency.TotalMilliseconds, rpcHubConnection.HostId);
      }

      protected virtual RpcClient CreateInternalRpcClient()
      {
         // Gateway mode uses GatewayRpcClient, which adds no behavior over InternalRpcClient but
         // gives gateway clients their own type.
         if (m_isGatewayClient)
         {
            return new GatewayRpcClient(this, m_rpcOptions);
         }

         return new InternalRpcClient(this, m_rpcOptions);
      }

      protected virtual void OnVirtualConnectionsAdded(RpcHubVirtualConnectionsAddedEventArgs eventArgs)
      {
         var handler = VirtualConnectionsAdded;
         if (handler != null)
         {
            // Raised without a try/catch, so a handler exception propagates into
            // UpdateVirtualConnections and is logged there.
            handler(this, eventArgs);
         }
      }

      protected virtual void OnVirtualConnectionsRemoved(RpcHubVirtualConnectionsRemovedEventArgs eventArgs)
      {
         var handler = VirtualConnectionsRemoved;
         if (handler != null)
         {
            handler(this, eventArgs);
         }
      }

      [SuppressMessage("Microsoft.Reliability", "CA2000:Dispose objects before losing scope")]
      protected virtual Task BeforeStartAsync()
      {
         using (Log.Hub.TraceEntryExit(new TC(m_tcms), "RpcHubClient.BeforeStartAsync"))
         {
            // Need to check first because it behaves this way:
            // Setting it to the same value changes the BytesService ref.
            if (m_rpcOptions.BytesEnabled != m_options.BytesEnabled)
            {
               m_rpcOptions.BytesEnabled = m_options.BytesEnabled;
            }

            // Each option is written only when it differs, following the same rule as BytesEnabled
            // above.
            if (m_rpcOptions.MaxBatchSize != m_options.MaxBatchSize) { m_rpcOptions.MaxBatchSize = m_options.MaxBatchSize; }

            if (m_rpcOptions.MaxPendingAcks != m_options.MaxPendingAcks) { m_rpcOptions.MaxPendingAcks = m_options.MaxPendingAcks; }

            if (m_rpcOptions.SendMultipleAcks != m_options.SendMultipleAcks) { m_rpcOptions.SendMultipleAcks = m_options.SendMultipleAcks; }

            if (m_rpcOptions.DumpSerialization != m_options.DumpSerialization) { m_rpcOptions.DumpSerialization = m_options.DumpSerialization; }

            // MaxDispatchConcurrency picks the dispatch pool: -1 the CLR pool, 0 the unbounded
            // default pool, and any other value a BondedDispatchThreadPool with that many threads.
            if (m_options.MaxDispatchConcurrency == -1)
            {
               // Use CLR on-demand queue processors that runs user-defined work items directly on the global .NET ThreadPool
               if (m_rpcOptions.DispatchThreadPool != StaticClrDispatchThreadPool.Instance) { m_rpcOptions.DispatchThreadPool = StaticClrDispatchThreadPool.Instance; }
            }
            else if (m_options.MaxDispatchConcurrency == 0)
            {
               // Use on-demand queue processors that dispatches non-user-defined work items directly on the global .NET ThreadPool
               if (m_rpcOptions.DispatchThreadPool != DefaultUnbondedDispatchThreadPool.Instance) { m_rpcOptions.DispatchThreadPool = DefaultUnbondedDispatchThreadPool.Instance; }
            }
            else
            {
               // User defined work items have their own threads, other work items are dispatched on the global .NET ThreadPool.
               var options = m_rpcOptions.DispatchThreadPool as BondedDispatchThreadPool;
               // A new bonded pool is created only when there is none or its limits differ, so a
               // start with equal options keeps the current pool.
               if ((options == null) || (options.MaxThreads != m_options.MaxDispatchConcurrency) || (options.MaxThreadIdleTime != m_options.MaxDispatchThreadIdleTime))
               {
                  m_rpcOptions.DispatchThreadPool = new BondedDispatchThreadPool
                  {
                     MaxThreads = m_options.MaxDispatchConcurrency,
                     MaxThreadIdleTime = m_options.MaxDispatchThreadIdleTime
                  };
               }
            }

            if (m_options.FavorSynchronousOutbound)
            {
               // Sending and streaming then share the dispatch pool; the assignment is skipped
               // when all three already match.
               if ((m_rpcOptions.StreamingQueueThreadPool != m_rpcOptions.SendQueueThreadPool) || (m_rpcOptions.SendQueueThreadPool != m_rpcOptions.DispatchThreadPool))
               {
                  m_rpcOptions.StreamingQueueThreadPool = m_rpcOptions.SendQueueThreadPool = m_rpcOptions.DispatchThreadPool;
               }
            }

            // A factory set earlier by the caller is kept; otherwise one is built from the JSON
            // and compression options.
            if (m_rpcOptions.EncodersFactory == null)
            {
               m_rpcOptions.CreateDefaultEncodersFactory(m_options.UseJsonEncoding, m_options.CompressionLevel);
            }

            return Task.CompletedTask;
         }
      }

      protected internal virtual void OnBytesReceived(RpcHubConnection rpcHubConnection, Stream stream)
      {
         var handler = BytesReceived;
         if (handler != null)
         {
            try
            {
               // The handler runs synchronously on the receiving thread with the stream passed as
               // is; its errors are logged and not rethrown.
               handler(this, new RpcHubBytesReceivedEventArgs(rpcHubConnection, stream));
            }
            catch (Exception e)
            {
               if (!IsDisposed)
               {
                  Log.Hub.TraceError(new TC(m_tcms), "RpcHubClient.OnBytesReceived - Error: {0}", e);
               }
            }
         }
      }

      /// <summary>
      /// Runs when the RpcClient completes a handshake. It wraps the new RpcConnection in an
      /// RpcHubConnection keyed by the server's HostId from the accept data, stores it in the maps
      /// and raises ClientConnectedAsync.
      /// </summary>
      private async Task RpcClient_ClientConnectingAsync(RpcClientConnectedEventArgs eventArgs)
      {
         using (Log.Hub.TraceEntryExit(new TC(m_tcms), "RpcHubClient.RpcClient_ClientConnectingAsync"))
         {
            try
            {
               // The accept data is cast without a type check, so the server is expected to send
               // RpcHubAcceptData.
               var serverAcceptData = (RpcHubAcceptData)eventArgs.AcceptData;

               var rpcHubConnection = new RpcHubConnection(this, eventArgs.Connection, serverAcceptData.HostId, eventArgs.RequestUri, (DynamicProperties)serverAcceptData.ConnectionProperties);

               // Disconnect handling, the service targets and OnRpcRoundtrip all read the hub
               // connection back from this Tag.
               eventArgs.Connection.Tag = rpcHubConnection;
               Log.Hub.TraceInformation(new TC(m_tcms), "RpcHubClient.RpcClient_ClientConnectingAsync - [HostId=\"{0}\", ConnectionId=\"{1}\", Uri=\"{2}\"]", rpcHubConnection.HostId, rpcHubConnection.ConnectionId, rpcHubConnection.RequestUri);

               long connectionsRevision;
               string replacedConnectionId;
               // Removal, insertion and the snapshot rebuild stay together under this lock, so
               // m_connections never holds two connections for one HostId.
               lock (m_connectionsByHostId)
               {
                  // A second connection from the same HostId replaces the first. Example: at
                  // revision 5 the old one is removed and marked replaced at 6, the new one is
                  // added at 7, and the event carries 7 with the replaced ConnectionId.
                  if (m_connectionsByHostId.TryGetValue(rpcHubConnection.HostId, out var existingRpcHubConnection))
                  {
                     m_connectionsByHostId.TryRemove(rpcHubConnection.HostId, out _);
                     m_connections = m_connectionsByHostId.Select(i => i.Value).ToArray();
                     connectionsRevision = ++m_connectionsRevision;
                     // Marking it replaced keeps RpcClient_ClientDisconnectedAsync from later
                     // removing the new connection that now owns the HostId key.
                     existingRpcHubConnection.MarkAsReplaced(rpcHubConnection.ConnectionId, connectionsRevision);
                     replacedConnectionId = existingRpcHubConnection.ConnectionId;
                     Log.Hub.TraceWarning(new TC(m_tcms), "RpcHubClient.RpcClient_ClientConnectingAsync - Existing connection found for HostId \"{0}\": [ConnectionId=\"{1}\"] being replaced by: [ConnectionId=\"{2}\"] ConnectionsRevision={3}", rpcHubConnection.HostId, replacedConnectionId, rpcHubConnection.ConnectionId, connectionsRevision);
#pragma warning disable 4014
                     // The old link is closed on the thread pool, outside the lock, and the
                     // continuation only logs a failure.
                     Task.Run(() => existingRpcHubConnection.Connection.DisconnectAsync(DisconnectedReason.LocalClose, m_options.SendTimeout)).ContinueWith(task =>
                     {
                        try
                        {
                           task.Wait();
                        }
                        catch (Exception e)
                        {
                           if (!IsDisposed)
                           {
                              Log.Hub.TraceError(new TC(m_tcms), "RpcHubClient.RpcClient_ClientConnectingAsync - Error attempting to disconnect [{0}]:{1}{2}", existingRpcHubConnection, Environment.NewLine, e);
                           }
                        }
                     }, TaskScheduler.Default);
#pragma warning restore 4014
                  }
                  else
                  {
                     replacedConnectionId = null;
                  }

                  m_connectionsByHostId.TryAdd(rpcHubConnection.HostId, rpcHubConnection);
                  m_connections = m_connectionsByHostId.Select(i => i.Value).ToArray();
                  connectionsRevision = ++m_connectionsRevision;
               }

               // Properties sent with the accept data are delivered on the thread pool as an
               // OnConnected one-way receipt, so slow handlers do not hold up the connected event.
               if (serverAcceptData.Properties != null)
               {
#pragma warning disable 4014
                  Task.Run(() => OnPropertiesReceivedOneWayAsync(rpcHubConnection, (DynamicProperties)serverAcceptData.Properties, PropertiesReceivedScenario.OnConnected));
#pragma warning restore 4014
               }

               // InternalRpcClient.OnClientConnectionAcceptedAsync stored these args in AcceptTag
               // earlier in the same handshake.
               var rpcClientConnectionAcceptedEventArgs = (RpcHubClientConnectionAcceptedEventArgs)eventArgs.AcceptTag;

               // When the servers list knows this HostId, its listed URI replaces the URI that was
               // actually dialed.
               if ((m_serversList != null) && m_serversList.TryGetValue(rpcHubConnection.HostId, out var serverUri))
               {
                  rpcHubConnection.RequestUri = serverUri;
               }
               await OnClientConnectedAsync(new RpcHubClientConnectedEventArgs(rpcHubConnection, rpcClientConnectionAcceptedEventArgs, connectionsRevision, replacedConnectionId)).ConfigureAwait(false);
            }
            catch (Exception e)
            {
               if (!IsDisposed)
               {
                  Log.Hub.TraceError(new TC(m_tcms), "RpcHubClient.RpcClient_ClientConnectingAsync - Error: {0}", e);
               }
            }
         }
      }

      /// <summary>
      /// Removes a closed connection from the maps, raises ClientDisconnectedAsync with a reconnect
      /// delay, then schedules the next timer run after that delay.
      /// </summary>
      private async Task RpcClient_ClientDisconnectedAsync(RpcClientDisconnectedEventArgs eventArgs)
      {
         using (Log.Hub.TraceEntryExit(new TC(m_tcms), "RpcHubClient.RpcClient_ClientDisconnectedAsync - [ConnectionId=\"{0}\"]", eventArgs.Connection.ConnectionId))
         {
            long connectionsRevision;
            try
            {
               // A connection whose Tag is not a hub connection fails this cast, and the error is
               // only logged.
               var rpcHubConnection = (RpcHubConnection)eventArgs.Connection.Tag;

               // Only a connection that was not replaced removes its HostId. A replaced one leaves
               // the newer entry in place and reports the revision stored when it was replaced.
               if (rpcHubConnection.GetReplacedBy() == null)
               {
                  RpcHubConnection[] previousConnections;
                  lock (m_connectionsByHostId)
                  {
                     m_connectionsByHostId.TryRemove(rpcHubConnection.HostId, out _);
                     // Interlocked.Exchange returns the old snapshot, which still holds the
                     // virtual connections that ran over this gateway link.
                     previousConnections = Interlocked.Exchange(ref m_connections, m_connectionsByHostId.Select(i => i.Value).ToArray());
                     connectionsRevision = ++m_connectionsRevision;
                  }

                  // When a gateway link drops, each virtual connection whose Gateway was that link
                  // is removed through the same path a gateway update uses.
                  if (m_isGatewayClient && rpcHubConnection.IsGatewayClient)
                  {
                     var virtualConnections = previousConnections.Where(c => c.Connection.Gateway == eventArgs.Connection).ToArray();
                     if (virtualConnections.Length > 0)
                     {
                        var request = new RpcGatewayClientUpdateConnectionsRequest
                        {
                           Removed = virtualConnections.Select(c => new RpcInterGatewayVirtualConnectionInfo(c.HostId, c.ConnectionId)),
                        };

                        if (virtualConnections.Length <= 100)
                        {
                           Log.Hub.TraceVerbose(new TC(m_tcms), "RpcHubServer.RpcClient_ClientDisconnectedAsync - [ConnectionId=\"{0}\"] Updating self: [{1}] with Removed: {2} Connection(s): {3},\nConnectionsRevision={4}", rpcHubConnection.ConnectionId, this, virtualConnections.Length, "\n{\n   " + string.Join(",\n   ", virtualConnections.Select(c => "[" + c + "]")) + "\n}", connectionsRevision);
                        }
                        else
                        {
                           Log.Hub.TraceVerbose(new TC(m_tcms), "RpcHubServer.RpcClient_ClientDisconnectedAsync - [ConnectionId=\"{0}\"] Updating self: [{1}] with Removed: {2} Connection(s), ConnectionsRevision={3}", rpcHubConnection.ConnectionId, this, virtualConnections.Length, connectionsRevision);
                        }

                        UpdateVirtualConnections(m_rpcClient, true, rpcHubConnection, request);
                     }
                  }
               }
               else
               {
                  connectionsRevision = rpcHubConnection.GetConnectionsRevision();
               }

               Log.Hub.TraceInformation(new TC(m_tcms), "RpcHubClient.RpcClient_ClientDisconnectedAsync - [ConnectionId=\"{0}\", HostId=\"{1}\", Uri=\"{2}\"], ConnectionsRevision={3}{4}", rpcHubConnection.ConnectionId, rpcHubConnection.HostId, rpcHubConnection.RequestUri, connectionsRevision, eventArgs.ExceptionCaught == null ? string.Empty : (" caused by: " + Environment.NewLine + eventArgs.ExceptionCaught.GetBaseException().Message));

               var rpcHubClientDisconnectedEventArgs = new RpcHubClientDisconnectedEventArgs(rpcHubConnection, connectionsRevision, eventArgs.ExceptionCaught);

               // The delay aims for at least MinReconnectInterval between connects. Example with
               // 30 s: after 25 s connected, 5 s remain; a clean close raises that to 10 s, while
               // a close with an exception keeps 5 s. After 40 s connected the result is -10 s, so
               // 10 s for a clean close or 1 s after an exception.
               var duration = DateTime.UtcNow - rpcHubConnection.ConnectedAt;
               rpcHubClientDisconnectedEventArgs.ScheduleReconnectIn = m_options.MinReconnectInterval - duration;
               var secondsToRetry = rpcHubClientDisconnectedEventArgs.ScheduleReconnectIn.TotalSeconds;
               if (secondsToRetry < 1) { rpcHubClientDisconnectedEventArgs.ScheduleReconnectIn = eventArgs.ExceptionCaught == null ? TimeSpan.FromSeconds(10) : TimeSpan.FromSeconds(1); }
               else if ((eventArgs.ExceptionCaught == null) && (secondsToRetry < 10)) { rpcHubClientDisconnectedEventArgs.ScheduleReconnectIn = TimeSpan.FromSeconds(10); }

               // ScheduleReconnectIn is read again after the handlers run, so any change they make
               // to it decides the delay.
               await OnClientDisconnectedAsync(rpcHubClientDisconnectedEventArgs).ConfigureAwait(false);

               // Get on the queue and wait for the existing task/run to finish.
               lock (ThisLock)
               {
                  if (m_sequencedTimer != null)
                  {
                     Log.Hub.TraceInformation(new TC(m_tcms), "RpcHubClient.RpcClient_ClientDisconnectedAsync - [ConnectionId=\"{0}\"] Scheduling timer run in {1} seconds...", rpcHubConnection.ConnectionId, rpcHubClientDisconnectedEventArgs.ScheduleReconnectIn.TotalSeconds);
#pragma warning disable 4014
                     // The scheduling runs on the thread pool, so ThisLock is not held across its
                     // await.
                     Task.Run(() => m_sequencedTimer.ScheduleInAsync(rpcHubClientDisconnectedEventArgs.ScheduleReconnectIn, true, true));
#pragma warning restore 4014
                  }
               }
            }
            catch (Exception e)
            {
               if (!IsDisposed)
               {
                  Log.Hub.TraceError(new TC(m_tcms), "RpcHubClient.RpcClient_ClientDisconnectedAsync - Error: {0}", e);
               }
            }
         }
      }

      /// <summary>
      /// One timer run. It health-checks existing links, fetches URIs again when a reset is needed
      /// and dials the ones not yet connected, then dials servers from the servers list that have
      /// no connection. The counters set m_lastRunHadFailures and the summary log.
      /// </summary>
      private async Task SequencedTimer_DispatchAsync(SequencedTimerEventArgs e)
      {
         using (Log.Hub.TraceEntryExit(new TC(m_tcms), "RpcHubClient.SequencedTimer_DispatchAsync"))
         {
            int deltaRequestConnections = 0;
            int connectedCount = 0, failedCount = 0;
            bool doReset = false;
            try
            {
               // Tells servers which list revision this client holds and when the next
               // long-interval call is due at the latest.
               var rpcHubCheckConnectionRequest = new RpcHubCheckConnectionRequest
               {
                  ServersListRevisionNumber = m_serversListRevisionNumber,
                  NextCallIn = e.MaxTimeToNextLongIntervalRun,
               };

               // Existing links are checked only on long-interval runs or when a newer servers
               // list is known to exist; a Reset answer ends the run, and the finally block then
               // schedules a restart.
               if ((m_connections.Length > 0) && (e.IsLongInterval || (m_serversListRevisionNumber < m_serversListRevisionNumberToFetch)))
               {
                  doReset = await CheckExistingConnectionsAsync(rpcHubCheckConnectionRequest).ConfigureAwait(false);
                  if (doReset)
                  {
                     return;
                  }
               }

               // URIs are fetched when nothing is connected. With MaxBaseUrisToConnectTo at 0 they
               // are also fetched after a run with failures, or on a long-interval run when no
               // servers list has arrived.
               bool noConnections = (m_connections.Length == 0);
               bool reset = noConnections;
               if (m_options.MaxBaseUrisToConnectTo == 0)
               {
                  if (m_lastRunHadFailures) { reset = true; }
                  if ((m_serversList == null) && e.IsLongInterval) { reset = true; }
               }

               if (reset)
               {
                  lock (ThisLock)
                  {
                     // The held list is dropped and the request set to revision 0, so the next
                     // check asks servers for a full list.
                     m_serversListRevisionNumber = 0;
                     m_serversList = null;
                     rpcHubCheckConnectionRequest.ServersListRevisionNumber = 0;
                  }

                  RpcHubUriInfo[] uris;
                  try
                  {
                     uris = (await m_getUrisToConnectToAsync(e).ConfigureAwait(false)).ToArray();
                  }
                  catch (Exception ex)
                  {
                     // A failed URI fetch ends the run and marks it failed, so a run with
                     // MaxBaseUrisToConnectTo at 0 fetches again next time.
                     m_lastRunHadFailures = true;
                     if (!IsDisposed)
                     {
                        Log.Hub.TraceError(new TC(m_tcms), "RpcHubClient.SequencedTimer_DispatchAsync - Error getting uris to connect to: {0}", ex);
                     }
                     return;
                  }

                  // An empty source ends the run without changing m_lastRunHadFailures.
                  if (uris == null || uris.Length == 0)
                  {
                     Log.Hub.TraceInformation(new TC(m_tcms), "RpcHubClient.SequencedTimer_DispatchAsync - No uris to connect to");

                     return;
                  }

                  // True when any entry lacks a HostId. In that case connections are matched to
                  // URIs by host name; otherwise connected HostIds are matched against each
                  // entry's HostId.
                  bool uriWithHostId = uris.Any(i => i.HostId == null);

                  if ((uris.Length > 1) && m_options.ShuffleBaseUris)
                  {
                     // The order is shuffled so that runs dial the same URIs in different orders.
                     uris = Shuffle(uris);
                  }

                  var textToLog =
                     string.Format(null,
                                   "RpcHubClient.SequencedTimer_DispatchAsync - {0} uri(s): {{" + Environment.NewLine + "   {1}" + Environment.NewLine + "}}",
                                   uris.Length, string.Join("," + Environment.NewLine + "   ",
                                                            from uri in uris select "\"" + uri + "\""));
                  Log.Hub.TraceVerbose(new TC(m_tcms), textToLog);

                  // Keys compare case-insensitively here, unlike m_connectionsByHostId; virtual
                  // connections are skipped because they are never dialed directly.
                  var uriHostsConnectedTo = new Dictionary<string, Uri>(StringComparer.OrdinalIgnoreCase);
                  foreach (var rpcHubConnection in m_connections)
                  {
                     if (!rpcHubConnection.IsVirtual)
                     {
                        var host = uriWithHostId ? rpcHubConnection.RequestUri.Host : rpcHubConnection.HostId;
                        if (!uriHostsConnectedTo.ContainsKey(host))
                        {
                           uriHostsConnectedTo.Add(host, rpcHubConnection.RequestUri);
                        }
                     }
                  }

                  if (uriWithHostId)
                  {
                     // Drops URIs already served by a base connection, so a run dials only what is
                     // missing.
                     uris = uris.Where(uriInfo => !uriHostsConnectedTo.ContainsKey(uriInfo.Uri.Host)).ToArray();
                  }
                  else
                  {
                     uris = uris.Where(uriInfo => !uriHostsConnectedTo.ContainsKey(uriInfo.HostId)).ToArray();
                  }

                  deltaRequestConnections += uris.Length;

                  if (deltaRequestConnections != 0)
                  {
                     // At 0 every URI is dialed in parallel, eight per processor at a time; any
                     // other value dials one at a time until that many succeed.
                     if (m_options.MaxBaseUrisToConnectTo == 0)
                     {
                        using (var dispatchSemaphore = new SemaphoreSlim(Environment.ProcessorCount * 8))
                        {
                           var connectTasks = uris.Select(
                              async uriInfo =>
                              {
                                 await dispatchSemaphore.WaitAsync().ConfigureAwait(false);
                                 try
                                 {
                                    Log.Hub.TraceInformation(
                                       new TC(m_tcms), "RpcHubClient.SequencedTimer_DispatchAsync - [Uri=\"{0}\"] Connecting...",
                                       uriInfo.Uri);

                                    using (Log.Hub.TracePerformance(
                                       new TC(m_tcms),
                                       "RpcHubClient.SequencedTimer_DispatchAsync - [Uri=\"{0}\"] Took: {{Elapsed}}", uriInfo.Uri))
                                    {
                                       // Every connect sends this client's HostId header, and
                                       // gateway clients add the gateway header; exception tracing
                                       // inside the connect is off because failures are logged
                                       // here.
                                       var connectOptions = new ConnectOptions { Proxy = m_defaultWebProxy, TraceExceptions = false }
                                          .SetRequestHeader(RpcHubClient.HostIdHeaderKey, HostId);
                                       if (m_isGatewayClient)
                                       {
                                          connectOptions.SetRequestHeader(GatewayClientHeaderKey, "True");
                                       }

                                       var rpcHubClientConnectingEventArgs = new RpcHubClientConnectingEventArgs(uriInfo.Uri,
                                                                                                                 connectOptions,
                                                                                                                 false,
                                                                                                                 uriInfo.HostId,
                                                                                                                 uriInfo.Properties);
                                       // Handlers may set Skip or change Uri and ConnectOptions
                                       // before the dial, which reads them back from the args.
                                       await OnClientConnectingAsync(rpcHubClientConnectingEventArgs).ConfigureAwait(false);
                                       if (rpcHubClientConnectingEventArgs.Skip)
                                       {
                                          Log.Hub.TraceInformation(
                                             new TC(m_tcms), "RpcHubClient.SequencedTimer_DispatchAsync - Event handler requested to SKIP connection: [Uri=\"{0}\"]",
                                             uriInfo.Uri);
                                       }
                                       else
                                       {
                                          try
                                          {
                                             await
                                             m_rpcClient.ConnectAsync(rpcHubClientConnectingEventArgs.Uri, rpcHubClientConnectingEventArgs.ConnectOptions).ConfigureAwait(false);
                                          }
                                          catch (Exception exception)
                                          {
                                             // ClientConnectingFailedAsync is raised before the
                                             // rethrow, so the outer catch still counts the
                                             // failure.
                                             await
                                             OnClientConnectingFailedAsync(new RpcHubClientConnectingFailedEventArgs(uriInfo.Uri,
                                                                                                                     connectOptions,
                                                                                                                     exception)).ConfigureAwait(false);
                                             throw;
                                          }

                                          // The counters use Interlocked because these lambdas run
                                          // in parallel.
                                          Interlocked.Increment(ref connectedCount);
                                       }
                                    }
                                 }
                                 catch (Exception ex)
                                 {
                                    Interlocked.Increment(ref failedCount);
                                    if (!IsDisposed)
                                    {
                                       Log.Hub.TraceError(
                                          new TC(m_tcms),
                                          "RpcHubClient.SequencedTimer_DispatchAsync - [Uri=\"{0}\"] Error: {1}",
                                          uriInfo.Uri, ex);
                                    }
                                 }
                                 finally
                                 {
                                    dispatchSemaphore.Release();
                                 }
                              });

                           await Task.WhenAll(connectTasks).ConfigureAwait(false);
                        }
                     }
                     else
                     {
                        foreach (var uriInfo in uris)
                        {
                           try
                           {
                              Log.Hub.TraceInformation(
                                 new TC(m_tcms), "RpcHubClient.SequencedTimer_DispatchAsync - [Uri=\"{0}\"] Connecting...",
                                 uriInfo.Uri);

                              using (Log.Hub.TracePerformance(
                                 new TC(m_tcms),
                                 "RpcHubClient.SequencedTimer_DispatchAsync - [Uri=\"{0}\"] Took: {{Elapsed}}", uriInfo.Uri))
                              {
                                 var connectOptions = new ConnectOptions { Proxy = m_defaultWebProxy, TraceExceptions = false }
                                    .SetRequestHeader(RpcHubClient.HostIdHeaderKey, HostId);
                                 if (m_isGatewayClient)
                                 {
                                    connectOptions.SetRequestHeader(GatewayClientHeaderKey, "True");
                                 }

                                 var rpcHubClientConnectingEventArgs = new RpcHubClientConnectingEventArgs(uriInfo.Uri,
                                                                                                           connectOptions,
                                                                                                           false,
                                                                                                           uriInfo.HostId,
                                                                                                           uriInfo.Properties);
                                 await OnClientConnectingAsync(rpcHubClientConnectingEventArgs).ConfigureAwait(false);
                                 if (rpcHubClientConnectingEventArgs.Skip)
                                 {
                                    Log.Hub.TraceInformation(
                                       new TC(m_tcms), "RpcHubClient.SequencedTimer_DispatchAsync - Event handler requested to SKIP connection: [Uri=\"{0}\"]",
                                       uriInfo.Uri);
                                    // A skipped URI counts as neither connected nor failed.
                                    continue;
                                 }

                                 try
                                 {
                                    await
                                    m_rpcClient.ConnectAsync(rpcHubClientConnectingEventArgs.Uri, rpcHubClientConnectingEventArgs.ConnectOptions).ConfigureAwait(false);
                                 }
                                 catch (Exception exception)
                                 {
                                    await
                                    OnClientConnectingFailedAsync(new RpcHubClientConnectingFailedEventArgs(uriInfo.Uri,
                                                                                                            connectOptions,
                                                                                                            exception)).ConfigureAwait(false);
                                    throw;
                                 }

                                 // Example with MaxBaseUrisToConnectTo at 1: the first success
                                 // makes connectedCount 1 and the loop stops; failures do not
                                 // count toward the limit, so the next URI is tried.
                                 if (m_options.MaxBaseUrisToConnectTo == ++connectedCount)
                                 {
                                    break;
                                 }
                              }
                           }
                           catch (Exception ex)
                           {
                              ++failedCount;
                              if (!IsDisposed)
                              {
                                 Log.Hub.TraceError(
                                    new TC(m_tcms),
                                    "RpcHubClient.SequencedTimer_DispatchAsync - [Uri=\"{0}\"] Error: {1}",
                                    uriInfo.Uri, ex);
                              }
                           }
                        }
                     }
                  }

                  // After dialing from nothing, the new links are checked at once to pull the
                  // servers list; a Reset reply leads to a restart.
                  if (noConnections)
                  {
                     doReset = await CheckExistingConnectionsAsync(rpcHubCheckConnectionRequest).ConfigureAwait(false);
                     if (doReset)
                     {
                        return;
                     }
                  }
               }

               if ((m_serversList != null) && (m_serversList.Count > 0))
               {
                  // Servers in the list whose HostId has no connection yet, keyed ordinally to
                  // match m_connectionsByHostId.
                  var newServersConnectTasks = (m_serversList.Where(item => !m_connectionsByHostId.ContainsKey(item.Key))).ToDictionary(item => item.Key, item => item.Value, StringComparer.Ordinal);
                  if (newServersConnectTasks.Count > 0)
                  {
                     deltaRequestConnections += newServersConnectTasks.Count;
                     var textToLogNew =
                        string.Format(
                           null,
                                         "RpcHubClient.SequencedTimer_DispatchAsync - Additional servers [Count={0}, RevisionNumber={1}]" + Environment.NewLine +
                                         "{{" + Environment.NewLine + 
                                         "   {2}" + Environment.NewLine +
                                         "}}", 
                                         newServersConnectTasks.Count,
                           rpcHubCheckConnectionRequest.ServersListRevisionNumber,
                           string.Join("," + Environment.NewLine + "   ",
                                       from item in newServersConnectTasks
                                       select
                                          string.Format(
                                             null, "{{ \"{0}\", \"{1}\" }}",
                                             item.Key, item.Value)));


                     Log.Hub.TraceInformation(new TC(m_tcms), textToLogNew);

                     using (var dispatchSemaphoreForServersList = new SemaphoreSlim(Environment.ProcessorCount * 8))
                     {
                        var connectTasks = newServersConnectTasks.Select(
                              async item =>
                              {
                                 await dispatchSemaphoreForServersList.WaitAsync().ConfigureAwait(false);
                                 try
                                 {
                                    Log.Hub.TraceInformation(
                                       new TC(m_tcms),
                                       "RpcHubClient.SequencedTimer_DispatchAsync - [Uri=\"{0}\"] Connecting...",
                                       item.Value);

                                    using (Log.Hub.TracePerformance(
                                       new TC(m_tcms),
                                       "RpcHubClient.SequencedTimer_DispatchAsync - [Uri=\"{0}\"] Took: {{Elapsed}}",
                                       item.Value))
                                    {
                                       var connectOptions = new ConnectOptions { Proxy = m_defaultWebProxy, TraceExceptions = false }
                                          .SetRequestHeader(RpcHubClient.HostIdHeaderKey, HostId);
                                       if (m_isGatewayClient)
                                       {
                                          connectOptions.SetRequestHeader(GatewayClientHeaderKey, "True");
                                       }

                                       // These args mark the target as coming from the servers
                                       // list (true) and carry its HostId, with no extra
                                       // properties.
                                       var rpcHubClientConnectingEventArgs = new RpcHubClientConnectingEventArgs(
                                          item.Value,
                                          connectOptions, true,
                                          item.Key,
                                          null);
                                       await OnClientConnectingAsync(rpcHubClientConnectingEventArgs).ConfigureAwait(false);
                                       if (rpcHubClientConnectingEventArgs.Skip)
                                       {
                                          Log.Hub.TraceInformation(
                                             new TC(m_tcms),
                                             "RpcHubClient.SequencedTimer_DispatchAsync - Event handler requested to SKIP connection: [Uri=\"{0}\"]",
                                             item.Value);
                                       }
                                       else
                                       {
                                          // Unlike the base URI paths, a failure here raises no
                                          // ClientConnectingFailedAsync; it is only counted and
                                          // logged.
                                          await
                                              m_rpcClient.ConnectAsync(
                                                  rpcHubClientConnectingEventArgs.Uri,
                                                  rpcHubClientConnectingEventArgs.ConnectOptions)
                                                          .ConfigureAwait(false);

                                          Interlocked.Increment(ref connectedCount);
                                       }
                                    }
                                 }
                                 catch (Exception ex)
                                 {
                                    Interlocked.Increment(ref failedCount);
                                    if (!IsDisposed)
                                    {
                                       Log.Hub.TraceError(
                                          new TC(m_tcms),
                                          "RpcHubClient.SequencedTimer_DispatchAsync - [Uri=\"{0}\"] Error: {1}",
                                          item.Value, ex);
                                    }
                                 }
                                 finally
                                 {
                                    dispatchSemaphoreForServersList.Release();
                                 }
                              });

                        await Task.WhenAll(connectTasks).ConfigureAwait(false);
                     }
                  }
                  else
                  {
                     Log.Hub.TraceInformation(new TC(m_tcms), "RpcHubClient.SequencedTimer_DispatchAsync - No additional servers to connect to");
                  }
               }
               else
               {
                  Log.Hub.TraceInformation(new TC(m_tcms), "RpcHubClient.SequencedTimer_DispatchAsync - No servers list");
               }

               // Cleared only when a run finishes with no failed connect.
               m_lastRunHadFailures = failedCount > 0;
            }
            catch (Exception ex)
            {
               m_lastRunHadFailures = true;
               if (!IsDisposed)
               {
                  Log.Hub.TraceError(new TC(m_tcms), "RpcHubClient.SequencedTimer_DispatchAsync - Error: {0}", ex);
               }
            }
            finally
            {
               // Both counters stay 0 when nothing was missing or every target was skipped.
               if ((connectedCount == 0) && (failedCount == 0))
               {
                  Log.Hub.TraceInformation(new TC(m_tcms), "RpcHubClient.SequencedTimer_DispatchAsync - No changes to existing {0} connection(s)", m_connections.Length);
               }
               else
               {
                  if (failedCount > 0 && !m_lastRunHadFailures)
                  {
                     m_lastRunHadFailures = true;
                  }

                  if (m_isGatewayClient)
                  {
                     Log.Hub.TraceInformation(new TC(m_tcms), "RpcHubClient.SequencedTimer_DispatchAsync - Out of {0} uri(s): {1} connected, {2} failed, Connections={3}, Virtual={4}", deltaRequestConnections, connectedCount, failedCount, m_connections.Length, m_connections.Count(c => c.IsVirtual));
                  }
                  else
                  {
                     Log.Hub.TraceInformation(new TC(m_tcms), "RpcHubClient.SequencedTimer_DispatchAsync - Out of {0} uri(s): {1} connected, {2} failed, Connections={3}", deltaRequestConnections, connectedCount, failedCount, m_connections.Length);
                  }
               }

               // On a reset the timer is disposed and cleared so no more runs happen, and
               // RestartOwner restarts the RpcClient 10 s later; RpcClient_RestartedAsync then
               // builds a new timer.
               lock (ThisLock)
               {
                  if (doReset && (m_sequencedTimer != null))
                  {
                     try
                     {
                        m_sequencedTimer.Dispose();
                     }
                     catch { }
                     m_sequencedTimer = null;

                     Log.Hub.TraceWarning(new TC(m_tcms), "RpcHubClient.SequencedTimer_DispatchAsync - Restarting in 10 seconds...");
                     StaticThreadPoolDeferredScheduler.Instance.ScheduleIn(TimeSpan.FromSeconds(10), RestartOwner);
                  }
               }
            }
         }
      }

      /// <summary>
      /// Sends CheckConnectionAsync over each direct outbound link, one after another. Returns true
      /// when the caller must restart: a server replied Reset, or links answered but the newer
      /// servers list they announced never came.
      /// </summary>
      private async Task<bool> CheckExistingConnectionsAsync(RpcHubCheckConnectionRequest rpcHubCheckConnectionRequest)
      {
         using (Log.Hub.TraceEntryExit(new TC(m_tcms), "RpcHubClient.CheckExistingConnectionsAsync - Check existing connections"))
         {
            IReadOnlyDictionary<string, Uri> serversList = null;

            Dictionary<string, RpcHubConnection> hubConnections;
            lock (ThisLock)
            {
               // A snapshot is taken so the awaits below work on a stable set; virtual and inbound
               // connections are left out.
               hubConnections = (from item in m_connectionsByHostId
                                 where !item.Value.IsVirtual && item.Value.IsClient
                                 select item).ToDictionary(item => item.Key, item => item.Value, StringComparer.Ordinal);
            }

            bool checkConnectionAsyncCalled = false;
            bool doReset = false;

            foreach (var rpcHubConnection in hubConnections.Values)
            {
               try
               {
                  // A proxy with a 60 s timeout is built per call from the server service factory.
                  var reply =
                     await
                     m_rpcClient.GetProxyFactory<IRpcHubServer>(RpcHubServerServiceId)
                                .CreateProxy(rpcHubConnection.Connection,
                                             TimeSpan.FromSeconds(60)).CheckConnectionAsync(rpcHubCheckConnectionRequest).ConfigureAwait(false);
                  // The first Reset ends the loop, and later links are not checked.
                  if (reply.Status == RpcHubCheckConnectionStatus.Reset)
                  {
                     doReset = true;

                     Log.Hub.TraceWarning(new TC(m_tcms), "RpcHubClient.CheckExistingConnectionsAsync - [HostId=\"{0}\", ConnectionId=\"{1}\", Status={2}]", rpcHubConnection.HostId, rpcHubConnection.ConnectionId, reply.Status);

                     break;
                  }

                  Log.Hub.TraceInformation(new TC(m_tcms), "RpcHubClient.CheckExistingConnectionsAsync - [HostId=\"{0}\", ConnectionId=\"{1}\", Status={2}]", rpcHubConnection.HostId, rpcHubConnection.ConnectionId, reply.Status);

                  if (reply.ServersList != null)
                  {
                     // The request's revision moves forward, so servers checked later in this loop
                     // only send a list when theirs is newer still.
                     await NewServersListAsync(rpcHubConnection, reply.ServersList, reply.ServersListRevisionNumber).ConfigureAwait(false);
                     serversList = reply.ServersList;
                     rpcHubCheckConnectionRequest.ServersListRevisionNumber = reply.ServersListRevisionNumber;
                  }

                  m_connectedClients.Record(reply.ConnectedClients);
                  checkConnectionAsyncCalled = true;
               }
               catch (Exception e)
               {
                  if (!IsDisposed)
                  {
                     // A failure on a link that is closing is expected and logged as a warning;
                     // the disconnect handler deals with that link.
                     if (rpcHubConnection.Connection.IsClosedOrClosing)
                     {
                        Log.Hub.TraceWarning(new TC(m_tcms), "RpcHubClient.CheckExistingConnectionsAsync - [HostId=\"{0}\", ConnectionId=\"{1}\"] Disconnected", rpcHubConnection.HostId, rpcHubConnection.ConnectionId);
                     }
                     else
                     {
                        Log.Hub.TraceError(
                           new TC(m_tcms),
                           "RpcHubClient.CheckExistingConnectionsAsync - [HostId=\"{0}\", ConnectionId=\"{1}\"] Error: {2}",
                           rpcHubConnection.HostId, rpcHubConnection.ConnectionId, e);
                     }
                  }
               }
            }

            if (doReset)
            {
               return true;
            }

            if (serversList != null)
            {
               // Each connection named in the newest received list gets that list's URI as its
               // RequestUri.
               foreach (var item in serversList)
               {
                  if (m_connectionsByHostId.TryGetValue(item.Key, out var connection))
                  {
                     connection.RequestUri = item.Value;
                  }
               }
            }
            else if (checkConnectionAsyncCalled && (rpcHubCheckConnectionRequest.ServersListRevisionNumber < m_serversListRevisionNumberToFetch))
            {
               // At least one server answered, yet none returned the newer revision that was
               // announced; the state is reset to 0 and true is returned so the client restarts.
               lock (ThisLock)
               {
                  m_serversListRevisionNumberToFetch = m_serversListRevisionNumber = 0;
                  m_serversList = null;
               }

               Log.Hub.TraceWarning(new TC(m_tcms), "RpcHubClient.CheckExistingConnectionsAsync - ServersList was expected but never retrieved.");
               return true;
            }

            return false;
         }
      }

      /// <summary>
      /// Stores a received list and its revision and raises the to-fetch mark when the list is
      /// newer, then logs the list and raises ServersListReceivedAsync.
      /// </summary>
      private async Task NewServersListAsync(RpcHubConnection rpcHubConnection, IReadOnlyDictionary<string, Uri> serversList, long serversListRevisionNumber)
      {
         lock (ThisLock)
         {
            m_serversListRevisionNumber = serversListRevisionNumber;
            m_serversList = serversList;

            if (serversListRevisionNumber > m_serversListRevisionNumberToFetch) { m_serversListRevisionNumberToFetch = serversListRevisionNumber; }
         }

         var textToLog = string.Format(null,
                                       "RpcHubClient.NewServersList - [Count={0}, RevisionNumber={1}]" + Environment.NewLine + "{{" + Environment.NewLine + "   {2}" + Environment.NewLine + "}}",
                                       serversList.Count, serversListRevisionNumber, String.Join("," + Environment.NewLine + "   ", from item in serversList select String.Format(null, "{{ \"{0}\", \"{1}\" }}", item.Key, item.Value)));
         Log.Hub.TraceInformation(new TC(m_tcms), textToLog);

         await OnServersListReceivedAsync(new RpcHubServersListReceivedEventArgs(rpcHubConnection, serversList, serversListRevisionNumber)).ConfigureAwait(false);
      }

      /// <summary>
      /// Called when a server announces a new list revision. A run is scheduled after the given
      /// delay only when that revision is above both the held and the pending one and a timer
      /// exists. Example: held 3, pending 4: announcing 4 does nothing, announcing 5 sets pending
      /// to 5 and schedules. The reply always reports the held revision.
      /// </summary>
      private Task<long> OnRefreshServersListAsync(RpcHubConnection from, long newRevisionNumber, TimeSpan delay)
      {
         lock (ThisLock)
         {
            if ((m_serversListRevisionNumber < newRevisionNumber) && (newRevisionNumber > m_serversListRevisionNumberToFetch) && (m_sequencedTimer != null))
            {
               Log.Hub.TraceInformation(new TC(m_tcms), "RpcHubClient.OnRefreshServersListAsync - [From=\"{0}\", CurrentRevisionNumber={1}, RevisionNumberToFetch={2}, NewRevisionNumber={3}]", from.HostId, m_serversListRevisionNumber, m_serversListRevisionNumberToFetch, newRevisionNumber);
               m_serversListRevisionNumberToFetch = newRevisionNumber;

               Log.Hub.TraceInformation(new TC(m_tcms), "RpcHubClient.OnRefreshServersListAsync - Scheduling timer run...");
#pragma warning disable 4014
               // Unlike the other scheduling calls, this one passes false as the second argument.
               Task.Run(() => m_sequencedTimer.ScheduleInAsync(delay, false, true));
#pragma warning restore 4014
            }

            return Task.FromResult(m_serversListRevisionNumber);
         }
      }

      /// <summary>
      /// Fisher–Yates shuffle on a copy. Example with 3 items: n=3 picks k in 0..2 and swaps it
      /// with index 2; n=2 picks k in 0..1 and swaps it with index 1; n=1 ends the loop.
      /// </summary>
      private static T[] Shuffle<T>(IEnumerable<T> uris)
      {
         var r = new Random();
         var result = uris.ToArray();
         for (var n = result.Length; n > 1; /* decrease */)
         {
            var k = r.Next(n--);
            var temp = result[n];
            result[n] = result[k];
            result[k] = temp;
         }
         return result;
      }

      /// <summary>
      /// After the RpcClient restarts, its connections are gone, so the hub maps and the servers
      /// list are cleared and a new timer starts an immediate run. ThisLock is taken before the
      /// dictionary lock here; code that holds both should keep that order.
      /// </summary>
      private Task RpcClient_RestartedAsync(EventArgs e)
      {
         using (Log.Hub.TraceEntryExit(new TC(m_tcms), "RpcHubClient.RpcClient_RestartedAsync"))
         {
            lock (ThisLock)
            {
               m_serversListRevisionNumber = m_serversListRevisionNumberToFetch = 0;
               m_serversList = null;

               lock (m_connectionsByHostId)
               {
                  m_connectionsByHostId.Clear();
                  m_connections = new RpcHubConnection[0];
               }

               // Unhooking first means the old timer can no longer dispatch into this instance.
               if (m_sequencedTimer != null) { m_sequencedTimer.DispatchAsync -= SequencedTimer_DispatchAsync; }
               try
               {
                  m_sequencedTimer?.Dispose();
               }
               finally
               {
                  m_sequencedTimer = null;
               }

               m_sequencedTimer = new SequencedTimer(m_options.CheckConnectionsIntervalSequencer ?? new FibonacciIntervalSequencer(), m_tcms);
               m_sequencedTimer.DispatchAsync += SequencedTimer_DispatchAsync;

               Log.Hub.TraceInformation(new TC(m_tcms), "RpcHubClient.RpcClient_RestartedAsync - Scheduling timer run...");
#pragma warning disable 4014
               Task.Run(() => m_sequencedTimer.ScheduleInAsync(TimeSpan.Zero, true, true));
#pragma warning restore 4014

               return Task.CompletedTask;
            }
         }
      }

      /// <summary>
      /// Raised by the runtime on its own thread; the handler only schedules a timer run.
      /// </summary>
      private void NetworkChange_NetworkAddressChanged(object sender, EventArgs eventArgs)
      {
         using (Log.Hub.TraceEntryExit(new TC(m_tcms), "RpcHubClient.NetworkChange_NetworkAddressChanged"))
         {
            lock (ThisLock)
            {
               if (m_sequencedTimer != null)
               {
                  Log.Hub.TraceInformation(new TC(m_tcms), "RpcHubClient.NetworkChange_NetworkAddressChanged - Scheduling timer run...");
#pragma warning disable 4014
                  Task.Run(() => m_sequencedTimer.ScheduleInAsync(TimeSpan.Zero, true, true));
#pragma warning restore 4014
               }
            }
         }
      }

      /// <summary>
      /// Returns the live instance registered for exactly T and this name, adding a reference, or
      /// creates one. Creation happens inside the lock, so two callers cannot build two instances
      /// for one key.
      /// </summary>
      protected static T GetInstance<T>(string instanceName, Func<T> newInstance) where T : RpcHubClient
      {
         if (instanceName == null) { throw new ArgumentNullException("instanceName"); }
         if (newInstance == null) { throw new ArgumentNullException("newInstance"); }

         var key = typeof(T).AssemblyQualifiedName + ", InstanceName=" + instanceName;

         lock (s_instances)
         {
            T instance;
            WeakReference weakInstance;
            if (s_instances.TryGetValue(key, out weakInstance) &&
                weakInstance.IsAlive)
            {
               // A live entry is reused, and the caller now owes one more Dispose.
               instance = (T)weakInstance.Target;
               instance.AddRef();
            }
            else
            {
               instance = newInstance();
               // The factory must build exactly T, because the key is made from typeof(T) here
               // while Dispose removes by the runtime type.
               if (instance.GetType() != typeof(T))
               {
                  throw new InvalidOperationException("Plymorphism not allowed. Instance must be of exactly the same type as typeof(T).");
               }

               // trackResurrection is true, so the reference keeps tracking the object through
               // finalization.
               s_instances.Add(key, new WeakReference(instance, true));
            }
            return instance;
         }
      }

      /// <summary>Increases the reference count of this instance so it needs to be <see cref="Dispose">Dispose</see> an additional time.</summary>
      public void AddRef()
      {
         // Each AddRef needs a matching Dispose before teardown happens.
         Interlocked.Increment(ref m_refCount);
      }

      public static RpcHubClient LookupInstance(string instanceName)
      {
         var instanceNameKeySuffix = ", InstanceName=" + instanceName;

         lock (s_instances)
         {
            // Matches the name suffix with a case-sensitive ordinal comparison across all types
            // and returns the first live match; if two types share a name, dictionary order
            // decides which one comes back.
            return s_instances.Where(item => item.Key.EndsWith(instanceNameKeySuffix, StringComparison.Ordinal) && item.Value.IsAlive).Select(item => (RpcHubClient)item.Value.Target).FirstOrDefault();
         }
      }

      public static T LookupInstance<T>(string instanceName) where T : RpcHubClient
      {
         var key = typeof(T).AssemblyQualifiedName + ", InstanceName=" + instanceName;

         lock (s_instances)
         {
            WeakReference weakInstance;
            if (s_instances.TryGetValue(key, out weakInstance) &&
                weakInstance.IsAlive)
            {
               // Same key format as GetInstance, so lookups here ignore case while the untyped
               // overload does not.
               return (T)weakInstance.Target;
            }

            return default(T);
         }
      }

      public static RpcHubClient[] GetInstances()
      {
         lock (s_instances)
         {
            return s_instances.Where(item => item.Value.IsAlive).Select(item => (RpcHubClient)item.Value.Target).ToArray();
         }
      }

      [SuppressMessage("Microsoft.Design", "CA1004:GenericMethodsShouldProvideTypeParameter")]
      public static T[] GetInstances<T>()
         where T : RpcHubClient
      {
         lock (s_instances)
         {
            // Exact type match, so instances of subclasses of T are left out.
            return s_instances.Where(item => item.Value.IsAlive && item.Value.Target.GetType() == typeof(T)).Select(item => (T)item.Value.Target).ToArray();
         }
      }

      /// <summary>
      /// Deferred restart after a server Reset. It does nothing once disposed and otherwise blocks
      /// a pool thread until RestartAsync completes.
      /// </summary>
      protected void RestartOwner(object state)
      {
         using (Log.Hub.TraceEntryExit(new TC(m_tcms), "RpcHubClient.ReStartOwner"))
         {
            try
            {
               if (m_refCount == 0) { return; }

               var rpcClient = Owner;
               rpcClient?.RestartAsync().Wait();
            }
            catch (Exception ex)
            {
               Log.Hub.TraceError(new TC(m_tcms), "RpcHubClient.ReStartOwner - Error: {0}", ex);
            }
         }
      }

      [SuppressMessage("Microsoft.Maintainability", "CA1506:AvoidExcessiveClassCoupling")]
      [SuppressMessage("Microsoft.Maintainability", "CA1502:AvoidExcessiveComplexity")]
      internal void UpdateVirtualConnections(RpcClient rpcOwner, bool isClient, RpcHubConnection gatewayHubConnection, RpcHubGatewayUpdateConnectionsRequest request)
      {
         using (Log.Hub.TraceEntryExit(new TC(m_tcms), "RpcHubClient.UpdateVirtualConnections - From: [{0}]", gatewayHubConnection))
         {
            try
            {
               var rpcGatewayConnection = gatewayHubConnection.Connection;

               lock (m_connectionsByHostId)
               {
                  List<RpcHubConnection> removedConnections = null;
                  if (request.Removed != null)
                  {
                     removedConnections = new List<RpcHubConnection>();

                     foreach (var virtualConnection in request.Removed)
                     {
                        if (m_instanceName == null)
                        {
                           // This instance was Disposed while this thread was waiting for execution.
                           return;
                        }

                        // A removal applies only when the HostId still maps to the same
                        // ConnectionId, so an entry that has already replaced it stays.
                        if (m_connectionsByHostId.TryGetValue(virtualConnection.HostId, out var rpcHubConnection) && (rpcHubConnection.ConnectionId == virtualConnection.ConnectionId))
                        {
                           m_connectionsByHostId.TryRemove(virtualConnection.HostId, out var removedConnection);
                           removedConnections.Add(removedConnection);

                           Log.Hub.TraceInformation(new TC(m_tcms), "RpcHubClient.UpdateVirtualConnections - Remove [HostId \"{0}\", GatewayId=\"{1}\"]", virtualConnection.HostId, virtualConnection.ConnectionId);

                           if ((rpcOwner != null) && !rpcOwner.m_connections.TryRemove(virtualConnection.ConnectionId, out _))
                           {
                              if (m_instanceName == null)
                              {
                                 // This instance was Disposed while this thread was waiting for execution.
                                 return;
                              }

                              Log.Hub.TraceWarning(new TC(m_tcms), "RpcHubClient.UpdateVirtualConnections - Remove [HostId \"{0}\", GatewayId=\"{1}\"] successfully removed from Hub collection but it doesn't exist in Rpc collection", virtualConnection.HostId, virtualConnection.ConnectionId);
                           }

                           // The disconnect runs on the thread pool, outside the lock.
                           Task.Run(() => rpcHubConnection.Connection.InternalDisconnectedAsync(DisconnectedReason.VirtualConnectionRemoved, null));
                        }
                        else
                        {
                           // An id missing from the hub map but present in the RpcClient map is
                           // still removed there and logged.
                           if ((rpcOwner != null) && rpcOwner.m_connections.TryRemove(virtualConnection.ConnectionId, out _))
                           {
                              if (m_instanceName == null)
                              {
                                 // This instance was Disposed while this thread was waiting for execution.
                                 return;
                              }

                              Log.Hub.TraceWarning(new TC(m_tcms), "RpcHubClient.UpdateVirtualConnections - Remove [HostId \"{0}\", GatewayId=\"{1}\"] was not found in Hub collection but was successfully removed from Rpc collection", virtualConnection.HostId, virtualConnection.ConnectionId);
                           }
                        }
                     }
                  }

                  List<RpcHubConnection> addedConnections = null;
                  // Additions need an RpcClient to own the new connections; without one they are
                  // ignored.
                  if ((rpcOwner != null) && (request.Added != null))
                  {
                     addedConnections = new List<RpcHubConnection>();
                     foreach (var virtualConnection in request.Added)
                     {
                        if (m_instanceName == null)
                        {
                           // This instance was Disposed while this thread was waiting for execution.
                           return;
                        }

                        // Each virtual connection sends through the gateway link, with a header
                        // that carries its own ConnectionId.
                        var transport = new RpcVirtualTransport(rpcGatewayConnection);
                        transport.InitHeader(virtualConnection.ConnectionId);

                        var rpcConnection = new RpcConnection(rpcOwner, isClient, virtualConnection.ConnectionId, transport, null, null);
                        // The RequestUri is relative and holds the gateway link's ConnectionId,
                        // which records the link that carries this connection.
                        var rpcHubConnection = new RpcHubConnection(this, rpcConnection, virtualConnection.HostId, new Uri(rpcGatewayConnection.ConnectionId, UriKind.Relative), null);

                        rpcConnection.Tag = rpcHubConnection;
                        // A client-side connection is registered before OnConnected; a server-side
                        // one raises OnConnecting first and is registered afterward.
                        if (isClient)
                        {
                           var args = new RpcClientConnectedEventArgs(rpcConnection);
                           rpcOwner.m_connections.TryAdd(rpcConnection.ConnectionId, rpcConnection);
                           rpcConnection.OnConnected(args);
                        }
                        else
                        {
                           var args = new RpcServerConnectedEventArgs(rpcConnection);
                           rpcConnection.OnConnecting(args);
                           rpcOwner.m_connections.TryAdd(rpcConnection.ConnectionId, rpcConnection);
                        }
                        Log.Hub.TraceInformation(new TC(m_tcms), "RpcHubClient.UpdateVirtualConnections - Add [{0}]", rpcHubConnection);

                        // An existing entry for the HostId is marked replaced at the current
                        // revision without raising it, dropped from the RpcClient map and
                        // overwritten in the hub map.
                        if (m_connectionsByHostId.TryGetValue(virtualConnection.HostId, out var existingConnection))
                        {
                           if (m_instanceName == null)
                           {
                              // This instance was Disposed while this thread was waiting for execution.
                              return;
                           }

                           existingConnection.MarkAsReplaced(rpcHubConnection.ConnectionId, m_connectionsRevision);

                           Log.Hub.TraceWarning(new TC(m_tcms), "RpcHubClient.UpdateVirtualConnections - Add [HostId \"{0}\", ConnectionId=\"{1}\"] existing connection being replaced by: [ConnectionId=\"{2}\"]", virtualConnection.HostId, existingConnection.ConnectionId, rpcHubConnection.ConnectionId);

                           if (!rpcOwner.m_connections.TryRemove(existingConnection.ConnectionId, out _))
                           {
                              if (m_instanceName == null)
                              {
                                 // This instance was Disposed while this thread was waiting for execution.
                                 return;
                              }

                              Log.Hub.TraceError(new TC(m_tcms), "RpcHubClient.UpdateVirtualConnections - UNEXPECTED: Add [HostId \"{0}\", ConnectionId=\"{1}\"] was not found in Hub collection but was successfully removed from Rpc collection", virtualConnection.HostId, existingConnection.ConnectionId);
                           }

                           m_connectionsByHostId[virtualConnection.HostId] = rpcHubConnection;
                        }
                        else
                        {
                           m_connectionsByHostId.TryAdd(virtualConnection.HostId, rpcHubConnection);
                        }

                        addedConnections.Add(rpcHubConnection);
                     }
                  }

                  // The snapshot is rebuilt once after all changes, even when the request changed
                  // nothing.
                  m_connections = m_connectionsByHostId.Select(i => i.Value).ToArray();

                  // Handlers run inside the dictionary lock; a handler that waits on another
                  // thread which needs this lock will block forever.
                  if ((removedConnections != null) && (removedConnections.Count > 0))
                  {
                     OnVirtualConnectionsRemoved(new RpcHubVirtualConnectionsRemovedEventArgs(removedConnections, request.Revision));
                  }

                  if ((addedConnections != null) && (addedConnections.Count > 0))
                  {
                     OnVirtualConnectionsAdded(new RpcHubVirtualConnectionsAddedEventArgs(addedConnections, request.Revision));
                  }
               }
            }
            catch (Exception e)
            {
               if (!IsDisposed)
               {
                  Log.Hub.TraceError(new TC(m_tcms), "RpcHubClient.UpdateVirtualConnections - From: [{0}]. Error: {1}", gatewayHubConnection, e);
               }
            }
         }
      }

      /// <summary>
      /// Called when a gateway could not forward to the target InterGateway; the virtual connection
      /// is dropped and closed with RpcInterGatewayNotFoundException.
      /// </summary>
      internal void GatewayForwardFailed(RpcClient rpcOwner, RpcHubConnection gatewayHubConnection, RpcGatewayForwardFailedRequest request)
      {
         using (Log.Hub.TraceEntryExit(new TC(m_tcms), "RpcHubClient.GatewayForwardFailed - From: [{0}]", gatewayHubConnection))
         {
            try
            {
               RemoveFaultedVirtualConnection(rpcOwner, request.ConnectionId, rpcHubConnection => new RpcInterGatewayNotFoundException(string.Format(CultureInfo.CurrentCulture, "Gateway for: [{0}] is no longer connected to the requested InterGateway for: [{1}]", gatewayHubConnection, (rpcHubConnection == null) ? $"ConnectionId=\"{request.ConnectionId}\"" : rpcHubConnection.ToString())));
            }
            catch (Exception e)
            {
               if (!IsDisposed)
               {
                  Log.Hub.TraceError(new TC(m_tcms), "RpcHubClient.GatewayForwardFailed - From: [{0}]. Error: {1}", gatewayHubConnection, e);
               }
            }
         }
      }

      /// <summary>
      /// Called when the InterGateway was reached but had no matching remote virtual connection;
      /// the connection is closed with RpcGatewayDestinationNotFoundException.
      /// </summary>
      internal void GatewayDispatchFailed(RpcClient rpcOwner, RpcHubConnection gatewayHubConnection, RpcGatewayDispatchFailedRequest request)
      {
         using (Log.Hub.TraceEntryExit(new TC(m_tcms), "RpcHubClient.GatewayDispatchFailed - From: [{0}]", gatewayHubConnection))
         {
            try
            {
               RemoveFaultedVirtualConnection(rpcOwner, request.ConnectionId, rpcHubConnection => new RpcGatewayDestinationNotFoundException(string.Format(CultureInfo.CurrentCulture, "Gateway for: [{0}] successfully contacted the requested InterGateway, but there's no corresponding remote virtual connection for: [{1}]", gatewayHubConnection, (rpcHubConnection == null) ? $"ConnectionId=\"{request.ConnectionId}\"" : rpcHubConnection.ToString())));
            }
            catch (Exception e)
            {
               if (!IsDisposed)
               {
                  Log.Hub.TraceError(new TC(m_tcms), "RpcHubClient.GatewayDispatchFailed - From: [{0}]. Error: {1}", gatewayHubConnection, e);
               }
            }
         }
      }

      /// <summary>
      /// Removes the connection from the RpcClient map by ConnectionId. If it was there, it is
      /// closed on the thread pool with the exception built by the callback and its HostId leaves
      /// the hub map. An unknown id does nothing.
      /// </summary>
      private void RemoveFaultedVirtualConnection(RpcClient rpcOwner, string connectionId, Func<RpcHubConnection, Exception> exceptionToThrow)
      {
         if (rpcOwner.m_connections.TryRemove(connectionId, out var connection))
         {
            var rpcHubConnection = connection.Tag as RpcHubConnection;
            if (rpcHubConnection != null)
            {
               Task.Run(() => connection.InternalDisconnectedAsync(DisconnectedReason.VirtualConnectionFaulted, exceptionToThrow(rpcHubConnection)));
               lock (m_connectionsByHostId)
               {
                  m_connectionsByHostId.TryRemove(rpcHubConnection.HostId, out _);
               }
            }
            else
            {
               Log.Hub.TraceError(new TC(m_tcms), "RpcHubClient.RemoveFaultedVirtualConnection - UNEXPECTED: Rpc connection ConnectionId=\"{0}\" does not have an associated Hub connection", connection.ConnectionId);
               Task.Run(() => connection.InternalDisconnectedAsync(DisconnectedReason.VirtualConnectionFaulted, exceptionToThrow(null)));
            }
         }
      }

      /// <summary>
      /// True once the reference count reaches zero; used to mute error logs during teardown.
      /// </summary>
      public bool IsDisposed
      {
         [MethodImpl(MethodImplOptions.AggressiveInlining)]
         get { return m_refCount == 0; }
      }

      [SuppressMessage("Microsoft.Design", "CA1063:ImplementIDisposableCorrectly")]
      public void Dispose()
      {
         // Only the call that brings the count to zero tears down; earlier calls just release a
         // reference.
         if (Interlocked.Decrement(ref m_refCount) == 0)
         {
            try
            {
               lock (s_instances)
               {
                  // Remove from s_instances first so that GetInstance doesn't attempt to resurrect the instance concurrently being Disposed.
                  var key = GetType().AssemblyQualifiedName + ", InstanceName=" + m_instanceName;
                  s_instances.Remove(key);

                  // Teardown runs inside the registry lock, so GetInstance calls for any name wait
                  // until it finishes.
                  Dispose(true);
                  // A null name tells UpdateVirtualConnections, which checks it, to stop.
                  m_instanceName = null;
               }
            }
            finally
            {
               GC.SuppressFinalize(this);
            }
         }
      }

      ~RpcHubClient()
      {
         // The finalizer runs the same teardown but leaves the registry and the reference count
         // alone.
         Dispose(false);
      }

      protected int RefCount
      {
         get { return m_refCount; }
      }

      [SuppressMessage("Microsoft.Usage", "CA2213:DisposableFieldsShouldBeDisposed", MessageId = "m_rpcClient")]
      protected virtual void Dispose(Boolean disposing)
      {
         using (Log.Hub.TraceEntryExit(new TC(m_tcms), "RpcHubClient.Dispose"))
         {
            try
            {
               // Unsubscribing from the static network event removes the reference it holds to
               // this instance.
               NetworkChange.NetworkAddressChanged -= NetworkChange_NetworkAddressChanged;
            }
            catch (Exception e)
            {
               Log.Hub.TraceError(new TC(m_tcms), "RpcHubClient.Dispose - Error: {0}", e);
            }

            if (m_sequencedTimer != null)
            {
               try
               {
                  // Unhooking first means no further dispatch reaches this instance.
                  m_sequencedTimer.DispatchAsync -= SequencedTimer_DispatchAsync;
               }
               catch (Exception ex)
               {
                  Log.Hub.TraceError(new TC(m_tcms), "RpcHubClient.Dispose - Error: {0}", ex);
               }
               try
               {
                  m_sequencedTimer.Dispose();
               }
               catch (Exception e)
               {
                  Log.Hub.TraceError(new TC(m_tcms), "RpcHubClient.Dispose - Error: {0}", e);
               }

               m_sequencedTimer = null;
            }

            // Takes the current RpcClient and sets the field to null, so later readers see no
            // client.
            var rpcClient = Interlocked.CompareExchange(ref m_rpcClient, null, m_rpcClient);
            if (rpcClient != null)
            {
               // Avoid triggering automatic restart while disposing.
               try
               {
                  rpcClient.RestartedAsync -= RpcClient_RestartedAsync;
               }
               catch (Exception e)
               {
                  Log.Hub.TraceError(new TC(m_tcms), "RpcHubClient.Dispose - Error: {0}", e);
               }

               try
               {
                  rpcClient.Dispose();
               }
               catch (Exception e)
               {
                  Log.Hub.TraceError(new TC(m_tcms), "RpcHubClient.Dispose - Error: {0}", e);
               }
            }

            // A disposable dispatch pool held by m_rpcOptions is disposed together with this
            // client.
            if (m_rpcOptions.DispatchThreadPool is IDisposable rpcClientBondedDispatchThreadPool)
            {
               try
               {
                  rpcClientBondedDispatchThreadPool.Dispose();
               }
               catch (Exception e)
               {
                  Log.Hub.TraceError(new TC(m_tcms), "RpcHubClient.Dispose - Error: {0}", e);
               }
            }
         }
      }

      /// <summary>
      /// Set once under ThisLock in StartClientAsync and read by every timer run and reconnect
      /// calculation.
      /// </summary>
      protected RpcHubClientOptions Options
      {
         get { return m_options; }
         set { m_options = value; }
      }

      /// <summary>
      /// One target per connection. Connected captures the owning hub client from the RpcClient Tag
      /// and the hub connection from the connection Tag, and every callback forwards to the owner
      /// with that connection as the sender.
      /// </summary>
      private sealed class RpcHubClientTarget : IRpcClientService, IRpcHubClient, IRpcHub, IRpcGatewayClient
      {
         private RpcHubClient m_rpcHubOwner;
         private RpcHubConnection m_rpcHubConnection;

         void IRpcClientService.Connected(RpcService rpcService, RpcClientConnectedEventArgs eventArgs)
         {
            if (rpcService == null) { throw new ArgumentNullException("rpcService"); }
            if (eventArgs == null) { throw new ArgumentNullException("eventArgs"); }

            m_rpcHubOwner = (RpcHubClient)eventArgs.Connection.Owner.Tag;
            m_rpcHubConnection = (RpcHubConnection)eventArgs.Connection.Tag;
         }

         [MethodImpl(MethodImplOptions.AggressiveInlining)]
         Task<RpcHubCheckConnectionReply> IRpcHub.CheckConnectionAsync(RpcHubCheckConnectionRequest request)
         {
            // Health checks from the remote side are always answered Ok, and no state is touched.
            return Task.FromResult(new RpcHubCheckConnectionReply { Status = RpcHubCheckConnectionStatus.Ok });
         }

         [MethodImpl(MethodImplOptions.AggressiveInlining)]
         Task<Properties> IRpcHub.ExchangePropertiesAsync(Properties properties)
         {
            // Handler exceptions fault the task; t.Result then rethrows them as an
            // AggregateException, which faults the reply.
            return m_rpcHubOwner.OnClientPropertiesReceivedAsync(m_rpcHubConnection, (DynamicProperties)properties.Dictionary, PropertiesReceivedScenario.SingleTarget).ContinueWith<Properties>(t => new Properties { Dictionary = t.Result }, CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
         }

         [MethodImpl(MethodImplOptions.AggressiveInlining)]
         Task<Properties> IRpcHub.MulticastPropertiesAsync(Properties properties)
         {
            return m_rpcHubOwner.OnClientPropertiesReceivedAsync(m_rpcHubConnection, (DynamicProperties)properties.Dictionary, PropertiesReceivedScenario.Multicast).ContinueWith<Properties>(t => new Properties { Dictionary = t.Result }, CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
         }

         [MethodImpl(MethodImplOptions.AggressiveInlining)]
         void IRpcHub.SendPropertiesOneWay(Properties properties)
         {
#pragma warning disable 4014
            // One-way calls return at once, and the handler runs on the thread pool.
            Task.Run(() => m_rpcHubOwner.OnPropertiesReceivedOneWayAsync(m_rpcHubConnection, (DynamicProperties)properties.Dictionary, PropertiesReceivedScenario.SingleTarget));
#pragma warning restore 4014
         }

         [MethodImpl(MethodImplOptions.AggressiveInlining)]
         void IRpcHub.MulticastPropertiesOneWay(Properties properties)
         {
#pragma warning disable 4014
            Task.Run(() => m_rpcHubOwner.OnPropertiesReceivedOneWayAsync(m_rpcHubConnection, (DynamicProperties)properties.Dictionary, PropertiesReceivedScenario.Multicast));
#pragma warning restore 4014
         }

         [MethodImpl(MethodImplOptions.AggressiveInlining)]
         Task<RpcHubRefreshServersListReply> IRpcHubClient.RefreshServersListAsync(RpcHubRefreshServersListRequest request)
         {
            // Replies with the servers list revision this client currently holds.
            return m_rpcHubOwner.OnRefreshServersListAsync(m_rpcHubConnection, request.NewRevisionNumber, request.Delay).ContinueWith(t => new RpcHubRefreshServersListReply{CurrentRevisionNumber = t.Result}, CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
         }

         [MethodImpl(MethodImplOptions.AggressiveInlining)]
         void IRpcGatewayClient.UpdateConnectionsOneWay(RpcGatewayClientUpdateConnectionsRequest request)
         {
            // Gateway updates are applied to the RpcClient's map as a client-side owner.
            m_rpcHubOwner.UpdateVirtualConnections(m_rpcHubOwner.m_rpcClient, true, m_rpcHubConnection, request);
         }

         [MethodImpl(MethodImplOptions.AggressiveInlining)]
         void IRpcGatewayClient.ForwardFailedOneWay(RpcGatewayForwardFailedRequest request)
         {
            m_rpcHubOwner.GatewayForwardFailed(m_rpcHubOwner.m_rpcClient, m_rpcHubConnection, request);
         }

         [MethodImpl(MethodImplOptions.AggressiveInlining)]
         void IRpcGatewayClient.DispatchFailedOneWay(RpcGatewayDispatchFailedRequest request)
         {
            m_rpcHubOwner.GatewayDispatchFailed(m_rpcHubOwner.m_rpcClient, m_rpcHubConnection, request);
         }
      }

      /// <summary>
      /// Bytes counterpart of RpcHubClientTarget: it binds to the owner and the connection when
      /// connected and forwards each received stream to OnBytesReceived.
      /// </summary>
      private sealed class RpcHubBytesTarget : IRpcBytesReceiver, IRpcClientBytesService
      {
         private RpcHubClient m_rpcHubOwner;
         private RpcHubConnection m_rpcHubConnection;

         void IRpcClientBytesService.Connected(RpcClientConnectedEventArgs eventArgs)
         {
            if (eventArgs == null) { throw new ArgumentNullException("eventArgs"); }

            m_rpcHubOwner = (RpcHubClient)eventArgs.Connection.Owner.Tag;
            m_rpcHubConnection = (RpcHubConnection)eventArgs.Connection.Tag;
         }

         [MethodImpl(MethodImplOptions.AggressiveInlining)]
         void IRpcBytesReceiver.BytesReceived(RpcConnection rpcConnection, Stream stream)
         {
            m_rpcHubOwner.OnBytesReceived(m_rpcHubConnection, stream);
         }
      }

      /// <summary>
      /// Bridges RpcClient hooks into the hub client: connect, disconnect and roundtrip events go
      /// to RpcHubClient methods, and accept args are wrapped into hub args.
      /// </summary>
      internal class InternalRpcClient : RpcClient
      {
         protected RpcHubClient m_rpcHubClient;

         public InternalRpcClient(RpcHubClient rpcHubClient, RpcOptions rpcOptions) : base(rpcOptions)
         {
            m_rpcHubClient = rpcHubClient;
         }

         protected override Task OnClientConnectionAcceptedAsync(RpcClientConnectionAcceptedEventArgs eventArgs)
         {
            var args = new RpcHubClientConnectionAcceptedEventArgs(eventArgs);
            // Stored in AcceptTag so RpcClient_ClientConnectingAsync can pass the same args on to
            // ClientConnectedAsync.
            eventArgs.AcceptTag = args;
            return m_rpcHubClient.OnClientConnectionAcceptedAsync(args);
         }

         protected override Task OnClientConnectingAsync(RpcClientConnectedEventArgs eventArgs)
         {
            return m_rpcHubClient.RpcClient_ClientConnectingAsync(eventArgs);
         }

         protected override Task OnClientDisconnectedAsync(RpcClientDisconnectedEventArgs eventArgs)
         {
            return m_rpcHubClient.RpcClient_ClientDisconnectedAsync(eventArgs);
         }

         protected internal override void OnRpcRoundtrip(RpcConnection rpcConnection, string messageId, string serviceId, string operationId, TimeSpan localElapsed, TimeSpan remoteElapsed, TimeSpan sendLatency, TimeSpan networkLatency, TimeSpan dispatchLatency, TimeSpan totalLatency)
         {
            // Expects each connection's Tag to already be its hub connection when a roundtrip
            // completes.
            m_rpcHubClient.OnRpcRoundtrip((RpcHubConnection)rpcConnection.Tag, messageId, serviceId, operationId, localElapsed, remoteElapsed, sendLatency, networkLatency, dispatchLatency, totalLatency);
         }
      }

      private sealed class GatewayRpcClient : InternalRpcClient
      {
         public GatewayRpcClient(RpcHubClient rpcHubClient, RpcOptions rpcOptions) : base(rpcHubClient, rpcOptions)
         {
         }
      }

      /// <summary>
      /// Fixed-size moving average over the last maxSize values, kept as a ring buffer plus a
      /// running total.
      /// </summary>
      private struct MovingAverage
      {
         private readonly int[] m_data; // Circular/Ring buffer.
         private int m_tail;
         private int m_size;
         private int m_total;

         /// <summary>
         /// m_size starts at 1 so that Average divides by 1, not 0, before any value is recorded,
         /// which gives 0.
         /// </summary>
         public MovingAverage(int maxSize)
         {
            m_data = new int[maxSize];
            m_tail = -1;
            m_size = 1;
            m_total = 0;
         }

         [SuppressMessage("Microsoft.Reliability", "CA2002:DoNotLockOnObjectsWithWeakIdentity")]
         public void Record(int value)
         {
            // Locks on the buffer array because the struct itself has no stable identity.
            lock (m_data)
            {
               // Filling phase: the first record only moves m_tail from -1 to 0, and later ones
               // also grow m_size. Example with 10 slots: after 10 records m_size is 10 and m_tail
               // is 9.
               if (m_size < m_data.Length)
               {
                  if (m_tail >= 0)
                  {
                     ++m_size;
                  }

                  ++m_tail;
               }
               else
               {
                  // Full phase: the oldest slot is overwritten. The 11th record moves m_tail to (9
                  // + 1) % 10 = 0 and subtracts the value stored there from the total.
                  m_tail = (m_tail + 1) % m_size;
                  m_total -= m_data[m_tail];
               }

               m_total += value;
               m_data[m_tail] = value;
            }
         }

         [SuppressMessage("Microsoft.Reliability", "CA2002:DoNotLockOnObjectsWithWeakIdentity")]
         public int Average
         {
            get
            {
               lock (m_data)
               {
                  // Integer division rounds down: recorded values 3 and 4 give 7 / 2 = 3.
                  return m_total / m_size;
               }
            }
         }
      }
   }
}
