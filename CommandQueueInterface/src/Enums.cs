/*
 * Enumerations shared by the agent and its plug-ins for synchronous command status, session and
 * app events, connect protocol, terminate reasons, ticket validation results and registration
 * events. SessionNotifications switches on the session and app events to choose which plug-in
 * handlers to raise.
 */
namespace Obrotro.Fenvavel.CommandQueueInterface
{
    /// <summary>
    /// Status of one synchronous command as the plug-in reports it.
    /// </summary>
    public enum PluginSynchronousMessageSuccessStatus
    {
        Success,
        Failure,
        CommunicationFailure,
        Error,
        FatalError,
        CommandNotRecognized
    }

    /// <summary>
    /// Session events delivered to plug-ins.
    /// </summary>
    public enum PluginSessionEvent
    {
        Logon,
        Disconnect,
        PreLogoff,
        LogonComplete,
        /// <summary>
        /// Terminate is the only session event whose handlers receive the terminate reason code.
        /// </summary>
        Terminate
    }

    public enum PluginTerminateReasonCode
    {
        ConnectionFailure,
        ConnectionTimedOut,
        Handshake,
        Logoff,
        Logon,
        MinEncryptionLevelNotMet,
        NoValue,
        Policy,
        Shell,
        SwitchingToRemoteDisplay,
        Ticketing
    }

    public enum PluginProtocol
    {
        Console,
        Ica,
        Rdp,
        Undefined
    }

    public enum PluginAppEvent
    {
        AppKilled,
        AppLaunch,
        /// <summary>
        /// Undefined, like any app event other than AppLaunch and AppKilled, raises no handler in
        /// SessionNotifications.NotifyAppEvent.
        /// </summary>
        Undefined
    }

    public enum PluginValidateTicketExchangeResult
    {
        Allow,
        Deny,
        Unlicensed,
        ErrorUnsupported
    }

    public enum PluginRegistrationEvent
    {
        PreRegistered,
        SuccessfulRegistration,
        FailedRegistration,
        InHighAvailabilityMode,
        Undefined
    }
}
