/*
 * Outcome carried back inside Ping2Reply: a string Result, plus a FailureReason that may be absent
 * on read and is then null.
 */
using System.Runtime.Serialization;

namespace Obrotro.Fenvavel.Protocol.Cbp
{
    [DataContract(Namespace = "http://schemas.obrotro.com/CBP")]
    public class KeyValidationResult : IExtensibleDataObject
    {
        public ExtensionDataObject ExtensionData { get; set; }

        [DataMember]
        public string Result { get; set; }

        [DataMember(IsRequired = false)]
        public string FailureReason { get; set; }
    }
}
