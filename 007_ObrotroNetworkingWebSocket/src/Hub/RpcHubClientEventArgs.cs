/*
 * Defines the event argument types for a hub's connection lifecycle, on both the client side
 * (connecting, failed, accepted, connected, disconnected, properties received) and the server side
 * (accept, connected, disconnected). Several types wrap a lower-level RPC event args object and
 * forward reads and Reject calls to it. Others copy values at construction. The server accept args
 * feed the server connected args by reference, so values a handler sets during accept are the ones
 * the connected event later reads. A reserved "*GatewayClient" entry in the property bags carries
 * the gateway flag between the two sides.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using Obrotro.Networking.WebSocket.Core;
using Obrotro.Networking.WebSocket.Rpc;

namespace Obrotro.Networking.WebSocket.Hub
{
    /// <summary>
    /// Handed to handlers before a client connection attempt. Uri and ConnectOptions have setters,
    /// so a handler can change the target or the options in place. Skip is a plain flag that is
    /// left for the code raising the event to read back.
    /// </summary>
    public sealed class RpcHubClientConnectingEventArgs : EventArgs
    {
        public RpcHubClientConnectingEventArgs(Uri uri, ConnectOptions connectOptions, bool isAdditionalServer, string hostId, DynamicProperties properties)
        {
            this.Uri = uri;
            this.ConnectOptions = connectOptions;
            this.IsAdditionalServer = isAdditionalServer;
            this.HostId = hostId;
            this.Properties = properties;
        }

        public Uri Uri { get; set; }
        public ConnectOptions ConnectOptions { get; set; }
        public bool IsAdditionalServer { get; }
        public string HostId { get; }
        public DynamicProperties Properties { get; }
        public bool Skip { get; set; }
    }

    /// <summary>
    /// Carries the exception from a failed connection attempt together with the Uri and options
    /// that were used for it.
    /// </summary>
    public sealed class RpcHubClientConnectingFailedEventArgs : EventArgs
    {
        public RpcHubClientConnectingFailedEventArgs(Uri uri, ConnectOptions connectOptions, Exception exceptionCaught) { this.Uri = uri; this.ConnectOptions = connectOptions; this.ExceptionCaught = exceptionCaught; }
        public Uri Uri { get; set; }
        public ConnectOptions ConnectOptions { get; set; }
        public Exception ExceptionCaught { get; }
    }

    public sealed class RpcHubClientConnectedEventArgs : EventArgs
    {
        /// <summary>
        /// RequestUri, ConnectOptions and AcceptData are copied from the accepted args when this
        /// object is built, so later changes to that object are not seen here. A null accepted-args
        /// argument throws NullReferenceException on the first copy.
        /// </summary>
        internal RpcHubClientConnectedEventArgs(RpcHubConnection rpcHubConnection, RpcHubClientConnectionAcceptedEventArgs rpcHubConnectionAcceptedEventArgs, long connectionsRevision, string replacedConnectionId)
        {
            this.Connection = rpcHubConnection;
            this.RequestUri = rpcHubConnectionAcceptedEventArgs.RequestUri;
            this.ConnectOptions = rpcHubConnectionAcceptedEventArgs.ConnectOptions;
            this.AcceptData = rpcHubConnectionAcceptedEventArgs.AcceptData;
            this.ConnectionsRevision = connectionsRevision;
            this.Replaces = replacedConnectionId;
        }

        public RpcHubConnection Connection { get; }
        public Uri RequestUri { get; }
        public ConnectOptions ConnectOptions { get; }
        public object AcceptData { get; }
        public long ConnectionsRevision { get; }
        public string Replaces { get; } //connection id replaced by this one (or null)
    }

    public sealed class RpcHubClientDisconnectedEventArgs : EventArgs
    {
        internal RpcHubClientDisconnectedEventArgs(RpcHubConnection rpcHubConnection, long connectionsRevision, Exception exceptionCaught)
        {
            this.Connection = rpcHubConnection;
            this.ConnectionsRevision = connectionsRevision;
            this.ExceptionCaught = exceptionCaught;
        }

        public RpcHubConnection Connection { get; }
        public long ConnectionsRevision { get; }
        public Exception ExceptionCaught { get; }
        /// <summary>
        /// Settable by a handler; this class only stores the value and does not act on it.
        /// </summary>
        public TimeSpan ScheduleReconnectIn { get; set; }
        /// <summary>
        /// Evaluated on every read from the connection's "*ReplacedBy" property, which
        /// MarkAsReplaced writes, so it can change after the event is raised.
        /// </summary>
        public string ReplacedBy => this.Connection.GetReplacedBy(); // connection id that replaced our connection (or null)
    }

    /// <summary>
    /// Wraps the RPC client's accepted args and exposes the hub-specific payload carried in their
    /// AcceptData.
    /// </summary>
    public sealed class RpcHubClientConnectionAcceptedEventArgs : EventArgs
    {
        private readonly RpcClientConnectionAcceptedEventArgs m_rpcClientConnectionAcceptedEventArgs;
        private readonly RpcHubAcceptData m_rpcHubAcceptData;

        public RpcHubClientConnectionAcceptedEventArgs(RpcClientConnectionAcceptedEventArgs rpcConnectionAcceptedEventArgs)
        {
            if (rpcConnectionAcceptedEventArgs == null) throw new ArgumentNullException(nameof(rpcConnectionAcceptedEventArgs));
            this.m_rpcClientConnectionAcceptedEventArgs = rpcConnectionAcceptedEventArgs;
            // A direct cast: AcceptData of any other type throws InvalidCastException here. A null
            // AcceptData passes the cast, and HostId and the property getters would then throw
            // NullReferenceException when they dereference it.
            this.m_rpcHubAcceptData = (RpcHubAcceptData)rpcConnectionAcceptedEventArgs.AcceptData;
        }

        public Uri RequestUri { get => this.m_rpcClientConnectionAcceptedEventArgs.RequestUri; }
        public ConnectOptions ConnectOptions { get => this.m_rpcClientConnectionAcceptedEventArgs.ConnectOptions; }
        public string ConnectionId { get => this.m_rpcClientConnectionAcceptedEventArgs.ConnectionId; }
        public bool IsAccepted { get => this.m_rpcClientConnectionAcceptedEventArgs.IsAccepted; }
        internal string RejectReason { get => this.m_rpcClientConnectionAcceptedEventArgs.RejectReason; }
        public void Reject(string rejectReason) { this.m_rpcClientConnectionAcceptedEventArgs.Reject(rejectReason); }

        /// <summary>
        /// The hostId for RPC communication provided by the other host
        /// </summary>
        public string HostId { get => this.m_rpcHubAcceptData.HostId; }

        /// <summary>
        /// Properties shared with the remote host for this connection and all client connections created by hubClient.Connect
        /// </summary>
        public DynamicProperties ConnectionProperties
        {
            // Uses double-checked locking, with the shared accept data object as the lock. The
            // lock ensures that concurrent first readers create only one bag. The barrier makes
            // the new bag fully constructed before its reference is published, so a thread that
            // sees it non-null without the lock never sees a half-built object.
            get
            {
                if (this.m_rpcHubAcceptData.ConnectionProperties == null)
                {
                    lock (this.m_rpcHubAcceptData)
                    {
                        if (this.m_rpcHubAcceptData.ConnectionProperties == null)
                        {
                            DynamicProperties properties = new DynamicProperties();
                            System.Threading.Thread.MemoryBarrier();
                            this.m_rpcHubAcceptData.ConnectionProperties = properties;
                        }
                    }
                }
                // The cast throws InvalidCastException if the accept data already holds a
                // non-DynamicProperties object in this slot.
                return (DynamicProperties)this.m_rpcHubAcceptData.ConnectionProperties;
            }
        }

        /// <summary>
        /// Properties shared with the remote host sent for this connection only (not for all client connections created by hubClient.Connect)
        /// </summary>
        public DynamicProperties Properties
        {
            // Uses the same lazy creation pattern as ConnectionProperties, but on the
            // per-connection Properties slot, so the two bags stay independent.
            get
            {
                if (this.m_rpcHubAcceptData.Properties == null)
                {
                    lock (this.m_rpcHubAcceptData)
                    {
                        if (this.m_rpcHubAcceptData.Properties == null)
                        {
                            DynamicProperties properties = new DynamicProperties();
                            System.Threading.Thread.MemoryBarrier();
                            this.m_rpcHubAcceptData.Properties = properties;
                        }
                    }
                }
                return (DynamicProperties)this.m_rpcHubAcceptData.Properties;
            }
        }

        /// <summary>
        /// A custom accept data that can be passed by the client to the other endpoint 
        /// and set by the server in the accepted event args. Useful for non-hub applications.
        /// </summary>
        public object AcceptData { get => this.m_rpcHubAcceptData.AppData; }
    }

    public sealed class RpcHubClientPropertiesReceivedEventArgs : EventArgs
    {
        /// <summary>
        /// Raised when properties arrive on a connection. Scenario and IsOneWay are fixed at
        /// construction.
        /// </summary>
        public RpcHubClientPropertiesReceivedEventArgs(RpcHubConnection rpcHubConnection, DynamicProperties properties, PropertiesReceivedScenario scenario, bool isOneWay)
        {
            this.Connection = rpcHubConnection;
            this.Properties = properties;
            this.IsOneWay = isOneWay;
            this.Scenario = scenario;
        }

        public RpcHubConnection Connection { get; }
        public DynamicProperties Properties { get; }
        public PropertiesReceivedScenario Scenario { get; }
        public bool IsOneWay { get; }
        private DynamicProperties m_response;
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Usage", "CA2227:CollectionPropertiesShouldBeReadOnly")]
        public DynamicProperties Response
        {
            get { return m_response; }
            // A one-way delivery has no reply path, so setting Response throws
            // InvalidOperationException. Reading Response still returns null in that case.
            set
            {
                if (IsOneWay) throw new InvalidOperationException("Responses cannot be sent back to the caller when IsOneWay is True.");
                m_response = value;
            }
        }
    }

    /// <summary>
    /// Handed to server handlers while an incoming connection is being accepted. Context,
    /// IsAccepted, Reject and ConnectionId are forwarded to the wrapped RPC args.
    /// </summary>
    public class RpcHubServerAcceptConnectionEventArgs : EventArgs
    {
        private readonly RpcServerAcceptConnectionEventArgs m_rpcAcceptConnectionEventArgs;
        private string m_hostId;
        private Uri m_requestUri;

        internal RpcHubServerAcceptConnectionEventArgs(RpcServerAcceptConnectionEventArgs rpcServerAcceptConnectionEventArgs, string hostId, Uri requestUri, bool isGatewayClient)
        {
            this.m_rpcAcceptConnectionEventArgs = rpcServerAcceptConnectionEventArgs;
            this.m_hostId = hostId;
            this.m_requestUri = requestUri;
            // Goes through the private setter, so constructing with true already puts the gateway
            // flag into both property bags.
            this.IsGatewayClient = isGatewayClient;
        }

        public System.Net.HttpListenerContext Context { get => this.m_rpcAcceptConnectionEventArgs.Context; }
        public bool IsAccepted { get => this.m_rpcAcceptConnectionEventArgs.IsAccepted; }
        public void Reject(int statusCode, string statusDescription) { this.m_rpcAcceptConnectionEventArgs.Reject(statusCode, statusDescription); }

        public string ConnectionId
        {       
            get => this.m_rpcAcceptConnectionEventArgs.ConnectionId;
            private set => this.m_rpcAcceptConnectionEventArgs.ConnectionId = value;
        }

        /// <summary>
        /// A custom accept data that can be returned by the server to the client.
        /// Useful for non-hub applications.
        /// </summary>
        public object AcceptData { get; private set; }
        /// <summary>
        /// Only records the data for the client. It does not change IsAccepted, which is read from
        /// the wrapped args.
        /// </summary>
        public void Accept(object acceptData) { this.AcceptData = acceptData; }

        public string HostId { get => this.m_hostId; set => this.m_hostId = value; }

        public Uri RequestUri { get => this.m_requestUri; set => this.m_requestUri = value; }

        public bool IsGatewayClient
        {
            // Reads the flag from ClientConnectionProperties only. If a handler assigns a new bag
            // to ClientConnectionProperties after construction, the flag set by the constructor is
            // no longer seen.
            get => this.ClientConnectionProperties.GetValueOrDefault("*GatewayClient", false);
            private set
            {
                // True creates either bag if it is missing and writes the flag into both. False
                // only removes the key from bags that already exist, so no empty bags are created.
                if (value)
                {
                    if (this.ClientConnectionProperties == null) this.ClientConnectionProperties = new DynamicProperties();
                    this.ClientConnectionProperties["*GatewayClient"] = value;
                    if (this.ServerConnectionProperties == null) this.ServerConnectionProperties = new DynamicProperties();
                    this.ServerConnectionProperties["*GatewayClient"] = value;
                }
                else
                {
                    this.ClientConnectionProperties?.Remove("*GatewayClient");
                    this.ServerConnectionProperties?.Remove("*GatewayClient");
                }
            }
        }

        /// <summary>
        /// Properties shared with client for this current server connection
        /// </summary>
        [SuppressMessage("Microsoft.Usage", "CA2227:CollectionPropertiesShouldBeReadOnly")]
        public DynamicProperties ServerConnectionProperties { get; set; }

        /// <summary>
        /// Properties shared with the client for all future connections to other hosts
        /// </summary>
        [SuppressMessage("Microsoft.Usage", "CA2227:CollectionPropertiesShouldBeReadOnly")]
        public DynamicProperties ClientConnectionProperties { get; set; }

        /// <summary>
        /// Properties shared with the client for the accept response only
        /// </summary>
        [SuppressMessage("Microsoft.Usage", "CA2227:CollectionPropertiesShouldBeReadOnly")]
        public DynamicProperties AcceptProperties { get; set; }
    }

    public sealed class RpcHubServerConnectedEventArgs : EventArgs
    {
        private readonly RpcHubServerAcceptConnectionEventArgs m_rpcHubServerAcceptConnectionEventArgs;

        /// <summary>
        /// Keeps a reference to the accept args rather than copying from them. AcceptData, HostId,
        /// RequestUri, the gateway flag and the three property bags are all read live from that
        /// object.
        /// </summary>
        internal RpcHubServerConnectedEventArgs(RpcHubConnection rpcHubConnection, RpcHubServerAcceptConnectionEventArgs rpcHubServerAcceptConnectionEventArgs, long connectionsRevision, string replacedConnectionId)
        {
            this.Connection = rpcHubConnection;
            this.m_rpcHubServerAcceptConnectionEventArgs = rpcHubServerAcceptConnectionEventArgs;
            this.ConnectionsRevision = connectionsRevision;
            this.Replaces = replacedConnectionId;
        }

        public RpcHubConnection Connection { get; }
        public object AcceptData { get => this.m_rpcHubServerAcceptConnectionEventArgs.AcceptData; }
        public string HostId { get => this.m_rpcHubServerAcceptConnectionEventArgs.HostId; }
        public Uri RequestUri { get => this.m_rpcHubServerAcceptConnectionEventArgs.RequestUri; }
        public bool GatewayClient { get => this.m_rpcHubServerAcceptConnectionEventArgs.IsGatewayClient; }

        /// <summary>
        /// Properties shared with client for this current server connection
        /// </summary>
        [SuppressMessage("Microsoft.Usage", "CA2227:CollectionPropertiesShouldBeReadOnly")]
        public DynamicProperties ServerConnectionProperties { get => this.m_rpcHubServerAcceptConnectionEventArgs.ServerConnectionProperties; }

        /// <summary>
        /// Properties shared with the client for all future connections to other hosts
        /// </summary>
        [SuppressMessage("Microsoft.Usage", "CA2227:CollectionPropertiesShouldBeReadOnly")]
        public DynamicProperties ClientConnectionProperties { get => this.m_rpcHubServerAcceptConnectionEventArgs.ClientConnectionProperties; }

        /// <summary>
        /// Properties shared with the client for the accept response only
        /// </summary>
        [SuppressMessage("Microsoft.Usage", "CA2227:CollectionPropertiesShouldBeReadOnly")]
        public DynamicProperties AcceptProperties { get => this.m_rpcHubServerAcceptConnectionEventArgs.AcceptProperties; }

        public long ConnectionsRevision { get; }
        public string Replaces { get; }
    }

    public sealed class RpcHubServerDisconnectedEventArgs : EventArgs
    {
        /// <summary>
        /// Carries the closed connection, the connections revision at that point and the exception
        /// that ended it, if one was caught.
        /// </summary>
        internal RpcHubServerDisconnectedEventArgs(RpcHubConnection rpcHubConnection, long connectionsRevision, Exception exceptionCaught)
        {
            this.Connection = rpcHubConnection;
            this.ConnectionsRevision = connectionsRevision;
            this.ExceptionCaught = exceptionCaught;
        }

        public RpcHubConnection Connection { get; }
        public long ConnectionsRevision { get; }
        public Exception ExceptionCaught { get; }
    }
}
