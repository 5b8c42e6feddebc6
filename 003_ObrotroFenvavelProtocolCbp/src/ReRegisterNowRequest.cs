/*
 * ReRegisterNowRequest is empty and ReRegisterNowReply reports Success. The request has no data
 * members, so on the wire it is an empty element, and its ExtensionData is the only place anything
 * a newer peer adds is kept.
 */
using System.Runtime.Serialization;

namespace Obrotro.Fenvavel.Protocol.Cbp
{
    [DataContract(Namespace = "http://schemas.obrotro.com/CBP")]
    public class ReRegisterNowRequest : IExtensibleDataObject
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
    public class ReRegisterNowReply : IExtensibleDataObject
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
        /// Always written, and a reply read without this element has Success false.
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
