/*
 * Serializable message carrying an Id and a DeregisterReason. Extension data keeps any elements a
 * newer peer adds, so they survive a read-and-write round trip through this type.
 */
using System.Runtime.Serialization;

namespace Obrotro.Fenvavel.Protocol.Cbp
{
    [DataContract(Namespace = "http://schemas.obrotro.com/CBP")]
    public class DeregisterRequest : IExtensibleDataObject
    {
        ExtensionDataObject extData;
        string id;
        DeregisterReason deregisterReason;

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
        /// Written even when null, as a nil element, and nothing here checks that it is set.
        /// </summary>
        [DataMember]
        public string Id
        {
            get
            {
                return id;
            }

            set
            {
                id = value;
            }
        }

        [DataMember]
        public DeregisterReason Reason
        {
            get
            {
                return deregisterReason;
            }

            set
            {
                deregisterReason = value;
            }
        }
    }
}
