/*
 * Asks for launches to be cancelled, naming each one by a launch token string; unknown elements
 * round-trip through ExtensionData.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Obrotro.Fenvavel.Protocol.Cbp
{
    [DataContract(Namespace = "http://schemas.obrotro.com/CBP")]
    public class CancelLaunchRequest : IExtensibleDataObject
    {
        public ExtensionDataObject ExtensionData { get; set; }

        [DataMember]
        public IList<string> LaunchTokens { get; set; }
    }
}
