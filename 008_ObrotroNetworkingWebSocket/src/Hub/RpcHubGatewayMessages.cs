using Obrotro.Networking.WebSocket.Rpc;
using System;
using System.Runtime.Serialization;

namespace Obrotro.Networking.WebSocket.Hub
{
    #region Gateway Messages To/From Hub

    /// <summary>
    /// Request from Gateway-to-Hub about update of connections
    /// </summary>
    [DataContract(Namespace = "http://schemas.vendor.example/Obrotro.Networking.WebSocket")]
    class RpcGatewayUpdateConnectionsRequest : RpcHubGatewayUpdateConnectionsRequest
    {
    }

    /// <summary>
    /// Gateway reports failed dispatch
    /// </summary>
    [DataContract(Namespace = "http://schemas.vendor.example/Obrotro.Networking.WebSocket")]
    sealed class RpcGatewayDispatchFailedRequest : DataContract
    {
        /// <summary>
        /// Remote connection identifier identifying the caller
        /// </summary>
        [DataMember(Order = 1, EmitDefaultValue = false)]
        public string ConnectionId { get; set; }
    }

    /// <summary>
    /// Gateway request to prepare for rebalance.
    /// </summary>
    [DataContract(Namespace = "http://schemas.vendor.example/Obrotro.Networking.WebSocket")]
    sealed class RpcGatewayBeforeRebalanceRequest : DataContract
    {
        /// <summary>
        /// The time the Gateway wants to rebalance its clients
        /// </summary>
        [DataMember(Order = 1, IsRequired = true)]
        public DateTime Timestamp { get; set; }
    }

    #endregion

    #region Gateway Messages To/From Gateway

    /// <summary>
    /// Request from Gateway-Client-to-Gateway about update of connections
    /// </summary>
    [DataContract(Namespace = "http://schemas.vendor.example/Obrotro.Networking.WebSocket")]
    class RpcGatewayClientUpdateConnectionsRequest : RpcHubGatewayUpdateConnectionsRequest
    {
    }

    /// <summary>
    /// Gateway-Client reports failed forwarding
    /// </summary>
    [DataContract(Namespace = "http://schemas.vendor.example/Obrotro.Networking.WebSocket")]
    sealed class RpcGatewayForwardFailedRequest : DataContract
    {
        /// <summary>
        /// Remote connection identifier identifying the caller
        /// </summary>
        [DataMember(Order = 1, EmitDefaultValue = false)]
        public string ConnectionId { get; set; }
    }

    /// <summary>
    /// Rebalance notification from gateway client to gateway server.
    /// </summary>
    [DataContract(Namespace = "http://schemas.vendor.example/Obrotro.Networking.WebSocket")]
    sealed class RpcGatewayClientRebalanceRequest : DataContract
    {
        /// <summary>
        /// Suggested gateway server, or null if unspecified.
        /// </summary>
        [DataMember(Order = 1, EmitDefaultValue = false)]
        public string SuggestedServer { get; set; }
    }
    #endregion
}
