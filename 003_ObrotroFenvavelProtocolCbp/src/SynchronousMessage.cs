/*
 * SynchronousMessageList holds SynchronousMessage items, each a command name with a byte payload.
 * SynchronousMessageResponseList holds SynchronousMessageResponse items, each with a
 * SuccessStatus, an error text and a byte payload. None implement IExtensibleDataObject, so
 * unknown elements are dropped on a read-write round trip, and byte arrays are written as base64.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Obrotro.Fenvavel.Protocol.Cbp
{
    [DataContract(Namespace = "http://schemas.obrotro.com/CBP")]
    public class SynchronousMessage
    {
        [DataMember]
        public string CommandName { get; set; }

        [DataMember]
        public byte[] GZippedMessage { get; set; }
    }

    [DataContract(Namespace = "http://schemas.obrotro.com/CBP")]
    public class SynchronousMessageList
    {
        [DataMember]
        public IList<SynchronousMessage> MessageList { get; set; }
    }

    [DataContract(Namespace = "http://schemas.obrotro.com/CBP")]
    public class SynchronousMessageResponse
    {
        [DataMember]
        public SuccessStatus Status { get; set; }

        [DataMember]
        public string ErrorMessage { get; set; }

        [DataMember]
        public byte[] GZippedMessage { get; set; }
    }

    [DataContract(Namespace = "http://schemas.obrotro.com/CBP")]
    public class SynchronousMessageResponseList
    {
        [DataMember]
        public IList<SynchronousMessageResponse> ResponseList { get; set; }
    }
}
