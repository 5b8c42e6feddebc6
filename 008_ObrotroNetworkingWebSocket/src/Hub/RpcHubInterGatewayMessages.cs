using System;
using System.Collections.Generic;
using Obrotro.Diagnostics.Tracing;
using Obrotro.Networking.WebSocket.Rpc;
using System.Runtime.Serialization;

namespace Obrotro.Networking.WebSocket.Hub
{
    /// <summary>
    /// Information about a virtual connection exchanged between gateways.
    /// </summary>
    [DataContract(Namespace = "http://schemas.vendor.example/Obrotro.Networking.WebSocket")]
    sealed class RpcInterGatewayVirtualConnectionInfo : DataContract
    {
        /// <summary>
        /// Every argument is stored as given with no checks. HostId, ConnectionId, ConnectSequence
        /// and ConnectTime are required data members, so a null identifier passed here is still
        /// serialized rather than rejected.
        /// </summary>
        public RpcInterGatewayVirtualConnectionInfo(string hostId,
                                                    string connectionId,
                                                    string rpcHubVersion,
                                                    int connectSequence,
                                                    DateTime connectTime)
        {
            this.HostId = hostId;
            this.ConnectionId = connectionId;
            // RpcHubVersion is the only optional member, and its setter is internal, so code
            // outside the assembly can set it only through this constructor.
            this.RpcHubVersion = rpcHubVersion;
            // ConnectSequence and ConnectTime travel with the identifiers, which lets a receiver
            // tell a newer connection under the same HostId and ConnectionId apart from an older
            // one.
            this.ConnectSequence = connectSequence;
            this.ConnectTime = connectTime;
        }

        /// <summary>
        /// Remote host identifier
        /// </summary>
        [DataMember(Order = 1, IsRequired = true)]
        public string HostId { get; set; }

        /// <summary>
        /// Connection identifier that the owner used to connect.
        /// </summary>
        [DataMember(Order = 2, IsRequired = true)]
        public string ConnectionId { get; set; }

        /// <summary>
        /// The connection sequence number
        /// </summary>
        [DataMember(Order = 3, IsRequired = true)]
        public int ConnectSequence { get; set; }

        /// <summary>
        /// The connection time
        /// </summary>
        [DataMember(Order = 4, IsRequired = true)]
        public DateTime ConnectTime { get; set; }

        /// <summary>
        /// Version of the host
        /// </summary>
        [DataMember(Order = 5)]
        public string RpcHubVersion { get; internal set; }

        /// <inheritdoc />
        public override string ToString()
        {
            // The text holds only the host and connection identifiers, so two entries for the same
            // connection with different sequence numbers or connect times print the same. The
            // builder is thread-static and released here, so no other use of it on this thread may
            // run between Acquire and ReleaseToString.
            return ThreadStaticStringBuilder.ReleaseToString(
                       ThreadStaticStringBuilder.Acquire("HostId=\"")
                                                .Append(this.HostId)
                                                .Append("\", ConnectionId=\"")
                                                .Append(this.ConnectionId)
                                                .Append("\""));
        }
    }

    /// <summary>
    /// This message is sent from Gateway-to-Gateway or from Gateway-to-Hub to inform the receiver
    /// about connections added to or removed from the sender since the last message.
    /// </summary>
    [DataContract(Namespace = "http://schemas.vendor.example/Obrotro.Networking.WebSocket")]
    abstract class RpcHubGatewayUpdateConnectionsRequest : DataContract
    {
        /// <summary>
        /// If non-null, the name of the source that triggered the update.
        /// </summary>
        [DataMember(Order = 1, EmitDefaultValue = false)]
        public string SourceName { get; set; }

        /// <summary>
        /// The role of the source that triggered the update.
        /// </summary>
        [DataMember(Order = 2, EmitDefaultValue = false)]
        public string SourceRole { get; set; }

        /// <summary>
        /// A number representing this revision.
        /// </summary>
        [DataMember(Order = 3, EmitDefaultValue = false)]
        public long Revision { get; set; }

        /// <summary>
        /// Connections that have been added, or null if none.
        /// </summary>
        [DataMember(Order = 4, EmitDefaultValue = false)]
        public IEnumerable<RpcInterGatewayVirtualConnectionInfo> Added { get; set; }

        /// <summary>
        /// Connections that have been removed, or null if none.
        /// </summary>
        [DataMember(Order = 5, EmitDefaultValue = false)]
        public IEnumerable<RpcInterGatewayVirtualConnectionInfo> Removed { get; set; }
    }

    /// <summary>
    /// Inter-gateway request to update connections.
    /// </summary>
    [DataContract(Namespace = "http://schemas.vendor.example/Obrotro.Networking.WebSocket")]
    class RpcInterGatewayUpdateConnectionsRequest : RpcHubGatewayUpdateConnectionsRequest
    {
    }
}
