namespace Obrotro.Fenvavel.BrokerAgent.EventLogManagement
{
    public interface IAgentThrottlingBehaviourFactory
    {
        /// <summary>
        /// Every method returns object, the same untyped form that AddEventGroup takes for
        /// throttlingBehaviours.
        /// </summary>
        object CreateSuppressEventGroupAfterNOccurrence();
        object CreateSuppressEventGroupAfterNOccurrence(int n, System.TimeSpan throttleThresholdPeriod, System.Enum throttleThresholdReachedMessage, System.TimeSpan idleResetPeriod, System.Enum idleResetMessage);
        /// <summary>
        /// The overloads differ in their idle-reset handling. The first takes an idle-reset message
        /// without arguments, this one takes none, and the next takes one with its own argument
        /// array.
        /// </summary>
        object CreateSuppressEventGroupAfterNOccurrence(int n, System.TimeSpan throttleThresholdPeriod, System.Enum throttleThresholdReachedMessage, object[] throttlingMessageArgs, System.TimeSpan idleResetPeriod);
        object CreateSuppressEventGroupAfterNOccurrence(int n, System.TimeSpan throttleThresholdPeriod, System.Enum throttleThresholdReachedMessage, object[] throttlingMessageArgs, System.TimeSpan idleResetPeriod, System.Enum idleResetMessage, object[] idleResetMessageArgs);
        object CreateSuppressInfoMessagesUntilProblemsOccurs();
        object CreateSuppressAllMessages();
        object CreateSuppressRepeatedMessages();
        object CreateSuppressRepeatedInfoMessages();
        object CreateSuppressRepeatedInfoMessages(AgentEventComparisonCriteria criteria);
        object CreateSuppressRepeatedMessages(AgentEventComparisonCriteria criteria);
        object CreateSuppressRepeatedMessages(AgentEventComparisonCriteria criteria, System.Enum suppressEventId, AgentSuppressEventArg suppressEventArg);
    }
}
