namespace Obrotro.Fenvavel.BrokerAgent
{
    /// <summary>
    /// Application Event state, as reported by the lifetime app/proc
    /// </summary>
    public enum AgentAppEvent
    {
        AppLaunch,
        AppKilled,
        Undefined,
        Resume,
        Lingering
    }

    public enum AgentConnectionMode
    {
        Undefined,
        Brokered,
        Unbrokered,  // Direct connections
        ThirdPartyBroker,
        ThirdPartyBrokerWithLicensing,
        LeasedConnection,
        VdaHighAvailabilityMode
    };

    public enum AgentListenerState
    {
        None,
        Disabled,
        Listening,
        AutoClientReconnect
    }

    public enum AgentPolicyAction
    {
        Add,
        Unchanged,
        Delete,
        Done
    }

    /// <summary>
    /// This enum defines policies applying to user or computer
    /// </summary>
    public enum AgentPolicyScope
    {
        Computer,
        User,
        Both
    }

    /// <summary>
    /// Indicates the result of PrepareSessionForLaunching operation
    /// </summary>
    public enum AgentPrepareResult
    {
        Success,
        Failed,
        Overloaded,
        ReservationMismatch,
        ProtocolMismatch,
        RetryReconnectRequired,
        RetryReconnectNotAllowed
    }

    /// <summary>
    /// The communication protocols the agent might use to reach endpoints (clients)
    /// </summary>
    public enum AgentProtocol
    {
        /// <summary>
        /// The explicit values may be stored or exchanged, so existing numbers must not change.
        /// </summary>
        ProtocolTypeConsole = 0,  // Console connection (Physical keyboard/monitor connections)
        ProtocolTypeIca = 1,  // ICA connection
        ProtocolTypeRdp = 2,  // RDP connection
        Udp = 3,  // HDX over UDP (EDT)
        /// <summary>
        /// Undefined is 10 rather than 3, which leaves room for further protocol values below it.
        /// </summary>
        ProtocolTypeUndefined = 10
    }
    
    /// <summary>
    /// System notifications that cause the stack to update its state
    /// </summary>
    public enum AgentSessionEvent
    {
        /// <summary>
        /// The explicit numbers may be persisted or sent elsewhere, so new events need new values
        /// and none may be renumbered.
        /// </summary>
        Logon = 0,
        LogonComplete = 1,
        Disconnect = 2,
        Reconnect = 3,
        ShadowConnect = 4,
        ShadowDisconnect = 5,
        Linger = 6,
        PreLogoff = 7,
        Logoff = 8,
        Terminate = 9,
        UserToken = 10,
        AppNotify = 11,
        Connect = 12,
        PreparingSession = 13,
        Ready = 14,
        BrokerReserved = 15,
        /// <summary>
        /// Undefined stays at 100, clear of the ordinary event numbers.
        /// </summary>
        Undefined = 100
    }

    /// <summary>
    /// Indicates the request type for the ValidateConnection operation
    /// </summary>
    public enum AgentValidateRequestType
    {
        Desktop,
        Application
    }
    
    /// <summary>
    /// The operation that is currently in progress 
    /// </summary>
    public enum AgentsState
    {
        /// <summary>
        /// Values 100 and above are for registration states rather than session operations.
        /// </summary>
        None = 0,
        PrepareSession = 1,
        ValidateConnection = 2,
        LogonNotification = 3,
        LogonCompleteNotification = 4,
        UserTokenNotification = 5,
        DisconnectNotification = 6,
        ReconnectNotification = 7,
        ShadowConnectNotification = 8,
        ShadowDisconnectNotification = 9,
        LingerNotification = 10,
        PreLogoffNotification = 11,
        LogoffNotification = 12,
        TerminateNotification = 13,
        ConnectNotification = 14,
        AppNotification = 15,
        Registering = 100,
        DeRegistering = 101
    } 

    /// <summary>
    /// Helps build the product-configuration stamp
    /// </summary>
    public enum BrokerAgentOS
    {
        Windows,
        Linux,
        Other,
        Server,
        Client
    }

    public enum BrokerAgentState
    {
        NotStarted,
        SomeWcfServicesStarted,
        AllWcfServicesStarted,
        AgentStartVdaParentOuDetection,
        ServerRegistrationManagerComponentsStarted,
        ServerRegistrationManagerStarted
    }

    public enum CbpConnectionState
    {
        /// <summary>
        /// Explicit values; each matches the command with the same effect in
        /// CbpConnectionStateCommand.
        /// </summary>
        Init = 0, 
        Wcf = 1,
        WebSocket = 2,
        Outage = 3,
    }

    public enum CbpConnectionStateCommand
    {
        EnableWcf = 0,
        EnableWebSocket = 1,
        EnterOutage = 2,
        ExitOutage = 3,
    }

    public enum CbpVersion
    {
        /// <summary>
        /// New versions go before UnInitialized, and CBPv_Max must be moved to point at the newest
        /// one.
        /// </summary>
        CBPv1 = 0,
        CBPv1_5 = 1,
        /// <summary>
        /// An alias sharing the value 1 with CBPv1_5, so converting the number back to a name can
        /// give either one.
        /// </summary>
        CBPv_Max = CBPv1_5, //Maximum supported CBP version
        /// <summary>
        /// Aliases: CBPv1_0 is CBPv1; HcVersion is the first version with which plug-in messages
        /// and notifications are exchanged (CBPv1_5).
        /// </summary>
        CBPv1_0 = CBPv1,
        HcVersion = CBPv1_5,
        /// <summary>
        /// Must stay above every real version so that comparisons against CBPv_Max still hold.
        /// </summary>
        UnInitialized = 2 //Keep always last, not a version
    }

    /// <summary>
    /// Bit flags that can be combined; each new right needs the next power of two.
    /// </summary>
    [System.Flags]
    public enum ComRights
    {
        Execute = 1,
        ExecuteLocal = 2,
        ExecuteRemote = 4,
        ActivateLocal = 8,
        ActivateRemote = 16,
    } 

    public enum EncryptionLevel
    {
        /// <summary>
        /// The gaps between values are significant, so only the listed numbers are valid.
        /// </summary>
        None = 0,
        BasicNone = 1,
        BasicBasic = 2,
        RC5Login = 10,
        RC540 = 20,
        RC556 = 30,
        RC5128 = 40
    }

    public enum FarmDiscoveryMethod
    {
        /// <summary>
        /// Declaration order fixes the numeric values, and the comments say these are stored in the
        /// registry, so the order must not change.
        /// </summary>
        NoDiscovery, //Not stored in registry
        OuBaseFarm, //Previously "MonoFarm"
        RegistryBasedFarm, //Previously "NoMetaData"
        AutoListOfDDCs, //It is a list of DDCs, but auto discovered from one of the DDCs in CBP metadata
        IniFileListOfDDCs //It is a list of DDCs, configured via an ini file
    }

    public enum HdxOverUdp
    {
        UseUdp,
        UseTcp,
        UdpWithFallbackToTcp
    }
}
