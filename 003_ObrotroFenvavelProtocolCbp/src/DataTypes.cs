using System.Collections.Generic;

namespace Obrotro.Fenvavel.Protocol.Cbp
{
    internal static class Constants
    {
        /// <summary>
        /// Every contract in this file uses this namespace. Changing it renames every serialized
        /// element, so peers still using the old value stop recognizing the messages.
        /// </summary>
        internal const string TRINITY_NAMESPACE = "http://schemas.obrotro.com/CBP";
    }

    /// <summary>
    /// Extended logon information for the connection.
    /// </summary>
    [System.Runtime.Serialization.DataContract(Namespace = Constants.TRINITY_NAMESPACE)]
    public class WorkerConnectionInfo : System.Runtime.Serialization.IExtensibleDataObject
    {
        /// <summary>
        /// Keeps elements this version does not know, so a message can pass through and be
        /// re-serialized without losing them.
        /// </summary>
        private System.Runtime.Serialization.ExtensionDataObject extData;
        private ConnectionProtocol protocol;

        private string sessionId;
        private string sessionStartTime;

        private string user;

        private IList<string> groups;
        private string desktopId;
        private string displayUserName;
        private string displayDomain;

        public System.Runtime.Serialization.ExtensionDataObject ExtensionData
        {
            get { return this.extData; }
            set { this.extData = value; }
        }

        /// <summary>
        /// The protocol used by a client/server to communicate.
        /// </summary>
        [System.Runtime.Serialization.DataMember]
        public ConnectionProtocol Protocol
        {
            get { return protocol; }
            set { protocol = value; }
        }

        /// <summary>
        /// This property has no DataMember attribute, so the data contract serializer never writes
        /// or reads it. It stays local to the process.
        /// </summary>
        public string SessionId
        {
            get { return sessionId; }
            set { sessionId = value; }
        }

        /// <summary>
        /// This property has no DataMember attribute either. It is never put on the wire, and it is
        /// null after deserialization.
        /// </summary>
        public string SessionStartTime
        {
            get { return sessionStartTime; }
            set { sessionStartTime = value; }
        }

        /// <summary>
        /// The userName and domain of the logged-in user.
        /// </summary>
        [System.Runtime.Serialization.DataMember(IsRequired = false, EmitDefaultValue = false)]
        public string User
        {
            get { return user; }
            set { user = value; }
        }

        /// <summary>
        /// List of groups the logged-in user belongs to.
        /// </summary>
        [System.Runtime.Serialization.DataMember(IsRequired = false, EmitDefaultValue = false)]
        public IList<string> Groups
        {
            get { return this.groups; }
            set { this.groups = value; }
        }

        /// <summary>
        /// With EmitDefaultValue false, a null DesktopId is left out of the message rather than
        /// sent as an empty element.
        /// </summary>
        [System.Runtime.Serialization.DataMember(IsRequired = false, EmitDefaultValue = false)]
        public string DesktopId
        {
            get { return this.desktopId; }
            set { this.desktopId = value; }
        }

        /// <summary>
        /// Name of the logged-in user.
        /// </summary>
        [System.Runtime.Serialization.DataMember(IsRequired = false, EmitDefaultValue = false, Order = 1)]
        public string DisplayUserName
        {
            get
            {
                return displayUserName;
            }
            set
            {
                displayUserName = value;
            }
        }

        /// <summary>
        /// Domain of the logged-in user.
        /// </summary>
        [System.Runtime.Serialization.DataMember(IsRequired = false, EmitDefaultValue = false, Order = 1)]
        public string DisplayDomain
        {
            get
            {
                return displayDomain;
            }
            set
            {
                displayDomain = value;
            }
        }


        /// <summary>
        /// The data contract serializer does not call this constructor when it deserializes.
        /// Instances made that way start with every field at its default.
        /// </summary>
        public WorkerConnectionInfo()
        {
        }
    }

    /// <summary>
    /// A general container whose data format is defined by its type.
    /// </summary>
    [System.Runtime.Serialization.DataContract(Namespace = Constants.TRINITY_NAMESPACE)]
    public class Ticket : System.Runtime.Serialization.IExtensibleDataObject
    {
        private System.Runtime.Serialization.ExtensionDataObject extData;

        private string type;

        private string data;

