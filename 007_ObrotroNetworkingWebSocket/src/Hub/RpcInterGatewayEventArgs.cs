/*
 * Declares the serialized messages gateways exchange about virtual connections, each identified by
 * a host id and connection id pair. A shared abstract base carries the source, a revision and the
 * added and removed connections. Two empty subclasses reuse that base so inter-gateway and
 * gateway-client updates travel as distinct contract types. Two further single-field messages
 * carry just a connection id.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

using Obrotro.Networking.WebSocket.Rpc;

using Obrotro.Diagnostics.Tracing;

namespace Obrotro.Networking.WebSocket.Hub
{
    [DataContract(Namespace = LibraryConstants.DataContractNamespace)]
    sealed class RpcInterGatewayVirtualConnectionInfo : DataContract
    {
        public RpcInterGatewayVirtualConnectionInfo(string hostId, string connectionId)
        {
            HostId = hostId;
            ConnectionId = connectionId;
        }

        [DataMember(Order = 1, IsRequired = true)]
        public string HostId { get; set; }

        [DataMember(Order = 2, IsRequired = true)]
        public string ConnectionId { get; set; }

        /// <summary>
        /// Formats both ids with their labels, each value after an opening quote, through a builder
        /// from ThreadStaticStringBuilder that is turned back into a string in the same expression.
        /// </summary>
        public override string ToString()
        {
            return ThreadStaticStringBuilder.ReleaseToString(ThreadStaticStringBuilder
                    .Acquire("HostId=\"").Append(HostId)
                    .Append("\", ConnectionId=\"").Append(ConnectionId));
        }
    }

    [DataContract(Namespace = LibraryConstants.DataContractNamespace)]
    abstract class RpcHubGatewayUpdateConnectionsRequest : DataContract
    {
        [DataMember(Order = 1, EmitDefaultValue = false)]
        public string SourceName { get; set; }

        [DataMember(Order = 2, EmitDefaultValue = false)]
        public string SourceRole { get; set; }

        /// <summary>
        /// A revision of 0 is not serialized and reads back as 0.
        /// </summary>
        [DataMember(Order = 3, EmitDefaultValue = false)]
        public long Revision { get; set; }

        /// <summary>
        /// A null sequence is omitted, but an empty one is still written.
        /// </summary>
        [DataMember(Order = 4, EmitDefaultValue = false)]
        public IEnumerable<RpcInterGatewayVirtualConnectionInfo> Added { get; set; }

        [DataMember(Order = 5, EmitDefaultValue = false)]
        public IEnumerable<RpcInterGatewayVirtualConnectionInfo> Removed { get; set; }
    }

    [DataContract(Namespace = LibraryConstants.DataContractNamespace)]
    class RpcInterGatewayUpdateConnectionsRequest : RpcHubGatewayUpdateConnectionsRequest
    {
    }

    [DataContract(Namespace = LibraryConstants.DataContractNamespace)]
    sealed class RpcGatewayDispatchFailedRequest : DataContract
    {
        [DataMember(Order = 1, EmitDefaultValue = false)]
        public string ConnectionId { get; set; }
    }

    [DataContract(Namespace = LibraryConstants.DataContractNamespace)]
    class RpcGatewayClientUpdateConnectionsRequest : RpcHubGatewayUpdateConnectionsRequest
    {
    }

    [DataContract(Namespace = LibraryConstants.DataContractNamespace)]
    sealed class RpcGatewayForwardFailedRequest : DataContract
    {
        [DataMember(Order = 1, EmitDefaultValue = false)]
        public string ConnectionId { get; set; }
    }
}
