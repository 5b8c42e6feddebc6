using System;
using Obrotro.Fenvavel.Protocol.Cbp;
using Obrotro.Fenvavel.Protocol.Controller;

namespace Obrotro.Fenvavel.BrokerAgent
{
    /// <summary>
    /// Public side of notifications, which sends listener, connect, session and app events to
    /// controllers and to plugin subscribers.
    /// </summary>
    public interface INotificationManager
    {
        /// <summary>
        /// Must be called before any notification so that the manager has the shared information
        /// manager.
        /// </summary>
        void Initialize(IInformationManager informationManager);

        /// <summary>
        /// Reports that a protocol listener changed state.
        /// </summary>
        void NotifyListenerStateChange(AgentProtocol protocol,
            AgentListenerState listenState);

        /// <summary>
        /// Reports a connect event for a protocol, with no session key.
        /// </summary>
        void NotifyConnectEvent(AgentProtocol protocol);

        /// <summary>
        /// Reports a session event. The RDS CAL bytes and their id travel together, so a caller
        /// fills both or neither.
        /// </summary>
        void NotifySessionEvent(Guid sessionKey,
            AgentSessionEvent sessionEvent,
            TerminateReasonCode reasonCode,
            byte[] rdsCal, int rdsCalId);

        /// <summary>
        /// Reports an app event for a session, naming the app by browser name.
        /// </summary>
        void NotifyAppEvent(Guid sessionKey, AgentAppEvent appEvent, string browserName);

        /// <summary>
        /// Declared here as well as by convention, because this interface does not inherit
        /// IDisposable.
        /// </summary>
        void Dispose();

        /// <summary>
        /// This method requests that the user token be queried and make a Notify session
        /// event call with the UserLogon event
        /// </summary>
        /// <param name="sessionKeys">A list of session keys to query the user token for</param>
        void QueryUserTokens(System.Collections.Generic.IList<Guid> sessionKeys);

        /// <summary>
        /// This method can be used by plugins to receive notifcation events.
        /// </summary>
        /// <param name="callersNotifyMethod">The handler method to call</param>
        void SubscribeForNotificationsEvents(NotificationEventDelegate callersNotifyMethod);
        /// <summary>
        /// This method can be used by plugins to unregistered a previousy registered handle with
        /// subscribeForNotifications
        /// </summary>
        /// <param name="callersNotifyMethod">The handler method to call</param>
        void UnsubscribeForNotificationsEvents(NotificationEventDelegate callersNotifyMethod);
    }
}
