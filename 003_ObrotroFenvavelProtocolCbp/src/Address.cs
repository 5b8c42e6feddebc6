/*
 * Holds one network address for the CBP contracts: a type tag, the address text and an optional
 * list of ports, all read and written by the data contract serializer through plain properties.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Obrotro.Fenvavel.Protocol.Cbp
{
    [DataContract(Namespace = "http://schemas.obrotro.com/CBP")]
    public class Address : IExtensibleDataObject
    {
        private AddressType addressType;
        private string addressValue;
        private IList<int> ports;
                
        ExtensionDataObject extData;
        public ExtensionDataObject ExtensionData
        {
            get { return extData; }
            set { extData = value; }
        }

        [DataMember]
        public AddressType AddressType
        {
            get { return addressType; }
            set { addressType = value; }
        }

        [DataMember]
        public string AddressValue
        {
            get { return addressValue; }
            set { addressValue = value; }
        }


        /// <summary>
        /// Order 2 puts Ports after AddressType and AddressValue, which have no Order and are
        /// written first in name order. A null list is left out of the XML.
        /// </summary>
        [DataMember(Order = 2, EmitDefaultValue = false, IsRequired = false)]
        public IList<int> Ports
        {
            get { return ports; }
            set { ports = value; }
        }
    }
    
}
