using System;
using System.Collections.Generic;
using Obrotro.GroupPolicy.Accessors;

namespace Obrotro.Fenvavel.BrokerAgent.Accessors
{
    /// <summary>
    /// Values run 0 to 4 in declaration order; stored settings rely on that order.
    /// </summary>
    public enum Enum_CTX_Shadow
    {
        Ctx_Shadow_Disable,
        Ctx_Shadow_EnableInputNotify,
        Ctx_Shadow_EnableInputNoNotify,
        Ctx_Shadow_EnableNoInputNotify,
        Ctx_Shadow_EnableNoInputNoNotify,
    };

    /// <summary>
    /// IAgentParametersAccessors- Represents all configuration setting paremeters that are
    /// applicable to a current agent.
    /// </summary>
    public interface IAgentParametersAccessors : IPolicySettingsBase, IDisposable
    {
        /// <summary>
        /// This specifies whether the Agent and Session layers should emit trace
        /// with respect to "Parameter Management" - including the ability to trace
        /// the changes of policies setting information. If true, parameter and
        /// policy change trace will be written
        /// </summary>
        bool TraceSessionParameters { get; }

        /// <summary>
        /// This specifies whether the Agent and Session layers should emit trace
        /// with respect to processing Load Balancing Rules.  If "TraceLoadBalancing"
        /// is set to false then the setting of this value has no affect.  If this
        /// value is true when the LoadBalancing mode is toggled to true, then LoadBalancing
        /// trace will be immediately enabled.  It is separated from the standard LoadBalancing
        /// trace because it is expected to emit a lot of trace in a production environment.
        /// </summary>
        bool TraceLoadBalancingGroupPolicy { get; }

        /// <summary>
        /// This specifies whether the Agent and Session layers should emit trace
        /// with respect to "Load Balancing Rules" - including the trace of rule
        /// executions and the generation of loads by rule. If true, load balancing
        /// rule trace will be written. The exact items to be traced are the
        /// responsibility of the consumers.
        /// </summary>
        bool TraceLoadBalancing { get; }

        /// <summary>
        /// This specifies whether the Agent and Session layers should emit trace
        /// with respect to notifications going across the various DLL layers.  If
        /// TraceSessionParameters is set to false then the setting of this value has
        /// no affect. If this value is true when the TraceSessionParameters is set to
        /// true, then Notification Trace events will also be traced.  This controls
        /// pipe notification trace only.
        /// </summary>
        bool TraceNotifications { get; }
    }

    /// <summary>
    /// ISessionParametersAccessors - Interface to support accessors to session state.
    /// </summary>
    public interface ISessionParametersAccessors : IPolicySettingsBase, IDisposable
    {
        string SessionGUID
        {
            get;
        }

        string ClientName
        {
            get;
        }

        string DomainName
        {
            get;
        }
        string UserName
        {
            get;
        }

        string WorkDirectory
        {
            get;
        }

        string InitialProgram
        {
            get;
        }

        string DesktopName
        {
            get;
        }
        string ClientAddress
        {
            get;
        }

        string ClientDirectory
        {
            get;
        }

        string ClientLicense
        {
            get;
        }

        string ClientType
        {
            get;
        }

        string ClientVersion
        {
            get;
        }

        string AudioDriverName
        {
            get;
        }
        bool InternetClient
        {
            get;
        }
        Encryption_Level EncryptionLevel
        {
            get;
        }

        Ip_Address_Family ClientAddressFamily
        {
            get;
        }

        int VRes
        {
            get;
        }

        int HRes
        {
            get;
        }
        int ColorDepth
        {
            get;
        }

        int NegotiatedColorDepth
        {
            get;
        }

        int SerialNumber
        {
            get;
        }

        Protocol ProtocolType
        {
            get;
        }

        int ClientBuildNumber
        {
            get;
        }

        int ClientHardwareId
        {
            get;
        }

        int ClientProductId
        {
            get;
        }

        int OutBufCountHost
        {
            get;
        }

        int OutBufCountClient
        {
            get;
        }

        int OutBufLength
        {
            get;
        }

        int KeyboardLayout
        {
            get;
        }

        int ClientCodePage
        {
            get;
        }

        int UIModuleVersionH
        {
            get;
        }

        int UIModuleFlags
        {
            get;
        }

        int UIFontSmoothingType
        {
            get;
        }

        int UIPreferredIconBPP
        {
            get;
        }

