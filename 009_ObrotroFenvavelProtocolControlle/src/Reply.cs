//------------------------------------------------------------------------------
// <summary>
// Reply message
// </summary>
//------------------------------------------------------------------------------
namespace Obrotro.Fenvavel.Protocol.Controller
{
    using System;
    using System.Collections.Generic;
    using System.Runtime.Serialization;
    using Obrotro.Fenvavel.Protocol.Cbp;

    /// <summary>
    /// Reply message to certain service requests(in response to a <see cref="RegisterRequest" /> this indicats acceptance or failure)
    /// </summary>
    [DataContract(Namespace = Constants.TRINITY_NAMESPACE)]
    public class Reply : IExtensibleDataObject
    {
        /// <summary>
        /// Extension Data
        /// </summary>
        private ExtensionDataObject extData;

        /// <summary>
        /// Result of a registration
        /// </summary>
        private bool result;

        /// <summary>
        /// List of services a client may register with
        /// </summary>
        private IList<string> registrationServices;

        /// <summary>
        /// Set the heartbeat period for the client
        /// </summary>
        private int heartbeatPeriod;


        /// <summary>
        /// Verify Only - if registration fails this holds the reason code
        /// </summary>
        private string rejectionCode;

        /// <summary>
        /// List of services supported by the controller in a response to a register request.
        /// </summary>
        private IList<ServiceReference> services;

        /// <summary>
        /// List of additional capabilities reported by the Controller in response to a registration request
        /// </summary>
        private IList<string> controllerCapabilities;

        /// <summary>
        /// credentialSecurityVersion is used by Portico in a PUSH case to determine which version of credential security data should be sent.
        /// </summary>
        private int credentialSecurityVersion;

        /// <summary>
        /// SiteGuid is a unique guid for each site, which if specified returned by the Controller back to the trust client when it registers
        /// </summary>
        private Guid siteGuid;

        /// <summary>
        /// Used by the Request Handler to send a descriptor for DICE changes.
        /// </summary>
        private byte[] hygieneBlob;

        /// <summary>
        /// Flag to indicate if site is in LHC mode
        /// </summary>
        private bool lhcActive;

        /// <summary>
        /// Holder for a set type request when back door active.
        /// </summary>
        private SetRequest setRequest;

        /// <summary>
        /// List of guids pertaining to session keys
        /// </summary>
        private IList<Guid> queryUserTokensForSessionKeys;

        /// <summary>
        /// Indicate that the client is already registered.
        /// </summary>
        private string registrationResult;

        /// <summary>
        /// Gets or sets the extension data
        /// </summary>
        public ExtensionDataObject ExtensionData
        {
            // Holds members sent by a newer peer that this contract does not know, so they survive
            // a deserialize and re-serialize of the same object; replacing or clearing it drops
            // them when the reply is sent on.
            get { return this.extData; }
            set { this.extData = value; }
        }

        /// <summary>
        /// Gets or sets the specification of succes/failure of a registration
        /// </summary>
        [DataMember]
        public bool Result
        {
            // Unlike the optional members, this is always written, including a false value.
            get { return this.result; }
            set { this.result = value; }
        }

        /// <summary>
        /// Gets or sets list of services a client may register wit
        /// </summary>
        [DataMember(IsRequired = false, EmitDefaultValue = false)]
        public IList<string> RegistrationServices
        {
            // A null list is omitted, but an empty list is written as an empty element, so readers
            // can distinguish the two.
            get { return this.registrationServices; }
            set { this.registrationServices = value; }
        }

        /// <summary>
        /// Gets or sets the heartbeat period for the client
        /// </summary>
        [DataMember]
        public int HeartbeatPeriod
        {
            // Always written, so a zero period is sent explicitly rather than omitted.
            get { return this.heartbeatPeriod; }
            set { this.heartbeatPeriod = value; }
        }

