/*
 * Disconnect notice that carries the same four members as LogonCompleteRequest: worker id,
 * sequence number, timestamp and session key. Each is written even when it holds its default.
 */
using System;
using System.Runtime.Serialization;

namespace Obrotro.Fenvavel.Protocol.Cbp
{
    [DataContract(Namespace = "http://schemas.obrotro.com/CBP")]
    public class DisconnectRequest : IExtensibleDataObject
    {
        public ExtensionDataObject ExtensionData { get; set; }

        [DataMember]
        public string WorkerId { get; set; }

        [DataMember]
        public long SequenceNumber { get; set; }

        [DataMember]
        public DateTime Timestamp { get; set; }

        [DataMember]
        public Guid SessionKey { get; set; }
    }
}
