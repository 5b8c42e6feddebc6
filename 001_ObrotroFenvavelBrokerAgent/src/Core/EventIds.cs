namespace Obrotro.BrokerAgent.EventLog
{
    /// <summary>
    /// Ids of the agent's event log messages, passed as System.Enum to the event log
    /// implementations. The numbers are this build's own (no message file ships with the tree):
    /// 1000s service life cycle, 1100s controller communication, 1200s sessions, 1300s load
    /// management, 1400s registry, 1500s security.
    /// </summary>
    public enum EventIds
    {
        AgentServicePermissions = 1000,
        AgentServiceStopping = 1001,
        AgentServiceStopped = 1002,
        ErrorDuringStartup = 1003,
        StartupErrorWillRetry = 1004,
        SystemExceptionError = 1005,
        WarningAgentStatuCheckTimeExpiry = 1006,
        SendMessageFromCDF = 1007,

        HeartbeatFailed = 1100,
        HeartbeatRejected = 1101,
        CannotConnectToControllerHeartbeatException = 1102,
        CannotConnectToControllerHeartbeatRejected = 1103,
        ControllerAuthorizationSuppressing = 1104,
        ControllerAuthorizationRestored = 1105,

        LogBrokeredSessionStateLogonNotification = 1200,
        BrokeredSessionStateDisconnectNotification = 1201,
        BrokeredSessionStateTerminateNotificationInfo = 1202,

        UnableToQueryPerformanceCounter = 1300,
        LoadManagementInconsistentValue = 1301,
        LoadManagementInconsistentValueType = 1302,
        UnknownRuleNameReportedInSendLoadBalancingPayload = 1303,

        OpenSubKeyFailed = 1400,
        RegistryErrorCode = 1401,
        FailedToMonitorRegistryUnhandled = 1402,
        UnknownReasonWhileWaitingForRegistryNotification = 1403,

        KeyAuthError = 1500
    }
}
