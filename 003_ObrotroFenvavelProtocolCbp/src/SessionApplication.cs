/*
 * Carries an Instances count for a session application, written even when it is 0.
 */
using System.Runtime.Serialization;

namespace Obrotro.Fenvavel.Protocol.Cbp
{
    [DataContract(Namespace = "http://schemas.obrotro.com/CBP")]
    public class SessionApplication : IExtensibleDataObject
    {
        public ExtensionDataObject ExtensionData { get; set; }

        [DataMember]
        public int Instances { get; set; }
    }
}