        /// <summary>
        /// Gets or sets the reason code for failures used in a Become Operational Request.
        /// </summary>
        [DataMember]
        public string RejectionCode
        {
            // Always written; a null value goes on the wire as a nil element rather than being
            // omitted.
            get { return this.rejectionCode; }
            set { this.rejectionCode = value; }
        }

        /// <summary>
        /// Gets or sets the list of services a client may register with
        /// </summary>
        [DataMember(IsRequired = false, EmitDefaultValue = false, Order = 1)]
        public IList<ServiceReference> Services
        {
            // DataContract serialization writes members without Order first, alphabetically
            // (HeartbeatPeriod, RegistrationServices, RejectionCode, Result), then Order 1, 2 and
            // 3 groups, each alphabetically; changing an Order value changes the element sequence
            // on the wire.
            get { return this.services; }
            set { this.services = value; }
        }

        /// <summary>
        /// Gets or sets list of additional capabilities reported by the Controller in response to a registration request
        /// </summary>
        [DataMember(IsRequired = false, EmitDefaultValue = false, Order = 1)]
        public IList<string> ControllerCapabilities
        {
            get { return this.controllerCapabilities; }
            set { this.controllerCapabilities = value; }
        }

        /// <summary>
        /// Gets or sets machine-wide current CSD version.
        /// </summary>
        [DataMember(IsRequired = false, EmitDefaultValue = false, Order = 1)]
        public int CredentialSecurityVersion
        {
            // Zero is not written, so a reader cannot tell a zero version from an older sender
            // that omits the member.
            get { return this.credentialSecurityVersion; }
            set { this.credentialSecurityVersion = value; }
        }

        /// <summary>
        /// Gets or sets SiteGuid is a unique guid for each site, which if specified returned by the Controller back to the trust client when it registers
        /// </summary>
        [DataMember(IsRequired = false, EmitDefaultValue = false, Order = 2)]
        public Guid SiteGuid
        {
            // With EmitDefaultValue false, Guid.Empty is not written, so a reader sees Guid.Empty
            // both when the controller sent none and when it sent an empty guid.
            get { return this.siteGuid; }
            set { this.siteGuid = value; }
        }

        /// <summary>
        /// Gets or sets used by the Request Handler to send a descriptor for DICE changes.
        /// </summary>
        [DataMember(IsRequired = false, EmitDefaultValue = false, Order = 2)]
        public byte[] HygieneBlob
        {
            // A null array is omitted; an empty array is still written.
            get { return this.hygieneBlob; }
            set { this.hygieneBlob = value; }
        }

        /// <summary>
        /// Gets or sets flag to indicate if site is in LHC mode
        /// </summary>
        [DataMember(IsRequired = false, EmitDefaultValue = false, Order = 3)]
        public bool LhcActive
        {
            // False is never written, so an absent element and an explicit false both read as
            // false.
            get { return this.lhcActive; }
            set { this.lhcActive = value; }
        }

        /// <summary>
        /// Gets or sets holder for a set type request when back door active.
        /// </summary>
        [DataMember(IsRequired = false, EmitDefaultValue = false, Order = 3)]
        public SetRequest SetRequest
        {
            // A null request is omitted from the message.
            get { return this.setRequest; }
            set { this.setRequest = value; }
        }

        /// <summary>
        /// Gets or sets list of guids pertaining to session keys
        /// </summary>
        [DataMember(IsRequired = false, EmitDefaultValue = false, Order = 3)]
        public IList<Guid> QueryUserTokensForSessionKeys
        {
            // A null list is omitted; an empty list is written.
            get { return this.queryUserTokensForSessionKeys; }
            set { this.queryUserTokensForSessionKeys = value; }
        }

        /// <summary>
        /// Gets or sets indicate that the client is already registered.
        /// </summary>
        [DataMember(IsRequired = false, EmitDefaultValue = false, Order = 3)]
        public string RegistrationResult
        {
            // A null value is omitted, so an absent element reads back as null.
            get { return this.registrationResult; }
            set { this.registrationResult = value; }
        }
    }
}
