/*
 * Describes a reconnection to a session: worker and session identity, client device and display
 * details, licensing data and connection mode. It matches LogonRequest without the user identity,
 * app state, logon and anonymous flags and session token, and like it carries client addresses as
 * IPAddress objects.
 */
using System;
using System.Runtime.Serialization;
using System.Net;

namespace Obrotro.Fenvavel.Protocol.Cbp
{
    [DataContract(Namespace = "http://schemas.obrotro.com/CBP")]
    public class ReconnectRequest : IExtensibleDataObject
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
        /// ClientVersion and ClientBuildNumber are the only members omitted when null; the rest,
        /// including RdsCal, are always written.
        /// </summary>
        [DataMember(EmitDefaultValue = false, IsRequired=false)]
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
        public string ConnectionMode { get; set; }
    }
}