        int WDModuleVersionH
        {
            get;
        }

        int WDICABUfferLength
        {
            get;
        }
        string PublishedName
        {
            get;
        }
        string OEMID
        {
            get;
        }

        bool IsPublishedApp
        {
            get;
        }

        Enum_CTX_Shadow UserShadowSettings
        {
            get;
        }

        string WDName
        {
            get;
        }
        string WdDLL
        {
            get;
        }

        string WsxDLL
        {
            get;
        }
        string CfgDLL
        {
            get;
        }

        string WdPrefix
        {
            get;
        }

        int WdFlag
        {
            get;
        }
        int WdInputBufferLength
        {
            get;
        }

        IEnumerable<string> AppNames
        {
            get;
        }
        int AGInUse
        {
            get;
        }
        string AGFarm
        {
            get;
        }
        IEnumerable<string> AGTags
        {
            get;
        }

        string SessionSharingKey
        {
            get;
        }

        App_State AppState
        {
            get;
        }

        string AppStateChangeTime
        {
            get;
        }

        bool WanScalersPresent
        {
            get;
        }

        int SessionInPreLogoff
        {
            get;
        }

        // The "key" to find this session in the registry.
        string CtxSessionKey
        {
            // A string key used to look the session up in the registry, not a numeric session id.
            get;
        }

        // The user name (SID) under which this session is running.
        string UserSid
        {
            get;
        }

        /// <summary>
        /// UserLogonTime - Set when the user logs on
        /// </summary>
        /// sample : 130209243605460549
        string UserLogonTime
        {
            // Held as text; the sample digits are the form expected when the value is read.
            get;
        }

        Session_State SessionState
        {
            get;
        }

        bool IsBrokered
        {
            get;
        }

        int RDSCalId
        {
            get;
        }

        string ConnectedViaIpAddress
        {
            get;
        }

        Ip_Address_Family ConnectedViaIpAddressFamily
        {
            get;
        }

        bool IsPassThrough
        {
            get;
        }

        /// <summary>
        /// IsAnonymousSession - Whether the session is still anonymous.
        /// </summary>
        bool IsAnonymousSession
        {
            get;
        }

        Connection_Mode ConnectionMode
        {
            get;
        }

        bool SessionToLingerAfterLastApp
        {
            get;
        }

        string LegacySessionId
        {
            get;
        }

        bool IsNsapAllowed
        {
            get;
        }
    }

    /// <summary>
    /// IVdaParametersAccessors - These accessors are for all the VDA resisitry entries.
    /// </summary>
    public interface IVdaParametersAccessors : IPolicySettingsBase, IDisposable
    {
        /// <summary>
        /// Only used for reporting what FMA version we are getting data from for future troubleshooting
        /// </summary>
        string BrokerVersion
        {
            get;
        }

        string DesktopCatalogId
        {
            get;
        }

        string DesktopCatalogName
        {
            get;
        }

        string FarmId
        {
            get;
        }

        string FarmName
        {
            get;
        }

        string DesktopGroupId
        {
            get;
        }

        string DesktopGroupName
        {
            get;
        }

        string DesktopKind
        {
            get;
        }

        bool HasValidLicense
        {
            get;
        }

        int LicenseServerPort
        {
            get;
        }

        string LicenseServerName
        {
            get;
        }

        string LicenseBurnInDate
        {
            get;
        }

        string LicensingModel
        {
            get;
        }

        string ProductLicenseName
        {
            get;
        }

        string DesktopId
        {
            get;
        }

        string ProductEdition
        {
            get;
        }

        RegisteredValues Registered
        {
            get;
        }

        SiteDiscoveryValues SiteDiscoveryMethod
        {
            get;
        }

        string RegisteredTime
        {
            get;
        }

        IEnumerable<string> DesktopTags
        {
            get;
        }

        string RegisteredDdcFqdn
        {
            get;
        }

        bool InHighAvailabilityMode
        {
            get;
        }

        string IdentityLocation
        {
            get;
        }

        string AgentInstallFolder
        {
            get;
        }

        bool RemoteFxEnable
        {
            get;
        }

        // Policy settings - last negotiated values
        CbpVersionEnum CbpVersion
        {
            get;
        }
        BrokeredSessionMode BrokeredSessionMode
        {
            get;
        }
        AgentOperationalMode AgentOperationalMode
        {
            get;
        }

        // Hypervisor Connection info
        string HypervisorConnectionName
        {
            get;
        }

