namespace Obrotro.Monitor.Common.Extensions
{
    /// <summary>
    /// Enum Constants for Running Application Types.
    /// Need to map to DS Equivalents in BrokerPlatform\BrokerCore\Ahi\HostingProtocol.hpp
    /// </summary>
    public enum RunningApplicationType
    {
        /// <summary>
        /// Running app type is Local
        /// </summary>
        Local = 1,

        /// <summary>
        /// Running app type is Hosted
        /// </summary>
        Hosted = 2,

        /// <summary>
        /// Running app type is MicrosoftAppV
        /// </summary>
        AppV = 3
    }

    /// <summary>
    /// Neutral representation of session state.
    /// </summary>
    public enum SessionState : int
    {
        #region DesktopStates
        /// <summary>
        /// Session is active i.e in use.
        /// </summary>
        Active = 0,

        /// <summary>
        /// Session is connected i.e connected but not active.
        /// </summary>
        Connected = 1,

        /// <summary>
        /// Session is disconnected i.e no connection to host.
        /// </summary>
        Disconnected = 2,

        #endregion

        #region DesktopExtendedStates
        /// <summary>
        /// Session is non-brokered.
        /// </summary>
        NonBrokeredSession = 3,
        #endregion

        #region DesktopInternalStates
        /// <summary>
        /// Session is terminated.
        /// </summary>
        Terminated = 4,

        /// <summary>
        /// Session is preparing i.e session is starting
        /// </summary>
        PreparingSession = 5,

        /// <summary>
        /// Session is reconnecting.
        /// </summary>
        Reconnecting = 6,

        /// <summary>
        /// Session is pending.
        /// </summary>
        Pending = 7,

        /// <summary>
        /// State is unknown.
        /// </summary>
        Unknown = 8,

        /// <summary>
        /// Other session state.
        /// </summary>
        Other = 9
        #endregion
    }

    /// <summary>
    /// Indicates whether the machine in a multiple or single-session OS.
    /// Values mirrored with Machine.SessionSupport.
    /// </summary>
    public enum SessionSupport : int
    {
        /// <summary>
        /// Session support is unknown.
        /// </summary>
        Unknown = 0,

        /// <summary>
        /// Session support for single session os.
        /// </summary>
        SingleSession = 1,

        /// <summary>
        /// Session support for multiple session os.
        /// </summary>
        MultiSession = 2
    }

    /// <summary>
    /// Neutral representation of session control failure reason.
    /// </summary>
    public enum SessionControlActionFailureReason
    {
        /// <summary>
        /// Explicit values keep stored numbers stable if the members are renamed or moved.
        /// </summary>
        Reason1 = 0,
        Reason2 = 1
    }

    /// <summary>
    /// Neutral representation of session control operations.
    /// </summary>
    public enum SessionControlOperation
    {
        /// <summary>
        /// Explicit values keep stored numbers stable.
        /// </summary>
        LogOff = 0,

        Disconnect = 1
    }

    /// <summary>
    /// The values follow declaration order, so adding a member anywhere but the end renumbers later
    /// ones and breaks stored integers.
    /// </summary>
    public enum FieldComparisonType
    {
        IsNull,

        TextStartsWith, TextIs, TextContains, TextEndsWith,

        TimeRangeWithin, TimeRangeNotWithin, TimeGreaterThan, TimeLesserThan, TimeLesserThanOrEqualTo, TimeGreaterThanOrEqualTo, TimeEqualTo,

        NumberLessThan, NumberLessThanOrEqual, NumberEqual, NumberGreaterThanOrEqual, NumberGreaterThan,

        BooleanIs,

        EnumIs, EnumIsNot,

        StringListContains, StringListIs,
        StringListIsEmpty,
        StringListStartsWith,
        StringListEndsWith,

        EnumListIs, EnumListIsNotEmpty, EnumListIsEmpty,

        GuidIs
    }

    /// <summary>
    /// This enum specifies the set of columns/fields on which filter must be applied.
    /// </summary>
    public enum ApplicationInstanceField
    {
        /// <summary>
        /// The values follow declaration order, so new fields must go at the end to keep stored
        /// values stable.
        /// </summary>
        ApplicationName,
        PublishedName,
        ApplicationType,
        ApplicationState,
        ApplicationStartDate,
        ApplicationEndDate,
        Anonymous,
        SessionState,
        SessionLifecycleState,
        SessionType,
        SessionIdleTime,
        ClientName,
        ClientAddress,
        ClientVersion,
        Protocol,
        AssociatedUserName,
        AssociatedUserUpn,
        AssociatedUserFullName,
        MachineName,
        DnsName,
        IPAddress,
        AgentVersion,
        OSType,
        DeliveryGroupName,
        SessionSupport
    }


    /// <summary>
    /// Specifics the allowed time ranges for a filter.
    /// </summary>
    public enum TimeRange
    {
        /// <summary>
        /// The order sets the numbers, so new ranges belong at the end.
        /// </summary>
        LastMinute,
        Last5Minutes,
        Last30Minutes,
        LastHour,
        Last12Hours,
        Last24Hours,
        Today,
        Yesterday,
        LastWeek,
        LastMonth
    }
}