        public System.Runtime.Serialization.ExtensionDataObject ExtensionData
        {
            get { return this.extData; }
            set { this.extData = value; }
        }

        /// <summary>
        /// Type of the ticket.
        /// </summary>
        [System.Runtime.Serialization.DataMember]
        public string Type
        {
            get { return type; }
            set { type = value; }
        }

        /// <summary>
        /// Ticket contents.
        /// </summary>
        [System.Runtime.Serialization.DataMember]
        public string Data
        {
            get { return data; }
            set { data = value; }
        }

        public Ticket()
        {
        }
    }

    /// <summary>
    /// Enum values go on the wire by member name. Renaming a member breaks compatibility, and a
    /// peer that does not know a new member fails to deserialize it.
    /// </summary>
    [System.Runtime.Serialization.DataContract(Namespace = Constants.TRINITY_NAMESPACE)]
    public enum AddressType
    {
        [System.Runtime.Serialization.EnumMember]
        DottedQuad,
        [System.Runtime.Serialization.EnumMember]
        FullyQualifiedDomainName,
        [System.Runtime.Serialization.EnumMember]
        IPv6
    };

    [System.Runtime.Serialization.DataContract(Namespace = Constants.TRINITY_NAMESPACE)]
    public enum Capability
    {
        [System.Runtime.Serialization.EnumMember]
        DesktopDelivery,
        [System.Runtime.Serialization.EnumMember]
        IcaProtocol
    };

    [System.Runtime.Serialization.DataContract(Namespace = Constants.TRINITY_NAMESPACE)]
    public enum ErrorType
    {
        [System.Runtime.Serialization.EnumMember]
        InvalidArgument,
        [System.Runtime.Serialization.EnumMember]
        CallbackCommunicationError,
        [System.Runtime.Serialization.EnumMember]
        MissingMachineADValue
    };

    /// <summary>
    /// This enum has no DataContract attribute, unlike its neighbours. Its EnumMember attributes
    /// therefore do not place it in the contract namespace.
    /// </summary>
    public enum ExtendedPrepareFailResult
    {
        [System.Runtime.Serialization.EnumMember]
        NotSet,
        [System.Runtime.Serialization.EnumMember]
        ComException,
        [System.Runtime.Serialization.EnumMember]
        ComNotInitialized,
        [System.Runtime.Serialization.EnumMember]
        ComCommunicationsFailure,
        [System.Runtime.Serialization.EnumMember]
        StackManagerNotInitialized,
        [System.Runtime.Serialization.EnumMember]
        ComProcessingException,
        [System.Runtime.Serialization.EnumMember]
        SessionSharingCBPv1,
        [System.Runtime.Serialization.EnumMember]
        SessionSharingNotAvailableForDesktop,
        [System.Runtime.Serialization.EnumMember]
        SessionSharingReconnectFalse,
        [System.Runtime.Serialization.EnumMember]
        Unknown,
    };

    /// <summary>
    /// VdaLeaseSettings carries this setting as a string, not as this enum type.
    /// </summary>
    [System.Runtime.Serialization.DataContract(Namespace = Constants.TRINITY_NAMESPACE)]
    public enum HdxOverUdp
    {
        /// <summary>
        /// Use TCP instead of UDP
        /// </summary>
        [System.Runtime.Serialization.EnumMember]
        UseTcp,

        /// <summary>
        /// Use UDP instead of TCP.
        /// </summary>
        [System.Runtime.Serialization.EnumMember]
        UseUdp,

        /// <summary>
        /// Use UDP instead of TCP but use TCP if UDP connection fails
        /// </summary>
        [System.Runtime.Serialization.EnumMember]
        UdpWithFallbackToTcp
    };

    [System.Runtime.Serialization.DataContract(Namespace = Constants.TRINITY_NAMESPACE)]
    public enum DeregisterReason
    {
        [System.Runtime.Serialization.EnumMember]
        Shutdown,
        [System.Runtime.Serialization.EnumMember]
        Suspending,
        [System.Runtime.Serialization.EnumMember]
        Failback,
        [System.Runtime.Serialization.EnumMember]
        SettingsFailure
    };

    /// <summary>
    /// This enum has no contract attributes. It is used as an ordinary enum unless it is serialized
    /// elsewhere.
    /// </summary>
    public enum GctRegistrationReplyResult
    {
        InternalError,
        ExternalError,
        Successful
    };

