/*
 * Three request and reply pairs of serializable messages: key registration, Gct registration and
 * key signing. Each request carries worker and instance identifiers. Each reply reports a string
 * Result plus a FailureReason, and the Gct and signing replies add the issued Gct or SignedKey.
 * GctRegistrationRequest and KeySignRequest hold the same five members. Every type keeps unknown
 * incoming elements in ExtensionData so they are written back out unchanged.
 */
using System.Runtime.Serialization;

namespace Obrotro.Fenvavel.Protocol.Cbp
{
    [DataContract(Namespace = "http://schemas.obrotro.com/CBP")]
    public class KeyRegistrationRequest : IExtensibleDataObject
    {
        public ExtensionDataObject ExtensionData { get; set; }

        [DataMember]
        public string WorkerId { get; set; }
        
        [DataMember]
        public string InstanceId { get; set; }

        /// <summary>
        /// IsRequired = false lets a message without this element still load, leaving the property
        /// null. With the default EmitDefaultValue, a null name is still written as a nil element.
        /// </summary>
        [DataMember(IsRequired = false)]
        public string InstanceName { get; set; }

        [DataMember]
        public string PublicKey { get; set; }

        [DataMember]
        public string ServiceName { get; set; }

        /// <summary>
        /// A plain bool is always emitted, and an absent element reads back as false.
        /// </summary>
        [DataMember]
        public bool RotationDue { get; set; }
    }
    
    [DataContract(Namespace = "http://schemas.obrotro.com/CBP")]
    public class KeyRegistrationReply : IExtensibleDataObject
    {
        public ExtensionDataObject ExtensionData { get; set; }

        [DataMember]
        public string Result { get; set; }

        [DataMember(IsRequired = false)]
        public string FailureReason { get; set; }
    }

    [DataContract(Namespace = "http://schemas.obrotro.com/CBP")]
    public class GctRegistrationRequest : IExtensibleDataObject
    {
        public ExtensionDataObject ExtensionData { get; set; }

        [DataMember]
        public string InstanceId { get; set; }

        [DataMember]
        public string WorkerId { get; set; }

        [DataMember]
        public string CvadControlPlaneUrl { get; set; }

        [DataMember]
        public string Signature { get; set; }

        /// <summary>
        /// Optional on read: an older sender that omits it yields false, exactly as if false had
        /// been sent.
        /// </summary>
        [DataMember(IsRequired = false)]
        public bool UsePreviousPublicKey { get; set; }
    }

    [DataContract(Namespace = "http://schemas.obrotro.com/CBP")]
    public class GctRegistrationReply : IExtensibleDataObject
    {
        public ExtensionDataObject ExtensionData { get; set; }

        [DataMember]
        public string Result { get; set; }
        
        [DataMember]
        public string Gct { get; set; }

        [DataMember]
        public string FailureReason { get; set; }
    }

    [DataContract(Namespace = "http://schemas.obrotro.com/CBP")]
    public class KeySignRequest : IExtensibleDataObject
    {
        public ExtensionDataObject ExtensionData { get; set; }

        [DataMember]
        public string InstanceId { get; set; }

        [DataMember]
        public string WorkerId { get; set; }

        [DataMember]
        public string CvadControlPlaneUrl { get; set; }

        [DataMember]
        public string Signature { get; set; }

        [DataMember(IsRequired = false)]
        public bool UsePreviousPublicKey { get; set; }
    }

    [DataContract(Namespace = "http://schemas.obrotro.com/CBP")]
    public class KeySignReply : IExtensibleDataObject
    {
        public ExtensionDataObject ExtensionData { get; set; }

        [DataMember]
        public string Result { get; set; }

        [DataMember]
        public string SignedKey { get; set; }

        [DataMember]
        public string FailureReason { get; set; }
    }
}
