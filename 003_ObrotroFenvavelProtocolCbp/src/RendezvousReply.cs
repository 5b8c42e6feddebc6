/*
 * Carries the outcome of a rendezvous request as a RendezvousResult value and keeps any
 * unrecognised elements in ExtensionData. Result is always written, even when it holds the enum's
 * default.
 */
using System.Runtime.Serialization;

namespace Obrotro.Fenvavel.Protocol.Cbp
{
    [DataContract(Namespace = "http://schemas.obrotro.com/CBP")]
    public class RendezvousReply : IExtensibleDataObject
    {
        private RendezvousResult result;
                
        ExtensionDataObject extData;
        public ExtensionDataObject ExtensionData
        {
            get { return extData; }
            set { extData = value; }
        }

        [DataMember]
        public RendezvousResult Result
        {
            get { return result; }
            set { result = value; }
        }

       
    }
}