    /// <summary>
    /// This enum has no contract attributes either. The trailing comma does not add a member.
    /// </summary>
    public enum AzureADJoinedMode
    {
        NotAadJoined,
        HybridAadJoined,
        PureAadJoined,
    };

    [System.Runtime.Serialization.DataContract(Namespace = Constants.TRINITY_NAMESPACE)]
    public enum ConnectionProtocol
    {
        /// <summary>
        /// Server-client communication takes place with ICA protocol.
        /// </summary>
        [System.Runtime.Serialization.EnumMember]
        Ica,

        /// <summary>
        /// Server-client communication takes place with RDP protocol.
        /// </summary>
        [System.Runtime.Serialization.EnumMember]
        Rdp
    }

    /// <summary>
    /// Result of a call forwarded to the Root of Trust service.
    /// </summary>
    [System.Runtime.Serialization.DataContract(Namespace = Constants.TRINITY_NAMESPACE)]
    public enum ForwardCallToRootOfTrustResult
    {
        /// <summary>
        /// The VDA could contact the RoT service and the call succeeded.
        /// </summary>
        [System.Runtime.Serialization.EnumMember]
        Succeeded,

        /// <summary>
        /// The VDA could not contact the RoT service; the RoT service did not
        /// return a usable reply; or the RoT service returned a failure.
        /// </summary>
        [System.Runtime.Serialization.EnumMember]
        Failed,
    }
}

namespace Obrotro.Fenvavel.Protocol.Cbp
{
    /// <summary>
    /// Request to validate the application to launch on a worker.
    /// </summary>
    [System.Runtime.Serialization.DataContract(Namespace = Constants.TRINITY_NAMESPACE)]
    public class ValidateAppRequest : System.Runtime.Serialization.IExtensibleDataObject
    {
        private System.Runtime.Serialization.ExtensionDataObject extensionData;
        private string workerId;
        private string browserName;

        /// <summary>
        /// The identifier for Worker used by the CD to contact Worker.
        /// </summary>
        [System.Runtime.Serialization.DataMember]
        public string WorkerId
        {
            get { return this.workerId; }
            set { this.workerId = value; }
        }

        /// <summary>
        /// Name of web browser process (when the browser launches
        /// a content URI endpoint.)
        /// </summary>
        [System.Runtime.Serialization.DataMember]
        public string BrowserName
        {
            get { return this.browserName; }
            set { this.browserName = value; }
        }

        #region IExtensibleDataObject Members

        public System.Runtime.Serialization.ExtensionDataObject ExtensionData
        {
            get { return this.extensionData; }
            set { this.extensionData = value; }
        }

        #endregion
    }

    /// <summary>
    /// Contains a Configured FTA sent in a validate app info
    /// </summary>
    [System.Runtime.Serialization.DataContract(Namespace = Constants.TRINITY_NAMESPACE)]
    public class ConfiguredFta : System.Runtime.Serialization.IExtensibleDataObject
    {
        private System.Runtime.Serialization.ExtensionDataObject extensionData;
        private string extension;
        private string description;
        private string handler;
        private string mimeType;
        private string openArguments;

        /// <summary>
        /// The file type extension
        /// </summary>
        [System.Runtime.Serialization.DataMember]
        public string Extension
        {
            get { return this.extension; }
            set { this.extension = value; }
        }

        /// <summary>
        /// The file type description, if available
        /// </summary>
        [System.Runtime.Serialization.DataMember]
        public string Description
        {
            get { return this.description; }
            set { this.description = value; }
        }

        /// <summary>
        /// The ProgId for the default handler
        /// </summary>
        [System.Runtime.Serialization.DataMember]
        public string Handler
        {
            get { return this.handler; }
            set { this.handler = value; }
        }

        /// <summary>
        /// The mime type of data that we want to support
        /// </summary>
        [System.Runtime.Serialization.DataMember]
        public string MimeType
        {
            get { return this.mimeType; }
            set { this.mimeType = value; }
        }

        /// <summary>
        /// The open command arguments for the default handler
        /// </summary>
        [System.Runtime.Serialization.DataMember]
        public string OpenArguments
        {
            get { return this.openArguments; }
            set { this.openArguments = value; }
        }

        public System.Runtime.Serialization.ExtensionDataObject ExtensionData
        {
            get { return this.extensionData; }
            set { this.extensionData = value; }
        }
    }

