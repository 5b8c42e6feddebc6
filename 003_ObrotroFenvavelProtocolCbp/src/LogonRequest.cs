/*
 * Describes a session logon: the worker and session identity, the user, the client device and
 * display, licensing data, flags and connection mode. Every member is a plain auto-property, and
 * since none sets Order, the data contract serializer writes them alphabetically by name. Only
 * ClientVersion and ClientBuildNumber are left out when null; every other member is always
 * written, with null references emitted as nil elements.
 */
using System;
using System.Runtime.Serialization;
using System.Net;

namespace Obrotro.Fenvavel.Protocol.Cbp
{
    [DataContract(Namespace = "http://schemas.obrotro.com/CBP")]
    public class LogonRequest : IExtensibleDataObject
    {
        public ExtensionDataObject ExtensionData { get; set; }

        [DataMember]
        public string WorkerId { get; set; }

        [DataMember]
        public long SequenceNumber { get; set; }

        [DataMember]
        public DateTime Timestamp { get; set; }

        [DataMember]
        public Guid SessionKey { get; set; }

        [DataMember]
        public string Protocol { get; set; }

        [DataMember]
        public bool IsBrokered { get; set; }
        
        [DataMember]
        public string AppState { get; set; }

        [DataMember]
        public string UserSid { get; set; }

        [DataMember]
        public string DisplayUserName { get; set; }

        [DataMember]
        public string DisplayDomain { get; set; }

        /// <summary>
        /// Client addresses travel here as IPAddress objects; LogonRequest2 carries the same two
        /// values as strings instead.
        /// </summary>
        [DataMember]
        public IPAddress ClientIp { get; set; }

        [DataMember]
        public IPAddress ConnectedViaIp { get; set; }

        [DataMember]
        public string ClientName { get; set; }

        [DataMember]
        public int ClientHardwareId { get; set; }

        [DataMember]
        public int ClientProductId { get; set; }

        /// <summary>
        /// EmitDefaultValue = false drops these two from the XML when they are null, and IsRequired
        /// = false lets a reader accept a message without them.
        /// </summary>
        [DataMember(EmitDefaultValue = false, IsRequired = false)]
        public string ClientVersion { get; set; }

        [DataMember(EmitDefaultValue = false, IsRequired = false)]
        public string ClientBuildNumber { get; set; }

        [DataMember]
        public int EncryptionLevel { get; set; }

        [DataMember]
        public int DisplayHorizontalResolution { get; set; }

        [DataMember]
        public int DisplayVerticalResolution { get; set; }

        [DataMember]
        public int RdsCalId { get; set; }

        [DataMember]
        public byte[] RdsCal { get; set; }

        [DataMember]
        public bool LogonComplete { get; set; }

        [DataMember]
        public bool IsAnonymous { get; set; }

        [DataMember]
        public string ConnectionMode { get; set; }

        [DataMember]
        public byte[] SessionToken { get; set; }
    }
}
