/*
 * Asks for a rendezvous, giving a protocol number, a token, the rendezvous host name and port, and
 * a VdaAddress; unrecognised elements round-trip through ExtensionData.
 */
using System;
using System.Runtime.Serialization;

namespace Obrotro.Fenvavel.Protocol.Cbp
{
    [DataContract(Namespace = "http://schemas.obrotro.com/CBP")]
    public class RendezvousRequest : IExtensibleDataObject
    {
        private int protocol;
        private string token;
        private string rendezvousFqdn;
        private int rendezvousPort;
        private Address vdaAddress;
        
        ExtensionDataObject extData;
        public ExtensionDataObject ExtensionData
        {
            get { return extData; }
            set { extData = value; }
        }

        [DataMember]
        public int Protocol
        {
            get { return protocol; }
            set { protocol = value; }
        }

        /// <summary>
        /// IsRequired = true together with EmitDefaultValue = false makes the serializer throw when
        /// the value is default. Token, RendezvousFqdn and VdaAddress must therefore be non-null,
        /// and RendezvousPort non-zero, before sending; a reader likewise throws when any of these
        /// elements is missing.
        /// </summary>
        [DataMember(EmitDefaultValue = false, IsRequired = true)]
        public String Token
        {
            get { return token; }
            set { token = value; }
        }

        [DataMember(EmitDefaultValue = false, IsRequired = true)]
        public string RendezvousFqdn
        {
            get { return rendezvousFqdn; }
            set { rendezvousFqdn = value; }
        }

        [DataMember(EmitDefaultValue = false, IsRequired = true)]
        public int RendezvousPort
        {
            get { return rendezvousPort; }
            set { rendezvousPort = value; }
        }

        [DataMember(EmitDefaultValue = false, IsRequired = true)]
        public Address VdaAddress
        {
            get { return vdaAddress; }
            set { vdaAddress = value; }
        }
        
    }
}