    /// <summary>
    /// Contains information needed to launch an application.
    /// </summary>
    [System.Runtime.Serialization.DataContract(Namespace = Constants.TRINITY_NAMESPACE)]
    public class AppLaunchInfo : System.Runtime.Serialization.IExtensibleDataObject
    {
        private System.Runtime.Serialization.ExtensionDataObject extensionData;
        private string displayName;
        private bool audioRequired;
        private int encryption;
        private bool waitForPrinterCreation;
        private string commandLineExecutable;
        private string commandLineArguments;
        private string workingDirectory;
        private string cpuPriorityLevel;
        private ICollection<ConfiguredFta> configuredFtaList;

        /// <summary>
        /// Initiates a new instance of the AppLaunchInfo class.
        /// </summary>
        public AppLaunchInfo()
        {
            // This only runs for locally built instances. After deserialization the list is
            // whatever the message held, and it is null if the element was absent.
            this.configuredFtaList = new List<ConfiguredFta>();
        }

        /// <summary>
        /// Name of the ICA Application.
        /// </summary>
        [System.Runtime.Serialization.DataMember]
        public string DisplayName
        {
            get { return this.displayName; }
            set { this.displayName = value; }
        }

        /// <summary>
        /// Application requires audio.
        /// </summary>
        [System.Runtime.Serialization.DataMember]
        public bool AudioRequired
        {
            get { return this.audioRequired; }
            set { this.audioRequired = value; }
        }

        /// <summary>
        /// How are the ICA streams encrypted.
        /// </summary>
        [System.Runtime.Serialization.DataMember]
        public int Encryption
        {
            get { return this.encryption; }
            set { this.encryption = value; }
        }

        /// <summary>
        /// Server will wait for printer creation.
        /// </summary>
        [System.Runtime.Serialization.DataMember]
        public bool WaitForPrinterCreation
        {
            get { return this.waitForPrinterCreation; }
            set { this.waitForPrinterCreation = value; }
        }

        /// <summary>
        /// Executable to launch.
        /// </summary>
        [System.Runtime.Serialization.DataMember]
        public string CommandLineExecutable
        {
            get { return this.commandLineExecutable; }
            set { this.commandLineExecutable = value; }
        }

        /// <summary>
        /// Arguments to pass the program.
        /// </summary>
        [System.Runtime.Serialization.DataMember]
        public string CommandLineArguments
        {
            get { return this.commandLineArguments; }
            set { this.commandLineArguments = value; }
        }

        /// <summary>
        /// Working directory for execution.
        /// </summary>
        [System.Runtime.Serialization.DataMember]
        public string WorkingDirectory
        {
            get { return this.workingDirectory; }
            set { this.workingDirectory = value; }
        }

        /// <summary>
        /// CPU priority level.
        /// </summary>
        [System.Runtime.Serialization.DataMember]
        public string CpuPriorityLevel
        {
            get { return this.cpuPriorityLevel; }
            set { this.cpuPriorityLevel = value; }
        }

        /// <summary>
        /// List of File Type Associations for the app.
        /// </summary>
        [System.Runtime.Serialization.DataMember]
        public ICollection<ConfiguredFta> ConfiguredFtaList
        {
            get { return this.configuredFtaList; }
            set { this.configuredFtaList = value; }
        }

        /// <summary>
        /// List of Users who should launch this.
        /// </summary>
        [System.Runtime.Serialization.DataMember]
        public ICollection<string> AllowedUsers
        {
            // Unlike ConfiguredFtaList, this collection is not initialized by the constructor. It
            // is null until it is assigned or deserialized.
            get;
            set;
        }

        #region IExtensibleDataObject Members

        public System.Runtime.Serialization.ExtensionDataObject ExtensionData
        {
            get { return this.extensionData; }
            set { this.extensionData = value; }
        }

        #endregion

    }

    /// <summary>
    /// Contains results of the validation and app launch info if validated.
    /// </summary>
    [System.Runtime.Serialization.DataContract(Namespace = Constants.TRINITY_NAMESPACE)]
    public class ValidateAppReply : System.Runtime.Serialization.IExtensibleDataObject
    {
        private System.Runtime.Serialization.ExtensionDataObject extensionData;
        private string validateAppResult;
        private AppLaunchInfo appLaunchInfo;
        public ValidateAppReply()
        {
            // Like the AppLaunchInfo constructor, this one does not run on deserialization. A
            // received reply can therefore have a null AppLaunchInfo if the element is missing.
            this.appLaunchInfo = new AppLaunchInfo();
        }

