/*
 * Declares the data-contract message types exchanged over the RPC connection. A packet carries an
 * optional connect reply and a list of items. Each item is tagged with an RpcItemType and carries
 * ids, headers, arguments or a result, and timings. All types derive from one common base and use
 * explicit member Order, so the serialized layout stays fixed.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.Serialization;

namespace Obrotro.Networking.WebSocket.Rpc
{
    /// <summary>
    /// Implementing IExtensibleDataObject makes DataContractSerializer keep members it does not
    /// recognize in ExtensionData and write them back out, so data from a peer with a newer
    /// contract survives a round trip.
    /// </summary>
    [DataContract(Namespace = "http://schemas.example/Obrotro.Networking.WebSocket")]
    public abstract class DataContract : IExtensibleDataObject
    {
        public ExtensionDataObject ExtensionData { get; set; }

        protected DataContract()
        {
        }
    }

    [DataContract(Namespace = "http://schemas.example/Obrotro.Networking.WebSocket")]
    public class RpcConnectReply : DataContract
    {
        /// <summary>
        /// ConnectionId lacks EmitDefaultValue = false, so unlike the other members it is written
        /// even when null.
        /// </summary>
        [DataMember(Order = 1)]
        [SuppressMessage("Microsoft.Usage", "CA2227:CollectionPropertiesShouldBeReadOnly")]
        public string ConnectionId { get; set; }

        [DataMember(Order = 2, EmitDefaultValue = false)]
        [SuppressMessage("Microsoft.Usage", "CA2227:CollectionPropertiesShouldBeReadOnly")]
        public Object AcceptData { get; set; }
    }

    [DataContract(Namespace = "http://schemas.example/Obrotro.Networking.WebSocket")]
    public class RpcFault : DataContract
    {
        [DataMember(Order = 1, EmitDefaultValue = false)]
        public RpcFaultCode Code { get; set; }

        [DataMember(Order = 2, EmitDefaultValue = false)]
        public String Message { get; set; }
    }

    /// <summary>
    /// KnownType lets the serializer accept these types when they appear at runtime in the
    /// object-typed Args and Result members.
    /// </summary>
    [DataContract(Namespace = "http://schemas.example/Obrotro.Networking.WebSocket")]
    [KnownType(typeof(RpcFaultCode))]
    [KnownType(typeof(RpcFault))]
    [KnownType(typeof(DateTimeOffset))]
    public class RpcItem : DataContract
    {
        /// <summary>
        /// With EmitDefaultValue = false, an item type at its default enum value is left out of the
        /// output and reads back as that default.
        /// </summary>
        [DataMember(Order = 1, EmitDefaultValue = false)]
        public RpcItemType ItemType { get; set; }

        [DataMember(Order = 2, EmitDefaultValue = false)]
        public string MessageId { get; set; }

        [DataMember(Order = 3, EmitDefaultValue = false)]
        public string ServiceId { get; set; }

        [DataMember(Order = 4, EmitDefaultValue = false)]
        public String OperationId { get; set; }

        [DataMember(Order = 5, EmitDefaultValue = false)]
        [SuppressMessage("Microsoft.Design", "CA1051:DoNotDeclareVisibleInstanceFields")]
        public IDictionary<string, string> Headers;

        [DataMember(Order = 6, EmitDefaultValue = false)]
        [SuppressMessage("Microsoft.Performance", "CA1819:PropertiesShouldNotReturnArrays")]
        public Object[] Args { get; set; }

        [DataMember(Order = 7, EmitDefaultValue = false)]
        public Object Result { get; set; }

        /// <summary>
        /// These timings are public fields but are still serialized as data members. A
        /// TimeSpan.Zero value is left out and reads back as zero.
        /// </summary>
        [DataMember(Order = 8, EmitDefaultValue = false)]
        [SuppressMessage("Microsoft.Design", "CA1051:DoNotDeclareVisibleInstanceFields")]
        public TimeSpan MethodTime;

        [DataMember(Order = 9, EmitDefaultValue = false)]
        [SuppressMessage("Microsoft.Design", "CA1051:DoNotDeclareVisibleInstanceFields")]
        public TimeSpan DispatchTime;
    }


    [DataContract(Namespace = "http://schemas.example/Obrotro.Networking.WebSocket")]
    public class RpcPacket : DataContract
    {
        [DataMember(Order = 1, EmitDefaultValue = false)]
        [SuppressMessage("Microsoft.Usage", "CA2227:CollectionPropertiesShouldBeReadOnly")]
        [SuppressMessage("Microsoft.Design", "CA1002:DoNotExposeGenericLists")]
        public RpcConnectReply ConnectReply { get; set; }

        [DataMember(Order = 2, EmitDefaultValue = false)]
        [SuppressMessage("Microsoft.Usage", "CA2227:CollectionPropertiesShouldBeReadOnly")]
        [SuppressMessage("Microsoft.Design", "CA1002:DoNotExposeGenericLists")]
        public List<RpcItem> Items { get; set; }
    }

}
