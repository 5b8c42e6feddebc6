/*
 * One named load figure listed in Ping2Request.Load. Load is a short, so it must fit between
 * -32768 and 32767.
 */
using System.Runtime.Serialization;

namespace Obrotro.Fenvavel.Protocol.Cbp
{
    [DataContract(Namespace = "http://schemas.obrotro.com/CBP")]
    public class LoadRuleIndex : IExtensibleDataObject
    {
        public ExtensionDataObject ExtensionData { get; set; }

        [DataMember]
        public string RuleName { get; set; }

        [DataMember]
        public short Load { get; set; }
    }
}
