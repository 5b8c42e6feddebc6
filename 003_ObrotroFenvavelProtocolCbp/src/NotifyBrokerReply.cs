/*
 * Broker's answer to a notification: a success flag and, optionally, a list of queued command
 * messages that is left out of the XML when null.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Obrotro.Fenvavel.Protocol.Cbp
{
    [DataContract(Namespace = "http://schemas.obrotro.com/CBP")]
    public class NotifyBrokerReply
    {
        public ExtensionDataObject ExtensionData { get; set; }

        [DataMember]
        public bool Result { get; set; }

        [DataMember(EmitDefaultValue = false)]
        public IList<CommandQueueMessage> Messages { get; set; }
    }
}
