/*
 * Pairs an InstanceId with a public key hash and travels inside Ping2Request. The byte array is
 * written as base64 text, or as a nil element when null.
 */
using System.Runtime.Serialization;

namespace Obrotro.Fenvavel.Protocol.Cbp
{
    [DataContract(Namespace = "http://schemas.obrotro.com/CBP")]
    public class KeyValidationRequest : IExtensibleDataObject
    {
        public ExtensionDataObject ExtensionData { get; set; }

        [DataMember]
        public string InstanceId { get; set; }

        [DataMember]
        public byte[] PublicKeyHash { get; set; }
    }
}