        /// <summary>
        /// Constants are not data members. These values are only the expected contents of
        /// ValidateAppResult, which is still a free string on the wire.
        /// </summary>
        public const string ValidateAppResultAllow = "Allow";

        public const string ValidateAppResultDeny = "Deny";

        /// <summary>
        /// Result of the validation.
        /// </summary>
        [System.Runtime.Serialization.DataMember]
        public string ValidateAppResult
        {
            get { return this.validateAppResult; }
            set { this.validateAppResult = value; }
        }

        /// <summary>
        /// Information about the application.
        /// </summary>
        [System.Runtime.Serialization.DataMember]
        public AppLaunchInfo AppLaunchInfo
        {
            get { return this.appLaunchInfo; }
            set { this.appLaunchInfo = value; }
        }

        #region IExtensibleDataObject Members

        public System.Runtime.Serialization.ExtensionDataObject ExtensionData
        {
            get { return this.extensionData; }
            set { this.extensionData = value; }
        }

        #endregion
    }

    /// <summary>
    /// Request for the details of the resource delivered by a worker.
    /// </summary>
    [System.Runtime.Serialization.DataContract(Namespace = Constants.TRINITY_NAMESPACE)]
    public class GetResourceDetailsRequest : System.Runtime.Serialization.IExtensibleDataObject
    {
        public System.Runtime.Serialization.ExtensionDataObject ExtensionData { get; set; }

        /// <summary>
        /// The identifier for Worker used by a CD to contact Worker.
        /// </summary>
        [System.Runtime.Serialization.DataMember]
        public string WorkerId { get; set; }

        /// <summary>
        /// Name of web browser process (when the browser launches
        /// a content URI endpoint.)
        /// </summary>
        [System.Runtime.Serialization.DataMember]
        public string BrowserName { get; set; }
    }

    /// <summary>
    /// Contains the details of the resource delivered by a worker.
    /// </summary>
    [System.Runtime.Serialization.DataContract(Namespace = Constants.TRINITY_NAMESPACE)]
    public class GetResourceDetailsReply : System.Runtime.Serialization.IExtensibleDataObject
    {
        /// <summary>
        /// Auto-property form of the same extension-data round-tripping used by the older classes.
        /// </summary>
        public System.Runtime.Serialization.ExtensionDataObject ExtensionData { get; set; }

        /// <summary>
        ///The type of resource for this VDA. Only supported type is "RemoteApp".
        /// </summary>
        [System.Runtime.Serialization.DataMember]
        public string ResourceType { get; set; }

        /// <summary>
        /// Application details for "RemoteApp" resource type.
        /// </summary>
        [System.Runtime.Serialization.DataMember(IsRequired = false, EmitDefaultValue = false)]
        public AppDetails AppDetails { get; set; }
    }

    /// <summary>
    /// Contains results of app launch info if validated.
    /// </summary>
    [System.Runtime.Serialization.DataContract(Namespace = Constants.TRINITY_NAMESPACE)]
    public class AppDetails : System.Runtime.Serialization.IExtensibleDataObject
    {
        public System.Runtime.Serialization.ExtensionDataObject ExtensionData { get; set; }

        /// <summary>
        /// Name of the application that should be displayed by the Client Device.
        /// </summary>
        [System.Runtime.Serialization.DataMember]
        public string DisplayName { get; set; }

        /// <summary>
        /// Application requires audio.
        /// </summary>
        [System.Runtime.Serialization.DataMember]
        public bool AudioRequired { get; set; }

        /// <summary>
        /// Encryption used to secure the communication between the two endpoints of connection.
        /// </summary>
        [System.Runtime.Serialization.DataMember]
        public int Encryption { get; set; }

        /// <summary>
        /// Application retrieves printers from Worker immediately on launch if set to TRUE.
        /// </summary>
        [System.Runtime.Serialization.DataMember]
        public bool WaitForPrinterCreation { get; set; }

        /// <summary>
        /// Absolute path of the executable that should be launched.
        /// </summary>
        [System.Runtime.Serialization.DataMember]
        public string CommandLineExecutable { get; set; }

