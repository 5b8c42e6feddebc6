namespace Obrotro.Fenvavel.Protocol.Skylight
{
    using System.Runtime.Serialization;

    /// <summary>
    /// Session state values
    /// </summary>
    [DataContract(Namespace = "http://Obrotro.Fenvavel.SkylightLaunch")]
    public enum SkylightIcaSessionState
    {
        /// <summary>
        /// Undefined
        /// </summary>
        [EnumMember]
        Undefined,

        /// <summary>
        /// Connection
        /// </summary>
        [EnumMember]
        Connected,

        /// <summary>
        /// Active
        /// </summary>
        [EnumMember]
        Active,

        /// <summary>
        /// Disconnected
        /// </summary>
        [EnumMember]
        Disconnected
    }

    /// <summary>
    /// Encryption levels
    /// </summary>
    [DataContract(Namespace = "http://Obrotro.Fenvavel.SkylightLaunch")]
    public enum SkylightEncryptionLevel
    {
        /// <summary>
        /// No encryption
        /// </summary>
        [EnumMember]
        None = 0,

        /// <summary>
        /// No encryption for login, basic for session
        /// </summary>
        [EnumMember]
        BasicNone = 1,

        /// <summary>
        /// Basic encryption for login and session
        /// </summary>
        [EnumMember]
        BasicBasic = 2,

        /// <summary>
        /// Basic encryption for login. RC5 for session.
        /// </summary>
        [EnumMember]
        RC5Login = 10,

        /// <summary>
        /// 40 bit encryption
        /// </summary>
        [EnumMember]
        RC540 = 20,

        /// <summary>
        /// 56 bit encryption
        /// </summary>
        [EnumMember]
        RC556 = 30,

        /// <summary>
        /// 128 bit encryption
        /// </summary>
        [EnumMember]
        RC5128 = 40
    }

    /// <summary>
    /// Session termination reason codes
    /// </summary>
    [DataContract(Namespace = "http://Obrotro.Fenvavel.SkylightLaunch")]
    public enum SkylightTerminateReasonCode
    {
        /// <summary>
        /// No reason code. Session terminated for another reason.
        /// </summary>
        [EnumMember]
        NoValue = 0,

        /// <summary>
        /// A connection reset resulted in loss of session.
        /// </summary>
        [EnumMember]
        Logoff = 1,

        /// <summary>
        /// The destination host aborted the connection
        /// </summary>
        [EnumMember]
        ConnectionFailure = 2,

        /// <summary>
        /// The destination host did not receive client messages
        /// </summary>
        [EnumMember]
        ConnectionTimedOut = 3,

        /// <summary>
        /// The minimum encryption level could not be met
        /// </summary>
        [EnumMember]
        MinEncryptionLevelNotMet = 4,

        /// <summary>
        /// The session ended during the handshake phase
        /// </summary>
        [EnumMember]
        Handshake = 5,

        /// <summary>
        /// The session ended during the ticketing phase
        /// </summary>
        [EnumMember]
        Ticketing = 6,

        /// <summary>
        /// The session ended during the policy phase
        /// </summary>
        [EnumMember]
        Policy = 7,

        /// <summary>
        /// The session ended while switching to a remote display
        /// </summary>
        [EnumMember]
        SwitchingToRemoteDisplay = 8,

        /// <summary>
        /// User logon failed
        /// </summary>
        [EnumMember]
        Logon = 9,

        /// <summary>
        /// The session was terminated after the start of a shell
        /// </summary>
        [EnumMember]
        Shell = 10,

        /// <summary>
        /// The session was terminated due to a failed endpoint registration
        /// </summary>
        [EnumMember]
        Registration = 100
    }

    /// <summary>
    /// IP Address types
    /// </summary>
    [DataContract(Namespace = "http://Obrotro.Fenvavel.SkylightLaunch")]
    public enum SkylightIpAddressType
    {
        /// <summary>
        /// No address type provided
        /// </summary>
        [EnumMember]
        None = 0,

        /// <summary>
        /// IP Address type is IPv4
        /// </summary>
        [EnumMember]
        Ipv4 = 1,

        /// <summary>
        /// IP Address type is IPv6
        /// </summary>
        [EnumMember]
        Ipv6 = 2,

        /// <summary>
        /// IP Address type is FQDN
        /// </summary>
        [EnumMember]
        FQDN = 3,
    }

    /// <summary>
    /// Sendmessage call result
    /// </summary>
    [DataContract(Namespace = "http://Obrotro.Fenvavel.SkylightLaunch")]
    public enum SkylightSendMessageResult
    {
        /// <summary>
        /// Success
        /// </summary>
        [EnumMember]
        Success = 0,

        /// <summary>
        /// Failure
        /// </summary>
        [EnumMember]
        Failure = 1
    }

    /// <summary>
    /// Prepare call result
    /// </summary>
    [DataContract(Namespace = "http://Obrotro.Fenvavel.SkylightLaunch")]
    public enum SkylightPrepareResult
    {
        /// <summary>
        /// Success
        /// </summary>
        [EnumMember]
        Success = 0,

        /// <summary>
        /// Failure
        /// </summary>
        [EnumMember]
        Failure = 1,

        /// <summary>
        /// InUse
        /// </summary>
        [EnumMember]
        InUse = 2,
    }

    /// <summary>
    /// Logoff call result
    /// </summary>
    [DataContract(Namespace = "http://Obrotro.Fenvavel.SkylightLaunch")]
    public enum SkylightLogoffResult
    {
        /// <summary>
        /// Success
        /// </summary>
        [EnumMember]
        Success = 0,

        /// <summary>
        /// Failure
        /// </summary>
        [EnumMember]
        Failure = 1,

        /// <summary>
        /// Timeout
        /// </summary>
        [EnumMember]
        Timeout = 2
    }
    /// <summary>
    /// Notification message action type
    /// </summary>
    [DataContract(Namespace = "http://Obrotro.Fenvavel.SkylightLaunch")]
    public enum SkylightNotificationTypes
    {
        /// <summary>
        /// Listen state change
        /// </summary>
        [EnumMember]
        NotifyListen = 0,

        /// <summary>
        /// Connection accepted
        /// </summary>
        [EnumMember]
        NotifyConnection = 1,

        /// <summary>
        /// Session state change
        /// </summary>
        [EnumMember]
        NotifySession = 2,

        /// <summary>
        /// Application state change
        /// </summary>
        [EnumMember]
        NotifyApp = 3,

        /// <summary>
        /// User login state change
        /// </summary>
        [EnumMember]
        NotifyUser = 4,

        /// <summary>
        /// User registration status change
        /// </summary>
        [EnumMember]
        NotifyUserRegistration = 5,

        /// <summary>
        /// Invalid message type
        /// </summary>
        [EnumMember]
        None = 6,
    }
}
