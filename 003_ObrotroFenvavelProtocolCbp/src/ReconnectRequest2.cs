/*
 * String-address form of ReconnectRequest, with the same members except that ClientIP and
 * ConnectedViaIP hold text instead of IPAddress objects. Those element names also differ in case
 * from ReconnectRequest's ClientIp and ConnectedViaIp, and XML names are case-sensitive, so
 * neither contract reads the other's address elements.
 */
using System;
using System.Runtime.Serialization;

namespace Obrotro.Fenvavel.Protocol.Cbp
{
    [DataContract(Namespace = "http://schemas.obrotro.com/CBP")]
    public class ReconnectRequest2 : IExtensibleDataObject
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

        /// <summary>
        /// The strings are stored as given; no parsing or format check happens in this class.
        /// </summary>
        [DataMember]
        public string ClientIP { get; set; }

        [DataMember]
        public string ConnectedViaIP { get; set; }

        [DataMember]
        public string ClientName { get; set; }

        [DataMember]
        public int ClientHardwareId { get; set; }

        [DataMember]
        public int ClientProductId { get; set; }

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

        /// <summary>
        /// RdsCal is written as base64 text, and as a nil element when null.
        /// </summary>
        [DataMember]
        public byte[] RdsCal { get; set; }
        [DataMember]
        public string ConnectionMode { get; set; }
    }
}