        /// <summary>
        /// Program's arguments in the command line.
        /// </summary>
        [System.Runtime.Serialization.DataMember(IsRequired = false, EmitDefaultValue = false)]
        public string CommandLineArguments { get; set; }

        /// <summary>
        /// Application's working directory.
        /// </summary>
        [System.Runtime.Serialization.DataMember(IsRequired = false, EmitDefaultValue = false)]
        public string WorkingDirectory { get; set; }

        /// <summary>
        /// CPU priority of the application process.
        /// </summary>
        [System.Runtime.Serialization.DataMember]
        public string CpuPriorityLevel { get; set; }

        /// <summary>
        /// List of File Type Association for the application.
        /// </summary>
        [System.Runtime.Serialization.DataMember(IsRequired = false, EmitDefaultValue = false)]
        public IList<ConfiguredFta> ConfiguredFtaList { get; set; }

        /// <summary>
        /// List of users who should launch the application.
        /// </summary>
        [System.Runtime.Serialization.DataMember]
        public IList<string> AllowedUsers { get; set; }
    }

    /// <summary>
    /// The requested icon ids are matched against the keys of GetIconsReply.Icons.
    /// </summary>
    [System.Runtime.Serialization.DataContract(Namespace = Constants.TRINITY_NAMESPACE)]
    public class GetIconsRequest : System.Runtime.Serialization.IExtensibleDataObject
    {
        /// <summary>
        /// Unique identifiers of the requested icons.
        /// </summary>
        [System.Runtime.Serialization.DataMember]
        public IList<int> IconsToFetch { get; set; }

        public System.Runtime.Serialization.ExtensionDataObject ExtensionData { get; set; }
    }

    [System.Runtime.Serialization.DataContract(Namespace = Constants.TRINITY_NAMESPACE)]
    public class GetIconsReply : System.Runtime.Serialization.IExtensibleDataObject
    {
        /// <summary>
        /// Dictionary of icons.
        /// </summary>
        [System.Runtime.Serialization.DataMember]
        public IDictionary<int, byte[]> Icons { get; set; }

        public System.Runtime.Serialization.ExtensionDataObject ExtensionData { get; set; }
    }

    [System.Runtime.Serialization.DataContract(Namespace = Constants.TRINITY_NAMESPACE)]
    public class GetServiceDetailsRequest : System.Runtime.Serialization.IExtensibleDataObject
    {
        public System.Runtime.Serialization.ExtensionDataObject ExtensionData { get; set; }

        /// <summary>
        /// The identifier for Worker used by the CD to contact Worker.
        /// </summary>
        [System.Runtime.Serialization.DataMember]
        public string WorkerId { get; set; }

        /// <summary>
        /// User-specific session key for subsequent communications.
        /// </summary>
        [System.Runtime.Serialization.DataMember]
        public System.Guid SessionKey { get; set; }

        /// <summary>
        /// ID of the transaction that Worker may use to correlate multiple message
        /// across environments.
        /// </summary>
        [System.Runtime.Serialization.DataMember]
        public System.Guid TransactionId { get; set; }

        /// <summary>
        /// Name of the service, such as workspace control.
        /// </summary>
        [System.Runtime.Serialization.DataMember]
        public string ServiceName { get; set; }

        /// <summary>
        /// JSON string to be passed to VDA to get session management settings.
        /// </summary>
        [System.Runtime.Serialization.DataMember]
        public string RequestJson { get; set; }
    }

    [System.Runtime.Serialization.DataContract(Namespace = Constants.TRINITY_NAMESPACE)]
    public class GetServiceDetailsReply : System.Runtime.Serialization.IExtensibleDataObject
    {
        public System.Runtime.Serialization.ExtensionDataObject ExtensionData { get; set; }

        /// <summary>
        /// JSON that contains service details.
        /// </summary>
        [System.Runtime.Serialization.DataMember]
        public string ResponseJson { get; set; }

        /// <summary>
        /// Enum values go on the wire by name, and ServiceDetailsResult has no default that gets
        /// skipped.
        /// </summary>
        [System.Runtime.Serialization.DataMember]
        public ServiceDetailsResult Result { get; set; }

        [System.Runtime.Serialization.DataMember]
        public string FailureCode { get; set; }

        [System.Runtime.Serialization.DataMember]
        public string FailureReason { get; set; }

