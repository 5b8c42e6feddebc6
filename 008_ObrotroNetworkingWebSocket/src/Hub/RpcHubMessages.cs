using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Obrotro.Networking.WebSocket.Rpc;

namespace Obrotro.Networking.WebSocket.Hub
{
    #region RPC Hub Handshake Data Contracts

    /// <summary>
    /// Contains additional Hub-specific information about the connection sent to the client during the connection
    /// handshake
    /// </summary>
    [DataContract(Namespace = "http://schemas.vendor.example/Obrotro.Networking.WebSocket")]
    class RpcHubAcceptData : DataContract
    {
        /// <summary>
        /// Version of the Hub
        /// </summary>
        [DataMember(Order = 1, IsRequired = true, Name = "Version")]
        public string RpcHubVersion { get; internal set; }

        /// <summary>
        /// Hub identifier of the client
        /// </summary>
        [DataMember(Order = 2)]
        public string HostId { get; set; }

        /// <summary>
        /// Client properties included in the connection request
        /// </summary>
        [DataMember(Order = 3, EmitDefaultValue = false)]
        public Dictionary<string, object> ConnectionProperties { get; set; }

        /// <summary>
        /// Hub-allocated properties associated with the connection
        /// </summary>
        [DataMember(Order = 4, EmitDefaultValue = false)]
        public Dictionary<string, object> Properties { get; set; }

        /// <summary>
        /// Application-specific data returned during the handshake, if any
        /// </summary>
        [DataMember(Order = 5, EmitDefaultValue = false)]
        public object AppData { get; set; }
    }

    /// <summary>
    /// Connection check request sent to the hub
    /// </summary>
    [DataContract(Namespace = "http://schemas.vendor.example/Obrotro.Networking.WebSocket")]
    class RpcHubCheckConnectionRequest : DataContract
    {
        /// <summary>
        /// The next time that the endpoint wishes to make a CheckConnection request.  Communicates keep-alive
        /// interval.
        /// </summary>
        [DataMember(Order = 1, EmitDefaultValue = false)]
        public TimeSpan NextCallIn { get; set; }

        /// <summary>
        /// The current revision number of the endpoint's list of servers.
        /// </summary>
        [DataMember(Order = 2, EmitDefaultValue = false)]
        public long ServersListRevisionNumber { get; set; }

        /// <summary>
        /// Server (gateway) client group connection counts
        /// </summary>
        [DataMember(Order = 3, EmitDefaultValue = false)]
        public KeyValuePair<string, int>[] GatewayClientsByGroup { get; set; }
    }

    /// <summary>
    /// Reply to a connection check request
    /// </summary>
    [DataContract(Namespace = "http://schemas.vendor.example/Obrotro.Networking.WebSocket")]
    class RpcHubCheckConnectionReply : DataContract
    {
        /// <summary>
        /// Hub connection status
        /// </summary>
        [DataMember(Order = 1, EmitDefaultValue = false)]
        public RpcHubCheckConnectionStatus Status { get; set; }

        /// <summary>
        /// Up-to-date server list of the most-recent revision, or null if not included.
        /// </summary>
        [DataMember(Order = 2, EmitDefaultValue = false)]
        public Dictionary<string, Uri> ServersList { get; set; }

        /// <summary>
        /// The revision of the server list in <see cref="ServersList"/>.
        /// </summary>
        [DataMember(Order = 3, EmitDefaultValue = false)]
        public long ServersListRevisionNumber { get; set; }

        /// <summary>
        /// Total number of accepted clients currently established in the Hub Server
        /// </summary>
        [DataMember(Order = 4, EmitDefaultValue = false)]
        public int ConnectedClients { get; set; }

        /// <summary>
        /// Server (gateway) client group connection counts
        /// </summary>
        [DataMember(Order = 5, EmitDefaultValue = false)]
        public KeyValuePair<string, int>[] GatewayClientsByGroup { get; set; }
    }

    /// <summary>
    /// Request to refresh the servers list
    /// </summary>
    [DataContract(Namespace = "http://schemas.vendor.example/Obrotro.Networking.WebSocket")]
    class RpcHubRefreshServersListRequest : DataContract
    {
        /// <summary>
        /// The revision number of the servers list to fetch.
        /// </summary>
        [DataMember(Order = 1, EmitDefaultValue = false)]
        public long NewRevisionNumber { get; set; }

        /// <summary>
        /// Optional delay before handling this request.
        /// </summary>
        [DataMember(Order = 2, EmitDefaultValue = false)]
        public TimeSpan Delay { get; set; }

        /// <summary>
        /// Whether to force a refresh of the servers list.
        /// </summary>
        [DataMember(Order = 3, EmitDefaultValue = false)]
        public bool Force { get; set; }
    }

    /// <summary>
    /// Reply to a servers list refresh request
    /// </summary>
    [DataContract(Namespace = "http://schemas.vendor.example/Obrotro.Networking.WebSocket")]
    class RpcHubRefreshServersListReply : DataContract
    {
        /// <summary>
        /// The current revision number on the hub that replied to the request
        /// </summary>
        [DataMember(Order = 1, EmitDefaultValue = false)]
        public long CurrentRevisionNumber { get; set; }
    }

    #endregion
}
