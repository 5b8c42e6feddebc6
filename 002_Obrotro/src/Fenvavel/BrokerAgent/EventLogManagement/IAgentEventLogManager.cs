using System;

namespace Obrotro.Fenvavel.BrokerAgent.EventLogManagement
{
    public interface IAgentEventLogManager : IDisposable
    {
        /// <summary>
        /// throttlingBehaviours are untyped. IAgentThrottlingBehaviourFactory returns object from
        /// every method, which fits this parameter.
        /// </summary>
        void AddEventGroup(string groupId, params object[] throttlingBehaviours);
        bool HasEventGroup(string groupId);
        bool RemoveEventGroup(string groupId);
        void AddDynamicEventGroup(string groupPrefix, CreateEventLogGroupHandler createEventLogGroupHandler);
        bool HasDynamicEventGroup(string groupPrefix);

        void DetectedInfo(string groupId, System.Enum eventId, params object[] args);
        /// <summary>
        /// Info has overloads for one to four group ids. Warning and Error stop at three, so a
        /// four-group warning or error has no overload.
        /// </summary>
        void DetectedInfo(string groupId1, string groupId2, System.Enum eventId, params object[] args);
        void DetectedInfo(string groupId1, string groupId2, string groupId3, System.Enum eventId, params object[] args);
        void DetectedInfo(string groupId1, string groupId2, string groupId3, string groupId4, System.Enum eventId, params object[] args);

        void DetectedWarning(string groupId, System.Enum eventId, params object[] args);
        void DetectedWarning(string groupId1, string groupId2, System.Enum eventId, params object[] args);
        void DetectedWarning(string groupId1, string groupId2, string groupId3, System.Enum eventId, params object[] args);

        void DetectedError(string groupId, System.Enum eventId, params object[] args);
        void DetectedError(string groupId1, string groupId2, System.Enum eventId, params object[] args);
        void DetectedError(string groupId1, string groupId2, string groupId3, System.Enum eventId, params object[] args);
    }
}