        /// <summary>
        /// The primary key Id for the hypervisor connection entry
        /// </summary>
        string HypervisorConnectionId
        {
            get;
        }

        // The type of assignment for this machine
        string AssignmentType
        {
            get;
        }

        // If this machine advertises that its image is out of date
        bool ImageOutOfDate
        {
            get;
        }

        // previous values from last reboot
        string PreviousBrokerVersion
        {
            // The Previous members repeat the current ones with the values that held before the
            // last reboot, so the two can be compared.
            get;
        }

        string PreviousDesktopCatalogId
        {
            get;
        }

        string PreviousDesktopCatalogName
        {
            get;
        }

        string PreviousFarmId
        {
            get;
        }

        string PreviousFarmName
        {
            get;
        }

        string PreviousDesktopGroupId
        {
            get;
        }

        string PreviousDesktopGroupName
        {
            get;
        }

        string PreviousDesktopKind
        {
            get;
        }

        bool PreviousHasValidLicense
        {
            get;
        }

        int PreviousLicenseServerPort
        {
            get;
        }

        string PreviousLicenseServerName
        {
            get;
        }

        string PreviousLicenseBurnInDate
        {
            get;
        }

        string PreviousLicensingModel
        {
            get;
        }

        string PreviousProductLicenseName
        {
            get;
        }

        string PreviousDesktopId
        {
            get;
        }

        string PreviousProductEdition
        {
            get;
        }

        // Policy settings - last negotiated values
        CbpVersionEnum PreviousCbpVersion
        {
            get;
        }

        BrokeredSessionMode PreviousBrokeredSessionMode
        {
            get;
        }

        string PreviousRegisteredTime
        {
            get;
        }

        IEnumerable<string> PreviousDesktopTags
        {
            get;
        }

        // Hypervisor Connection info
        string PreviousHypervisorConnectionName
        {
            get;
        }

        string PreviousHypervisorConnectionId
        {
            get;
        }

        // The type of assignment for this machine
        string PreviousAssignmentType
        {
            get;
        }

        // If this machine advertises that its image is out of date
        bool PreviousImageOutOfDate
        {
            get;
        }

        string PreviousRegisteredDdcFqdn
        {
            get;
        }

        PvdStatus PvdStatus
        {
            get;
        }

        int PvdPercentDone
        {
            get;
        }

        string PvdErrorText
        {
            get;
        }

        int PvdEstimatedTimeToCompletion
        {
            get;
        }

        /// <summary>
        /// The current session mode of the machine.  Is it a host that can handle multiple
        /// users or is it a dedicated workstation.  This is set during VDA setup and is
        /// determined by image.
        /// </summary>
        BrokeredSessionMode SessionMode
        {
            get;
        }

        /// <summary>
        /// Maximum level of credegress to be used for sealing credentials.
        /// This is set by the DLL as a part of the 'SetCredentialSecurityAlgorithm' interface,
        /// which typically happens at the time of DLL loading.
        /// </summary>
        int MaxCredSecAlg
        {
            // Upper bound; NegCredSecAlg holds the level actually used and is kept for display.
            get;
        }

        /// <summary>
        /// Actual level of credegress used to seal credentials. This is maintained for display only.
        /// </summary>
        int NegCredSecAlg
        {
            get;
        }

        ////Defined Features
        IEnumerable<string> DefinedFeatures
        {
            get;
        }

        ////Enabled Features
        IEnumerable<string> EnabledFeatures
        {
            get;
        }

        ////Defined Features From Last Reboot
        IEnumerable<string> PreviousDefinedFeatures
        {
            get;
        }

        ////Enabled Features From Last Reboot
        IEnumerable<string> PreviousEnabledFeatures
        {
            get;
        }
    }

    /// <summary>
    /// VirtualDesktopAgent accessors interface
    /// </summary>
    public interface IVirtualDesktopAgentAccessors : IPolicySettingsBase, IDisposable
    {
        string SiteGUID
        {
            get;
        }

        bool OnlyUseIPv6ControllerRegistration
        {
            get;
        }

        string ControllerRegistrationIPv6Netmask
        {
            get;
        }

        string Controllers
        {
            get;
        }

        string ControllerSIDs
        {
            get;
        }

        int ControllerRegistrationPort
        {
            get;
        }

        bool EnableAutoUpdateOfControllers
        {
            get;
        }

