/*
 * RebootRequest carries no data members and serializes as an empty element whose extension data
 * keeps any unknown content. RebootReply returns a single Success flag.
 */
using System.Runtime.Serialization;

namespace Obrotro.Fenvavel.Protocol.Cbp
{
    [DataContract(Namespace = "http://schemas.obrotro.com/CBP")]
    public class RebootRequest : IExtensibleDataObject
    {
        ExtensionDataObject extData;

        public ExtensionDataObject ExtensionData
        {
            get
            {
                return extData;
            }

            set
            {
                extData = value;
            }
        }
    }

    [DataContract(Namespace = "http://schemas.obrotro.com/CBP")]
    public class RebootReply : IExtensibleDataObject
    {
        ExtensionDataObject extData;
        bool success;

        public ExtensionDataObject ExtensionData
        {
            get
            {
                return extData;
            }

            set
            {
                extData = value;
            }
        }

        /// <summary>
        /// Not marked IsRequired, so a reply that omits it still deserializes and reads as false,
        /// the same as an explicit false.
        /// </summary>
        [DataMember]
        public bool Success
        {
            get
            {
                return success;
            }

            set
            {
                success = value;
            }
        }
    }
}
