/*
 * Wraps an RpcConnection with the hub-level identity of the peer: its host id, request URI,
 * connect time, property bag and owning client. Role, connection id, virtual state, proxies, byte
 * sending and call enumeration are forwarded to the wrapped connection. The link back from an
 * RpcConnection relies on its Tag holding this object, which FromRpc and Gateway both read.
 * Internal bookkeeping is kept in property keys that start with '*', and ToString hides those
 * keys.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Runtime.CompilerServices;
using Obrotro.Diagnostics.Tracing;
using Obrotro.Networking.WebSocket.Core;
using Obrotro.Networking.WebSocket.Rpc;

namespace Obrotro.Networking.WebSocket.Hub
{
    /// <summary>
    /// Represents an RPC connection between two hosts managed by a hub.
    /// Surfaces other peer information like the hostId of the connection.
    /// </summary>
    public sealed class RpcHubConnection
    {
        /// <summary>
        /// ConnectedAt is stamped in UTC when the object is created, not when the underlying socket
        /// opened.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)] internal RpcHubConnection(RpcHubClient owner, RpcConnection rpcConnection, string hostId, Uri requestUri, DynamicProperties properties) { Owner = owner; Connection = rpcConnection; HostId = hostId; RequestUri = requestUri; Properties = properties; ConnectedAt = DateTime.UtcNow; }
        internal readonly RpcConnection Connection;
        public RpcHubClient Owner { [MethodImpl(MethodImplOptions.AggressiveInlining)] get; internal set; }
        public string HostId { [MethodImpl(MethodImplOptions.AggressiveInlining)] get; internal set; }
        public Uri RequestUri { [MethodImpl(MethodImplOptions.AggressiveInlining)] get; internal set; }
        public DateTime ConnectedAt { [MethodImpl(MethodImplOptions.AggressiveInlining)] get; internal set; }
        public DynamicProperties Properties { [MethodImpl(MethodImplOptions.AggressiveInlining)] get; internal set; }
        public object Tag { [MethodImpl(MethodImplOptions.AggressiveInlining)] get; set; }

        public bool IsClient { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => Connection.IsClient; }
        /// <summary>
        /// Reads the "*GatewayClient" flag that the server accept args write into the shared
        /// property bags.
        /// </summary>
        public bool IsGatewayClient { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => Properties.GetValueOrDefault("*GatewayClient", false); }
        /// <summary>
        /// Resolves the gateway through the RPC gateway connection's Tag. The result is null when
        /// there is no gateway or when that Tag is not a hub connection.
        /// </summary>
        public RpcHubConnection Gateway { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => Connection.Gateway?.Tag as RpcHubConnection; }
        public string ConnectionId { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => Connection.ConnectionId; }
        public bool IsVirtual { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => Connection.IsVirtual; }

        [MethodImpl(MethodImplOptions.AggressiveInlining)] public TContract GetChannel<TContract>(string serviceId) where TContract : class => Connection.GetProxy<TContract>(serviceId);
        [MethodImpl(MethodImplOptions.AggressiveInlining)] public TContract GetChannel<TContract>() where TContract : class => Connection.GetProxy<TContract>();
        [MethodImpl(MethodImplOptions.AggressiveInlining)] public void SendBytesOneWay(Action<System.IO.Stream> fillInData) => Connection.SendBytesOneWay(fillInData);
        [MethodImpl(MethodImplOptions.AggressiveInlining)] public System.Threading.Tasks.Task SendBytesAsync(Action<System.IO.Stream> fillInData) => Connection.SendBytesAsync(fillInData);
        public System.Collections.Generic.IEnumerable<OutstandingCall> EnumerateCalls() { return Connection.EnumerateCalls(); }
        public int CancelCalls() { return Connection.CancelCalls(); }

        /// <summary>
        /// Builds the text in a thread-static builder and releases it to a string at the end. The
        /// role label comes from IsClient combined with the gateway state: gateway client or
        /// server, virtual client or server (with the gateway's host id when it resolves), or plain
        /// Client or Server. The non-reserved properties follow the label.
        /// </summary>
        public override string ToString()
        {
            StringBuilder m_sb = ThreadStaticStringBuilder.Acquire();
            m_sb.Append("HostId=\"").Append(HostId).Append("\", ConnectionId=\"").Append(ConnectionId).Append("\", Uri=\"").Append(RequestUri);
            if (IsClient)
            {
                if (IsGatewayClient) m_sb.Append("\", GatewayClient");
                else if (this.Connection.Gateway != null) { m_sb.Append(", VirtualClient"); if (this.Connection.Gateway?.Tag is RpcHubConnection gateway) m_sb.Append(", Gateway=\"").Append(gateway.HostId).Append('"'); }
                else m_sb.Append("\", Client");
            }
            else
            {
                if (IsGatewayClient) m_sb.Append("\", GatewayServer");
                else if (this.Connection.Gateway != null) { m_sb.Append(", VirtualServer"); if (this.Connection.Gateway?.Tag is RpcHubConnection gateway) m_sb.Append(", Gateway=\"").Append(gateway.HostId).Append('"'); }
                else m_sb.Append("\", Server");
            }
            if (Properties != null)
            {
                m_sb.Append(", ");
                // The filter drops every key whose first character is '*', so internal entries
                // such as "*ReplacedBy" never appear in the text.
                Properties.ToString(m_sb, key => key[0] != '*', ", ");
            }
            return ThreadStaticStringBuilder.ReleaseToString(m_sb);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static RpcHubConnection FromRpc(RpcConnection rpcConnection)
        {
            // Returns null both for a null connection and for one whose Tag is not a hub
            // connection.
            if (rpcConnection != null) return rpcConnection.Tag as RpcHubConnection;
            return null;
        }

        /// <summary>
        /// Records which connection replaced this one, the connections revision and the UTC time.
        /// The bag is created first if it is missing, so the writes cannot hit null.
        /// </summary>
        internal void MarkAsReplaced(string connectionId, long connectionsRevision)
        {
            if (Properties == null) Properties = new DynamicProperties();
            Properties["*ReplacedBy"] = connectionId;
            Properties["*ConnectionsRevision"] = connectionsRevision;
            Properties["*ReplacedAt"] = DateTime.UtcNow;
        }
        internal string GetReplacedBy()
        {
            return Properties.GetValueOrDefault<string>("*ReplacedBy");
        }
        internal long GetConnectionsRevision()
        {
            return Properties.GetValueOrDefault<long>("*ConnectionsRevision");
        }
        internal bool TryGetReplacedAt(out DateTime value)
        {
            return Properties.TryGetValue<DateTime>("*ReplacedAt", out value);
        }

        /// <summary>
        /// The getter reads the reserved key, and the setter creates the bag if it is missing
        /// before writing it.
        /// </summary>
        internal string RemoteEndPointAddress
        {
            get => Properties.GetValueOrDefault<string>("*RemoteEndPointAddress");
            set
            {
                if (Properties == null) Properties = new DynamicProperties();
                Properties["*RemoteEndPointAddress"] = value;
            }
        }
    }
}
