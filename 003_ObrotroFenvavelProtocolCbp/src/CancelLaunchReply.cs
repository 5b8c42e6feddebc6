/*
 * Empty reply to a cancel-launch request; only unrecognised elements, kept in ExtensionData,
 * travel with it.
 */
using System.Runtime.Serialization;

namespace Obrotro.Fenvavel.Protocol.Cbp
{
    [DataContract(Namespace = "http://schemas.obrotro.com/CBP")]
    public class CancelLaunchReply : IExtensibleDataObject
    {
        public ExtensionDataObject ExtensionData { get; set; }
    }
}
