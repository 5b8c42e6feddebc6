/*
 * Declares the serialized messages a hub exchanges for acceptance, connection checks and
 * servers-list refreshes. Members are written in their Order sequence, and most set
 * EmitDefaultValue = false, so null, zero and TimeSpan.Zero values are left off the wire and read
 * back as defaults.
 */
#define CODE_ANALYSIS

using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Obrotro.Networking.WebSocket.Client;
using Obrotro.Networking.WebSocket.Rpc;

namespace Obrotro.Networking.WebSocket.Hub
{
    [DataContract(Namespace = LibraryConstants.DataContractNamespace)]
    class RpcHubAcceptData : DataContract
    {
        /// <summary>
        /// Required: reading a message without Version fails.
        /// </summary>
        [DataMember(Order = 1, IsRequired = true)]
        public string Version { get; internal set; }

        /// <summary>
        /// Optional on read, yet written even when null because EmitDefaultValue is left at its
        /// default.
        /// </summary>
        [DataMember(Order = 2, IsRequired = false)]
        public string HostId { get; set; }

        [DataMember(Order = 3, EmitDefaultValue = false)]
        public Dictionary<string, object> ConnectionProperties { get; set; }

        [DataMember(Order = 4, EmitDefaultValue = false)]
        public Dictionary<string, object> Properties { get; set; }

        [DataMember(Order = 5, EmitDefaultValue = false)]
        public object AppData { get; set; }
    }

    [DataContract(Namespace = LibraryConstants.DataContractNamespace)]
    class RpcHubCheckConnectionRequest : DataContract
    {
        /// <summary>
        /// A zero interval is not serialized and reads back as TimeSpan.Zero.
        /// </summary>
        [DataMember(Order = 1, EmitDefaultValue = false)]
        public TimeSpan NextCallIn { get; set; }

        [DataMember(Order = 2, EmitDefaultValue = false)]
        public long ServersListRevisionNumber { get; set; }
    }

    [DataContract(Namespace = LibraryConstants.DataContractNamespace)]
    class RpcHubCheckConnectionReply : DataContract
    {
        /// <summary>
        /// The enum's zero value is omitted and reads back unchanged.
        /// </summary>
        [DataMember(Order = 1, EmitDefaultValue = false)]
        public RpcHubCheckConnectionStatus Status { get; set; }

        /// <summary>
        /// This attribute stays in the compiled metadata only because CODE_ANALYSIS is defined at
        /// the top of the file.
        /// </summary>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Usage", "CA2227:CollectionPropertiesShouldBeReadOnly")]
        [DataMember(Order = 2, EmitDefaultValue = false)]
        public Dictionary<string, Uri> ServersList { get; set; }

        [DataMember(Order = 3, EmitDefaultValue = false)]
        public long ServersListRevisionNumber { get; set; }

        /// <summary>
        /// A count of 0 is omitted, so an absent member and zero clients read the same.
        /// </summary>
        [DataMember(Order = 4, EmitDefaultValue = false)]
        public int ConnectedClients { get; set; }
    }

    [DataContract(Namespace = LibraryConstants.DataContractNamespace)]
    class RpcHubRefreshServersListRequest : DataContract
    {
        [DataMember(Order = 1, EmitDefaultValue = false)]
        public long NewRevisionNumber { get; set; }

        [DataMember(Order = 2, EmitDefaultValue = false)]
        public TimeSpan Delay { get; set; }
    }

    [DataContract(Namespace = LibraryConstants.DataContractNamespace)]
    class RpcHubRefreshServersListReply : DataContract
    {
        [DataMember(Order = 1, EmitDefaultValue = false)]
        public long CurrentRevisionNumber { get; set; }
    }
}
