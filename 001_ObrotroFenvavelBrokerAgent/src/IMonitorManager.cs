using System;
using System.Collections.Generic;
using Obrotro.Fenvavel.Protocol.Constants;

namespace Obrotro.Fenvavel.BrokerAgent
{
    /// <summary>
    /// Records session, prepare, validate and app state transitions for monitoring, and keeps
    /// message queue counters. Disposable, so the owner releases it when the agent stops.
    /// </summary>
    public interface IMonitorManager : IDisposable
    {
        /// <summary>
        /// Records a session state change. Both additionalInfo and additionalObject are untyped
        /// extras that go with the entry.
        /// </summary>
        void AddSessionStateEntry(Guid sessionKey,
            AgentsState sessionState,
            TerminateReasonCode reasonCode,
            string userSid,
            string brokeredUserName,
            string additionalInfo,
            object additionalObject);

        /// <summary>
        /// Records the outcome of a prepare step. The trailing optional parameters default to an
        /// empty tenant Guid, no anonymous id and no session data, so older callers compile
        /// unchanged.
        /// </summary>
        void AddPrepareSessionStateEntry(Guid sessionKey,
            string brokeredUserName,
            string domain,
            string launchToken,
            bool isReconnect,
            string connectionMode,
            bool isAnonymous,
            AgentPrepareResult prepareResult,
            Guid tenantId = default(Guid),
            string anonymousUserId = null,
            IEnumerable<KeyValuePair<string, string>> sessionData = null);

        /// <summary>
        /// Records the result of a ticket validation. The isReconnect flag keeps reconnect
        /// validations apart from first launches.
        /// </summary>
        void AddValidateConnectionStateEntry(Guid sessionKey,
            string brokeredUserName,
            string domain,
            ValidateTicketExchangeResult isValidated,
            bool isReconnect);

        /// <summary>
        /// Records an app start or stop in a session. It takes the browser name and resource type
        /// so each app in a session can be told apart.
        /// </summary>
        void AddAppNotificationStateEntry(Guid sessionKey, AgentAppEvent sessionEvent, string browserName, CbpResourceType appType);

        /// <summary>
        /// Records a connect event at protocol level, with no session key.
        /// </summary>
        void AddConnectNotificationStateEntry(AgentProtocol protocol);

        /// <summary>
        /// The asynchronous and synchronous queues keep separate counters, so each call must name
        /// the right queue and the direction of the payload.
        /// </summary>
        void UpdateAsynchronousMessageQueueCounters(long payloadSize, MessageDirection messageDirection);
        void UpdateSynchronousMessageQueueCounters(long payloadSize, MessageDirection messageDirection);

        /// <param name="sessionKey">session key</param>
        TenantAnonymousIds QuerySessionTentantAnonymousUserIds(Guid sessionKey);

        /// <summary>
        /// Get data of a session from monitor manager
        /// </summary>
        /// <param name="sessionKey">invokes agent's query session parameters method</param>
        /// <param name="sessionDataKey"> session data dictionary key</param>
        /// <param name="requestJson">sessionUserData, in case where data is fetched from PrepareEntry of sessionStateData</param>
        /// <returns>string conatining the data required of the input sessionData key or empty string if not found</returns>
        string QuerySessionData(Guid sessionKey, String sessionDataKey, string requestJson);
    }
}
