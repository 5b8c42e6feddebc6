namespace Obrotro.Fenvavel.Protocol.Constants
{
    // The values of these enums travel as strings (ToString()) in the string fields of the CBP
    // contracts (Protocol.Cbp, Protocol.Controller, Protocol.Worker) and of the protobuf messages:
    // the member names are the wire values.

    /// <summary>Resource type of a published resource (ResourceDetails.ResourceType, parsed case-insensitively).</summary>
    public enum CbpResourceType
    {
        UnInitialized,
        None,
        Desktop,
        Application,
        PreLaunch,
        BrowserContentRedirection
    }

    /// <summary>RDS maintenance (drain) mode reported in Ping2.</summary>
    public enum RdsMaintenanceMode
    {
        Undefined,
        Enabled,
        Disabled,
        OrphanDrain,
        DrainUntilRestart,
        RdsMaintenanceModeDisable
    }

    /// <summary>Worker state reported in Ping/Ping2.</summary>
    public enum WorkerState
    {
        Uninitialized,
        SingleSession_Available,
        SingleSession_NotAvailable,
        PvdInitialize,
        PvdFailed
    }

    /// <summary>Application state of a session (SessionData.AppState, LogonRequest.AppState).</summary>
    public enum AppState
    {
        Unknown,
        Active,
        Desktop,
        NoApps,
        PreLaunch,
        PreLaunched,
        Lingering
    }

    /// <summary>How a session was brokered (SessionData/LogonRequest/PrepareRequest.ConnectionMode).</summary>
    public enum ConnectionMode
    {
        Undefined,
        Brokered,
        Unbrokered,
        ThirdPartyBroker,
        ThirdPartyBrokerWithLicensing,
        LeasedConnection,
        VdaHighAvailabilityMode,
        Unknown
    }

    /// <summary>Connection state of a session (SessionData.ConnectionState).</summary>
    public enum ConnectionState
    {
        Active,
        Connected,
        Disconnected
    }

    /// <summary>CPU priority of a published application (AppDetails.CpuPriorityLevel).</summary>
    public enum CpuPriorityLevel
    {
        Low,
        Normal
    }

    /// <summary>Capabilities that the controller and the agent exchange at registration.</summary>
    public enum CbpCapability
    {
        CBPv1_5,
        SupportsGctRegistration,
        SupportsHelloRegisterKeyPair
    }

    /// <summary>Logon type that the worker settings give.</summary>
    public enum LogonType
    {
        Default,
        Personal,
        RawCredentials
    }

    /// <summary>Reason of a session operation asked for by the controller (SessionList.Reason).</summary>
    public enum SessionOpReason
    {
        Unspecified,
        Suspension
    }

    /// <summary>Why a session operation failed (reply failure list).</summary>
    public enum SessionOpFailure
    {
        Unknown,
        NotAllowed,
        NoSuchSession,
        Timeout
    }

    /// <summary>Names of the load rules (the load index reply carries the name).</summary>
    public enum LoadRuleName
    {
        CPUUsage,
        MemoryUsage,
        Disk
    }

    /// <summary>Result of a QueryAgent call (QueryResult).</summary>
    public enum QueryAgentResult
    {
        Success,
        Failed
    }

    /// <summary>Kind of logon credentials (CredentialsType).</summary>
    public enum LogonCredentialsType
    {
        Password
    }
}
