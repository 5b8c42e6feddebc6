/*
 * Declares the integer codes used by stack control callbacks: application flags and events,
 * connection modes, encryption levels, transport choice, program, address, license, listener,
 * protocol, session event and reason, stack capability and validation result values. Every member
 * has an explicit value, so reordering members keeps each number, while changing a value changes
 * what any stored or passed integer maps to.
 */
namespace Obrotro.StackControlCallback
{
    /// <summary>
    /// Application flags.
    /// </summary>
    public enum APPLICATION_FLAGS
    {
        /// <summary>
        /// NONE is 0, which is also the default of this enum, so an unset field reads as no flags.
        /// </summary>
        APPLICATION_FLAG_NONE = 0,
        APPLICATION_FLAG_PRELAUNCH = 1,
    }

    /// <summary>
    /// Application events.
    /// </summary>
    public enum AppEvent
    {
        AppEvent_AppLaunch = 0,
        AppEvent_AppKilled = 1,
    }

    /// <summary>
    /// Connection modes.
    /// </summary>
    public enum CONNECTION_MODE
    {
        /// <summary>
        /// UNDEFINED is 0 and so is what a default CONNECTION_MODE holds until it is assigned.
        /// </summary>
        UNDEFINED = 0,
        BROKERED = 1,
        UNBROKERED = 2,
        THIRD_PARTY_BROKER = 3,
        THIRD_PARTY_BROKER_WITH_LICENSING = 4,
        LEASED_CONNECTION = 5,
        VDA_HIGH_AVAILABILITY_MODE = 6,
    }

    /// <summary>
    /// Encryption levels.
    /// </summary>
    public enum ENCRYPTION_LEVEL
    {
        /// <summary>
        /// No member is 0, so default(ENCRYPTION_LEVEL) is an unnamed value and Enum.IsDefined
        /// returns false for it.
        /// </summary>
        ENCRYPTION_LEVEL_BASIC = 1,
        ENCRYPTION_LEVEL_RC5LOGIN = 2,
        ENCRYPTION_LEVEL_RC540 = 3,
        ENCRYPTION_LEVEL_RC556 = 4,
        ENCRYPTION_LEVEL_RC5128 = 5,
    }

    /// <summary>
    /// HDX transport selection.
    /// </summary>
    public enum HDX_OVER_UDP
    {
        USE_TCP = 0,
        USE_UDP = 1,
        UDP_WITH_FALLBACK_TO_TCP = 2,
    }

    /// <summary>
    /// Initial program types.
    /// </summary>
    public enum INITIAL_PROGRAM_TYPE
    {
        INITIAL_PROGRAM_TYPE_DESKTOP = 0,
        INITIAL_PROGRAM_TYPE_APP = 1,
        INITIAL_PROGRAM_TYPE_UNKNOWN = 2,
    }

    /// <summary>
    /// Address types.
    /// </summary>
    public enum IP_ADDRESS_TYPE
    {
        /// <summary>
        /// UNKNOWN (3) exists only in this enum; the same-named enum in Obrotro.StackControlService
        /// stops at FQDN (2), so a cast of 3 into that enum gives an unnamed value.
        /// </summary>
        IP_ADDRESS_TYPE_IPV4 = 0,
        IP_ADDRESS_TYPE_IPV6 = 1,
        IP_ADDRESS_TYPE_FQDN = 2,
        IP_ADDRESS_TYPE_UNKNOWN = 3,
    }

    /// <summary>
    /// License results.
    /// </summary>
    public enum LICENSE_RESULT
    {
        LICENSE_RESULT_LICENSED = 0,
        LICENSE_RESULT_NO_LICENSES_FOUND = 1,
        LICENSE_RESULT_OUT_OF_LICENSES = 2,
        LICENSE_RESULT_TRIAL_PERIOD_EXPIRED = 3,
        LICENSE_RESULT_ANONYMOUS = 4,
    }

