/*
 * Implements the agent's event log, event group, throttling and time-based suppression interfaces
 * for Linux with bodies that do no work. LinuxNTEventLog and LinuxEventLogManager drop every
 * message they are given, and the manager answers every Has and Remove query with true, so callers
 * never see a missing group. LinuxThrottlingBehaviourFactory returns null from every overload, and
 * those nulls can be passed straight back into AddEventGroup, which ignores them.
 * LinuxTimeBasedSuppressConfigFactory is the one piece that keeps data: it wraps its three
 * arguments in a LinuxTimeBasedSuppressConfig that simply stores them. No type here holds shared
 * state, so calls may come in any order.
 */
namespace Obrotro.Fenvavel.BrokerAgent.EventLogManagement
{
    /// <summary>
    /// agentEventLog placeholder implementation for linux
    /// </summary>
    public class LinuxNTEventLog : IAgentNTEventLog
    {
        /// <summary>
        /// The id and args are discarded without being formatted, so a mismatched argument list
        /// never raises here; LogWarning and LogInfo behave the same way.
        /// </summary>
        public void LogError(System.Enum id, params object[] args)
        {
        }

        public void LogWarning(System.Enum id, params object[] args)
        {
        }

        public void LogInfo(System.Enum id, params object[] args)
        {
        }

        /// <summary>
        /// Registering a source has no effect, and logging behaves the same whether or not this is
        /// called first.
        /// </summary>
        public void RegisterEventSource(string eventLogSource)
        {
        }
    }

    /// <summary>
    /// LinuxEventLogManager will serve as a placeholder for EventLog for the Common and Linux version for BrokerAgent and VdaInstaller.
    /// 
    /// The actual implementation doesn't really matter since this try to replace EventLog API in advanaveAgent/common which is ObrotroEventLogManager
    /// and ObrotroEventLogManager isn't available in advanceAgent/linux.
    /// </summary>
    public class LinuxEventLogManager : IAgentEventLogManager
    {
        /// <summary>
        /// The throttling behaviours are not inspected, so the nulls produced by
        /// LinuxThrottlingBehaviourFactory are accepted like any other value.
        /// </summary>
        public void AddEventGroup(string groupId, params object[] throttlingBehaviours)
        {
        }

        /// <summary>
        /// Returns true for any id, including one never added or already removed, because no groups
        /// are tracked.
        /// </summary>
        public bool HasEventGroup(string groupId)
        {
            return true;
        }

        /// <summary>
        /// Reports success even when there was nothing to remove.
        /// </summary>
        public bool RemoveEventGroup(string groupId)
        {
            return true;
        }

        /// <summary>
        /// The handler is never stored or invoked, so no group is created for any prefix.
        /// </summary>
        public void AddDynamicEventGroup(string groupPrefix, CreateEventLogGroupHandler createEventLogGroupHandler)
        {
        }

        public bool HasDynamicEventGroup(string groupPrefix)
        {
            return true;
        }

        /// <summary>
        /// Every DetectedInfo, DetectedWarning and DetectedError overload discards its arguments,
        /// whatever number of group ids it takes.
        /// </summary>
        public void DetectedInfo(string groupId, System.Enum eventId, params object[] args)
        {
        }

        public void DetectedInfo(string groupId1, string groupId2, System.Enum eventId, params object[] args)
        {
        }

        public void DetectedInfo(string groupId1, string groupId2, string groupId3, System.Enum eventId, params object[] args)
        {
        }

        public void DetectedInfo(string groupId1, string groupId2, string groupId3, string groupId4, System.Enum eventId, params object[] args)
        {
        }

        public void DetectedWarning(string groupId, System.Enum eventId, params object[] args)
        {
        }

        public void DetectedWarning(string groupId1, string groupId2, System.Enum eventId, params object[] args)
        {
        }

        public void DetectedWarning(string groupId1, string groupId2, string groupId3, System.Enum eventId, params object[] args)
        {
        }

        public void DetectedError(string groupId, System.Enum eventId, params object[] args)
        {
        }

        public void DetectedError(string groupId1, string groupId2, System.Enum eventId, params object[] args)
        {
        }