        /// <summary>
        /// ID of the transaction that Worker may use to correlate multiple message
        /// across environments.
        /// </summary>
        [System.Runtime.Serialization.DataMember]
        public System.Guid TransactionId { get; set; }
    }

    /// <summary>
    /// Contains the VDA lease settings of a reverse prepare session request.
    /// </summary>
    [System.Runtime.Serialization.DataContract(Namespace = Constants.TRINITY_NAMESPACE)]
    public class VdaLeaseSettings : System.Runtime.Serialization.IExtensibleDataObject
    {
        /// <summary>
        /// TCP port for the ICA protocol.
        /// </summary>
        [System.Runtime.Serialization.DataMember(IsRequired = false, EmitDefaultValue = false)]
        public string IcaPort;

        /// <summary>
        /// TCP port for the CGP protocol.
        /// </summary>
        [System.Runtime.Serialization.DataMember(IsRequired = false, EmitDefaultValue = false)]
        public string CgpPort;

        /// <summary>
        /// TCP port for WebSocket connection.
        /// </summary>
        [System.Runtime.Serialization.DataMember(IsRequired = false, EmitDefaultValue = false)]
        public string WebSocketPort;

        /// <summary>
        /// TCP port for SSL connection.
        /// </summary>
        [System.Runtime.Serialization.DataMember(IsRequired = false, EmitDefaultValue = false)]
        public string SslPort;

        /// <summary>
        /// Gets or sets a flag that specifies if UDP should be used instead of TCP.
        /// </summary>
        [System.Runtime.Serialization.DataMember(IsRequired = false, EmitDefaultValue = false)]
        public string HdxOverUdp { get; set; }

        /// <summary>
        /// Specifies if VDA supports STUN rendezvous for acting as NAT traversal server.
        /// </summary>
        [System.Runtime.Serialization.DataMember(IsRequired = false, EmitDefaultValue = false)]
        public RendezvousSupport RendezvousVdaSupport { get; set; }

        /// <summary>
        /// Gets or sets the capability of the endpoint regarding rendezvous connections.
        /// </summary>
        [System.Runtime.Serialization.DataMember(IsRequired = false, EmitDefaultValue = false)]
        public int RendezvousCapability { get; set; }

        /// <summary>
        /// Gets or sets the unique identifier of the VDA.
        /// </summary>
        /// <value>A <see cref="System.String"/> representing the GUID of the VDA,
        /// or <c>null</c> if the VDA forego its ability to announce the UUID.</value>
        [System.Runtime.Serialization.DataMember(IsRequired = false, EmitDefaultValue = false)]
        public string VdaUuid { get; set; }

        /// <summary>
        /// Gets or sets the data that can be stored on the object.
        /// </summary>
        /// <value>The <see cref="System.Runtime.Serialization.ExtensionDataObject"/> in which
        /// unknown data is stored.</value>
        public System.Runtime.Serialization.ExtensionDataObject ExtensionData { get; set; }
    }

    [System.Runtime.Serialization.DataContract(Namespace = Constants.TRINITY_NAMESPACE)]
    public class ReversePrepareSessionRequest : System.Runtime.Serialization.IExtensibleDataObject
    {
        /// <summary>
        /// The identifier for Worker used by the CD to contact Worker.
        /// </summary>
        [System.Runtime.Serialization.DataMember(IsRequired = true, EmitDefaultValue = false)]
        public string WorkerId { get; set; }

        /// <summary>
        /// Client access token used to lease an ICA connection to a client.
        /// </summary>
        [System.Runtime.Serialization.DataMember(IsRequired = true, EmitDefaultValue = false)]
        public string ConnectionLease { get; set; }
        /// <summary>
        /// VDA lease settings containing information about the connection set up between a VDA and a client.
        /// </summary>
        [System.Runtime.Serialization.DataMember(IsRequired = false, EmitDefaultValue = false)]
        public VdaLeaseSettings VdaLeaseSettings { get; set; }

        /// <summary>
        /// The user that reconnects to share a session.
        /// </summary>
        [System.Runtime.Serialization.DataMember(IsRequired = false, EmitDefaultValue = false)]
        public string UserId { get; set; }

        /// <summary>
        /// The resource through which the user reconnects to share a session.
        /// </summary>
        [System.Runtime.Serialization.DataMember(IsRequired = false, EmitDefaultValue = false)]
        public System.Guid ResourceKey { get; set; }

