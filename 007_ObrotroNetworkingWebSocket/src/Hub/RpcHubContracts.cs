using System;
using System.Collections.Generic;
using System.ServiceModel;
using System.Threading.Tasks;
using Obrotro.Networking.WebSocket.Core;

namespace Obrotro.Networking.WebSocket.Hub
{
    /// <summary>
    /// Gives the URIs (and optionally the host ids) that a hub client connects to, on each run of
    /// its connection timer.
    /// </summary>
    public delegate Task<IEnumerable<RpcHubUriInfo>> RpcHubGetUrisToConnectTo(SequencedTimerEventArgs eventArgs);

    /// <summary>Where a properties message came from.</summary>
    public enum PropertiesReceivedScenario
    {
        SingleTarget = 0,
        Multicast,
        OnConnected,
    }

    public enum RpcHubCheckConnectionStatus
    {
        Ok = 0,
        /// <summary>The server asks the client to drop its connections and connect again.</summary>
        Reset,
    }

    /// <summary>A hub server asking its owner for the servers list to send to a client.</summary>
    public sealed class RpcHubQueryServersListEventArgs : EventArgs
    {
        internal RpcHubQueryServersListEventArgs(RpcHubConnection rpcHubConnection, long currentRevisionNumber)
        {
            Connection = rpcHubConnection;
            CurrentRevisionNumber = currentRevisionNumber;
        }

        public RpcHubConnection Connection { get; }

        /// <summary>The revision that the client holds.</summary>
        public long CurrentRevisionNumber { get; }

        public long NewRevisionNumber { get; set; }

        public IDictionary<string, Uri> ServersList { get; set; }
    }

    /// <summary>What both hub ends serve to each other.</summary>
    [ServiceContract]
    internal interface IRpcHub
    {
        [OperationContract]
        Task<RpcHubCheckConnectionReply> CheckConnectionAsync(RpcHubCheckConnectionRequest request);

        [OperationContract]
        Task<Properties> ExchangePropertiesAsync(Properties properties);

        [OperationContract]
        Task<Properties> MulticastPropertiesAsync(Properties properties);

        [OperationContract(IsOneWay = true)]
        void SendPropertiesOneWay(Properties properties);

        [OperationContract(IsOneWay = true)]
        void MulticastPropertiesOneWay(Properties properties);
    }

    /// <summary>Served by hub clients.</summary>
    [ServiceContract]
    internal interface IRpcHubClient : IRpcHub
    {
        [OperationContract]
        Task<RpcHubRefreshServersListReply> RefreshServersListAsync(RpcHubRefreshServersListRequest request);
    }

    /// <summary>Served by hub servers.</summary>
    [ServiceContract]
    internal interface IRpcHubServer : IRpcHub
    {
    }

    /// <summary>Served by the clients of a gateway: the virtual connections reached through it.</summary>
    [ServiceContract]
    internal interface IRpcGatewayClient
    {
        [OperationContract(IsOneWay = true)]
        void UpdateConnectionsOneWay(RpcGatewayClientUpdateConnectionsRequest request);

        [OperationContract(IsOneWay = true)]
        void ForwardFailedOneWay(RpcGatewayForwardFailedRequest request);

        [OperationContract(IsOneWay = true)]
        void DispatchFailedOneWay(RpcGatewayDispatchFailedRequest request);
    }

    /// <summary>Served by gateway servers to their gateway clients.</summary>
    [ServiceContract]
    internal interface IRpcGatewayServer
    {
    }

    /// <summary>Served by gateways to each other.</summary>
    [ServiceContract]
    internal interface IRpcInterGateway
    {
        [OperationContract(IsOneWay = true)]
        void UpdateConnectionsOneWay(RpcInterGatewayUpdateConnectionsRequest request);

        [OperationContract(IsOneWay = true)]
        void DispatchFailedOneWay(RpcGatewayDispatchFailedRequest request);
    }
}