        public void DetectedError(string groupId1, string groupId2, string groupId3, System.Enum eventId, params object[] args)
        {
        }

        #region IDisposable Members
        /// <summary>
        /// Holds no resources, so Dispose is empty and may be called any number of times.
        /// </summary>
        public void Dispose() { }
        #endregion
    }

    public class LinuxThrottlingBehaviourFactory : IAgentThrottlingBehaviourFactory
    {
        /// <summary>
        /// Every factory method returns null rather than a behaviour object, whatever its
        /// arguments.
        /// </summary>
        public object CreateSuppressEventGroupAfterNOccurrence()
        {
            return null;
        }

        public object CreateSuppressEventGroupAfterNOccurrence(int n, System.TimeSpan throttleThresholdPeriod, System.Enum throttleThresholdReachedMessage, System.TimeSpan idleResetPeriod, System.Enum idleResetMessage)
        {
            return null;
        }

        public object CreateSuppressEventGroupAfterNOccurrence(int n, System.TimeSpan throttleThresholdPeriod, System.Enum throttleThresholdReachedMessage, object[] throttlingMessageArgs, System.TimeSpan idleResetPeriod)
        {
            return null;
        }

        public object CreateSuppressEventGroupAfterNOccurrence(int n, System.TimeSpan throttleThresholdPeriod, System.Enum throttleThresholdReachedMessage, object[] throttlingMessageArgs, System.TimeSpan idleResetPeriod, System.Enum idleResetMessage, object[] idleResetMessageArgs)
        {
            return null;
        }

        public object CreateSuppressInfoMessagesUntilProblemsOccurs()
        {
            return null;
        }

        public object CreateSuppressAllMessages()
        {
            return null;
        }

        public object CreateSuppressRepeatedMessages()
        {
            return null;
        }

        public object CreateSuppressRepeatedInfoMessages()
        {
            return null;
        }

        public object CreateSuppressRepeatedInfoMessages(AgentEventComparisonCriteria criteria)
        {
            return null;
        }

        public object CreateSuppressRepeatedMessages(AgentEventComparisonCriteria criteria)
        {
            return null;
        }

        public object CreateSuppressRepeatedMessages(AgentEventComparisonCriteria criteria, System.Enum suppressEventId, AgentSuppressEventArg suppressEventArg)
        {
            return null;
        }
    }

    /// <summary>
    /// Plain holder for three suppression settings; values are stored as given with no range
    /// checks, so a negative count or a zero duration is kept unchanged.
    /// </summary>
    public class LinuxTimeBasedSuppressConfig : IAgentTimeBasedSuppressConfig
    {
        private int m_SuppressThresholdCount;
        public int SuppressThresholdCount
        {
            get { return m_SuppressThresholdCount; }
            set { m_SuppressThresholdCount = value; }
        }

        private System.TimeSpan m_ThresholdWindowDuration;
        public System.TimeSpan ThresholdWindowDuration
        {
            get { return m_ThresholdWindowDuration; }
            set { m_ThresholdWindowDuration = value; }
        }

        private System.TimeSpan m_RemoveSuppressQuietDuration;
        public System.TimeSpan RemoveSuppressQuietDuration
        {
            get { return m_RemoveSuppressQuietDuration; }
            set { m_RemoveSuppressQuietDuration = value; }
        }

        public LinuxTimeBasedSuppressConfig(int thresholdCount, System.TimeSpan thresholdWindow,
                                    System.TimeSpan quietDuration)
        {
            m_SuppressThresholdCount = thresholdCount;
            m_ThresholdWindowDuration = thresholdWindow;
            m_RemoveSuppressQuietDuration = quietDuration;
        }
    }

    public class LinuxTimeBasedSuppressConfigFactory : IAgentTimeBasedSuppressConfigFactory
    {
        /// <summary>
        /// Each call builds a new config, so changing one returned object never affects another.
        /// </summary>
        public IAgentTimeBasedSuppressConfig CreateTimeBasedSuppressConfig(int thresholdCount, System.TimeSpan thresholdWindow, System.TimeSpan quietDuration)
        {
            return new LinuxTimeBasedSuppressConfig(thresholdCount, thresholdWindow, quietDuration);
        }
    }
}