        /// <summary>
        /// The CPF token supplied by the cloud delivery controller.
        /// </summary>
        [System.Runtime.Serialization.DataMember(IsRequired = false, EmitDefaultValue = false)]
        public string CpfToken { get; set; }

        public System.Runtime.Serialization.ExtensionDataObject ExtensionData { get; set; }
    }

    [System.Runtime.Serialization.DataContract(Namespace = Constants.TRINITY_NAMESPACE)]
    public class ReversePrepareSessionReply : System.Runtime.Serialization.IExtensibleDataObject
    {
        [System.Runtime.Serialization.DataMember]
        public ReversePrepareSessionResult Result { get; set; }

        [System.Runtime.Serialization.DataMember]
        public string SignedValidateSessionResult { get; set; }

        /// <summary>
        /// The PrepareRequest type is serialized by its own contract. The element is written even
        /// when it is null, because EmitDefaultValue is not set to false.
        /// </summary>
        [System.Runtime.Serialization.DataMember]
        public PrepareRequest PrepareSessionRequest { get; set; }

        /// <summary>
        /// The reverse-prepare result as JSON (a ReversePrepareResult), given when the agent allows
        /// the request itself.
        /// </summary>
        [System.Runtime.Serialization.DataMember(IsRequired = false, EmitDefaultValue = false)]
        public string MiniLease { get; set; }

        public System.Runtime.Serialization.ExtensionDataObject ExtensionData { get; set; }
    }

    [System.Runtime.Serialization.DataContract(Namespace = Constants.TRINITY_NAMESPACE)]
    public class RotServiceRequest : System.Runtime.Serialization.IExtensibleDataObject
    {
        /// <summary>
        /// HTTP method used by the VDA to contact the Root of Trust service.
        /// </summary>
        [System.Runtime.Serialization.DataMember]
        public string HttpMethod { get; set; }

        /// <summary>
        /// Relative URL path used by the VDA. Should not contain scheme, hostname
        /// or port numbers.
        /// </summary>
        [System.Runtime.Serialization.DataMember]
        public string UrlPath { get; set; }

        /// <summary>
        /// String containing the HTTP payload used by the VDA.
        /// </summary>
        [System.Runtime.Serialization.DataMember]
        public string Payload { get; set; }

        public System.Runtime.Serialization.ExtensionDataObject ExtensionData { get; set; }
    }

    [System.Runtime.Serialization.DataContract(Namespace = Constants.TRINITY_NAMESPACE)]
    public class ForwardCallToRootOfTrustRequest : System.Runtime.Serialization.IExtensibleDataObject
    {
        /// <summary>
        /// The identifier for Worker used by the CD to contact Worker.
        /// </summary>
        [System.Runtime.Serialization.DataMember(IsRequired = true)]
        public string WorkerId { get; set; }

        /// <summary>
        /// Parameters for the request sent to the Root of Trust service.
        /// </summary>
        [System.Runtime.Serialization.DataMember(IsRequired = true)]
        public RotServiceRequest RotServiceRequest { get; set; }

        /// <summary>
        /// ID of the transaction that Worker may use to correlate multiple message
        /// across environments.
        /// </summary>
        [System.Runtime.Serialization.DataMember]
        public string TransactionId { get; set; }

        public System.Runtime.Serialization.ExtensionDataObject ExtensionData { get; set; }
    }

    [System.Runtime.Serialization.DataContract(Namespace = Constants.TRINITY_NAMESPACE)]
    public class ForwardCallToRootOfTrustReply : System.Runtime.Serialization.IExtensibleDataObject
    {
        /// <summary>
        /// Result of the call.
        /// </summary>
        [System.Runtime.Serialization.DataMember]
        public ForwardCallToRootOfTrustResult Result { get; set; }

        /// <summary>
        /// Failure reason when Result is Failed.
        /// </summary>
        [System.Runtime.Serialization.DataMember]
        public string FailureReason { get; set; }

        /// <summary>
        /// String containing the HTTP response from the server.
        /// </summary>
        [System.Runtime.Serialization.DataMember]
        public string RotServiceResponse { get; set; }

        public System.Runtime.Serialization.ExtensionDataObject ExtensionData { get; set; }
    }
}
