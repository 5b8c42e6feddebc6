using System.Runtime.Serialization;

namespace Obrotro.Fenvavel.Protocol.Cbp
{
    /// <summary>
    /// Connection details for the worker, sent with heartbeats. Every member is optional and left
    /// out at its default value.
    /// </summary>
    [DataContract(Namespace = "http://schemas.obrotro.com/CBP")]
    public class VdaInfo : IExtensibleDataObject
    {
        public ExtensionDataObject ExtensionData { get; set; }

        /// <summary>
        /// The IP Address to be used while making HDX connection
        /// </summary>
        /// <remarks>
        /// To verify whether the IP Address has changed or not, see AddressType
        /// </remarks>
        [DataMember(IsRequired = false, EmitDefaultValue = false)]
        public string IpAddress { get; set; }

        /// <summary>
        /// The FQDN to be used while making HDX connection
        /// </summary>
        /// <remarks>
        /// To verify whether the FQDN has changed or not, see AddressType
        /// </remarks>
        [DataMember(IsRequired = false, EmitDefaultValue = false)]
        public string Fqdn { get; set; }

        /// <summary>
        /// Zero, false and null are never serialized here, so a receiver sees an unset port and a
        /// port of zero the same way.
        /// </summary>
        [DataMember(IsRequired = false, EmitDefaultValue = false)]
        public AddressType AddressType { get; set; }

        /// <summary>
        /// Kept as a string so that values an older peer does not recognise do not fail enum
        /// deserialization.
        /// </summary>
        [DataMember(IsRequired = false, EmitDefaultValue = false)]
        public string HdxOverUdp { get; set; } //string to accomodate or to ignore any enum addition, rendezvous or direct

        [DataMember(IsRequired = false, EmitDefaultValue = false)]
        public bool RendezvousEnabled { get; set; }

        [DataMember(IsRequired = false, EmitDefaultValue = false)]
        public int RdpPort { get; set; }

        [DataMember(IsRequired = false, EmitDefaultValue = false)]
        public int CgpPort { get; set; }

        [DataMember(IsRequired = false, EmitDefaultValue = false)]
        public int SslPort { get; set; }

        [DataMember(IsRequired = false, EmitDefaultValue = false)]
        public int Html5Port { get; set; }

        [DataMember(IsRequired = false, EmitDefaultValue = false)]
        public int UdpIcaPort { get; set; }

        [DataMember(IsRequired = false, EmitDefaultValue = false)]
        public int UdpCgpPort { get; set; }

        [DataMember(IsRequired = false, EmitDefaultValue = false)]
        public int UdpDtlsPort { get; set; }

        [DataMember(IsRequired = false, EmitDefaultValue = false)]
        public int UdpHtml5Port { get; set; }
    }
}