        bool CPUUsageMonitoring_Enable
        {
            get;
        }

        int CPUUsageMonitoring_Threshold
        {
            get;
        }

        int CPUUsageMonitoring_Period
        {
            get;
        }

        bool ICALatencyMonitoring_Enable
        {
            get;
        }

        int ICALatencyMonitoring_Threshold
        {
            get;
        }

        int ICALatencyMonitoring_Period
        {
            get;
        }

        bool ProfileLoadTimeMonitoring_Enable
        {
            get;
        }

        int ProfileLoadTimeMonitoring_Threshold
        {
            get;
        }

        bool EnableResourceMonitoring
        {
            get;
        }

        bool EnableProcessMonitoring
        {
            get;
        }

        int EnableAppFailureMonitoring
        {
            get;
        }

        bool EnableWorkstationVDAFaultMonitoring
        {
            get;
        }

        string AppFailureExclusionList
        {
            get;
        }
    }

    /// <summary>
    /// Whether or not the agent is configured for "Manual", "Catalog" or "AutoScale" registration.
    /// </summary>
    public enum SiteDiscoveryValues
    {
        /// <summary>
        /// NotSet is 0, the default before any discovery method is chosen.
        /// </summary>
        NotSet,
        FarmGuid,
        ListOfDdcs,
        AutoListOfDdcs,
        PersonalityIni
    };

    public enum RegisteredValues
    {
        NotRegistered,
        SoftRegistered,
        HardRegistered,
        /// <summary>
        /// An alias of NotRegistered, so both names hold 0 and cannot be told apart at run time.
        /// </summary>
        NotSet = NotRegistered
    };

    /// <summary>
    /// IPv4 and IPv6 address families
    /// </summary>
    public enum Ip_Address_Family
    {
        /// <summary>
        /// Undefined = 0 is the value when no address has been read.
        /// </summary>
        Undefined = 0,
        Ipv4,
        Ipv6
    };

    public enum Connection_Mode
    {
        /// <summary>
        /// Undefined = 0 is the default for a session whose mode is not yet known.
        /// </summary>
        Undefined = 0,
        Brokered,
        Unbrokered,
        ThirdPartyBroker,
        ThirdPartyBrokerWithLicensing,
        LeasedConnection,
        VdaHighAvailabilityMode
    };

    public enum Session_State
    {
        /// <summary>
        /// Unrelated to the legacy state strings; Undefined = 0 is the default.
        /// </summary>
        Undefined = 0,
        Connected,
        Active,
        Disconnected
    };

    /// <summary>
    /// Session Status returned by sm_GetSessionProperties
    /// </summary>
    public enum App_State : int
    {
        /// <summary>
        /// Zero, so a default value reads as NoApps.
        /// </summary>
        NoApps = 0,         // No Actives, and at least one one has lingered.
        Active,             // At least one app is active.
        Lingering,          // No apps are active or in pre-launch, but at least one app has lingered.
        Prelaunch           // There are "deferred" apps that were not launched with the session.
    }

    public enum CbpVersionEnum
    {
        /// <summary>
        /// NotSet = 0 is the default before any protocol version has been negotiated.
        /// </summary>
        NotSet = 0,
        CbpV1,
        CbpV1_5
    }

    public enum BrokeredSessionMode
    {
        /// <summary>
        /// NotSet = 0 is the default before a session mode is known.
        /// </summary>
        NotSet = 0,
        SingleSession,
        MultiSession
    }

    public enum AgentOperationalMode
    {
        /// <summary>
        /// NotSet = 0 is the default before an operational mode is known.
        /// </summary>
        NotSet = 0,
        Brokered,
        BrokeredHA,
        Standalone
    }

    public enum PvdStatus
    {
        /// <summary>
        /// Refers to Ready, which is declared just below it with the value 0, so NotSet and Ready
        /// are the same value.
        /// </summary>
        NotSet = Ready,
        Ready = 0,
        Initializing,
        Failed
    };

    public enum Protocol
    {
        /// <summary>
        /// Undefined = 0 is the default when the protocol is not known.
        /// </summary>
        Undefined = 0,
        Console,
        Ica,
        Rdp
    };

    public enum Encryption_Level
    {
        /// <summary>
        /// Values run from 0 in declaration order; stored levels rely on that order.
        /// </summary>
        None,
        BasicNone,
        BasicBasic,
        RC5Login,
        RC540,
        RC556,
        RC5128,
    };
}