    /// <summary>
    /// Listener states.
    /// </summary>
    public enum ListenerState
    {
        ListenerState_Disabled = 0,
        ListenerState_Listening = 1,
        ListenerState_AutoClientReconnect = 2,
    }

    /// <summary>
    /// Protocol types.
    /// </summary>
    public enum PROTOCOL_TYPE
    {
        PROTOCOL_TYPE_CONSOLE = 0,
        PROTOCOL_TYPE_ICA = 1,
        PROTOCOL_TYPE_RDP = 2,
        PROTOCOL_TYPE_EDT_UDP = 3,
    }

    /// <summary>
    /// Session events.
    /// </summary>
    public enum SESSION_EVENT
    {
        SESSION_EVENT_LOGON = 0,
        /// <summary>
        /// The value 1 is unused; CONNECT is fixed at 2, so casting the integer 1 to SESSION_EVENT
        /// gives an unnamed value.
        /// </summary>
        SESSION_EVENT_CONNECT = 2,
        SESSION_EVENT_DISCONNECT = 3,
        SESSION_EVENT_SHADOWCONNECT = 4,
        SESSION_EVENT_SHADOWDISCONNECT = 5,
        /// <summary>
        /// The value 6 is likewise unused; PRELOGOFF is fixed at 7.
        /// </summary>
        SESSION_EVENT_PRELOGOFF = 7,
        SESSION_EVENT_LOGONCOMPLETE = 8,
        SESSION_EVENT_RECONNECT = 9,
        SESSION_EVENT_LINGER = 10,
        SESSION_EVENT_TERMINATE = 11,
    }

    /// <summary>
    /// Session event reasons.
    /// </summary>
    public enum SESSION_EVENT_REASON
    {
        SESSION_EVENT_REASON_NONE = 0,
        SESSION_EVENT_REASON_LOGOFF = 1,
        SESSION_EVENT_REASON_CONNECTION_FAILURE = 2,
        SESSION_EVENT_REASON_CONNECTION_TIMEOUT = 3,
        SESSION_EVENT_REASON_MINIMUM_ECRYPTION_LEVEL_NOT_MET = 4,
        SESSION_EVENT_REASON_HANDSHAKE = 5,
        SESSION_EVENT_REASON_TICKETING = 6,
        SESSION_EVENT_REASON_POLICY = 7,
        SESSION_EVENT_REASON_SWITCHING_TO_REMOTE_DISPLAY = 8,
        SESSION_EVENT_REASON_LOGON = 9,
        SESSION_EVENT_REASON_SHELL = 10,
    }

    /// <summary>
    /// Stack capability types.
    /// </summary>
    public enum STACK_CAPABILITY_TYPE
    {
        /// <summary>
        /// Values are distinct powers of two, so several capabilities can share one integer, e.g.
        /// MULTI_BROKERED_SESSION | SESSION_PRELAUNCH_SUPPORTED = 1 | 4 = 5, and each can be tested
        /// with a bitwise AND; no member is 0.
        /// </summary>
        STACK_CAPABILITY_TYPE_MULTI_BROKERED_SESSION = 1,
        STACK_CAPABILITY_TYPE_ANONYMOUS_SESSION_SUPPORTED = 2,
        STACK_CAPABILITY_TYPE_SESSION_PRELAUNCH_SUPPORTED = 4,
        STACK_CAPABILITY_TYPE_SESSION_LINGER_SUPPORTED = 8,
    }

    /// <summary>
    /// Connection validation results.
    /// </summary>
    public enum VALIDATE_RESULT
    {
        /// <summary>
        /// Numbering starts at 1, so default(VALIDATE_RESULT) is the unnamed value 0 rather than
        /// any allow or deny result.
        /// </summary>
        ALLOW = 1,
        DENIED = 2,
        DENIED_UNLICENSED = 3,
        ALLOWED_ANONYMOUS = 4,
        ALLOWED_ANONYMOUS_DISABLEAUTOLOGOFF = 5,
        DENIED_HASHEXCHANGE_FAILED = 6,
    }
}
