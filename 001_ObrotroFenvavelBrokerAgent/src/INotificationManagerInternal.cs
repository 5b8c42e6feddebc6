using System;
using System.Collections.Generic;
using Obrotro.Fenvavel.Protocol.Cbp;

namespace Obrotro.Fenvavel.BrokerAgent
{
    /// <summary>
    /// This interface should is for internal S3 specific notification information. This interface
    /// will be replaced by an external interface when the define interface is defined for
    /// the external (partner) notification manager. 
    /// </summary>
    public interface INotificationManagerInternal
    {
        /// <summary>
        /// Notification manager
        /// </summary>
        /// <param name="protocol">Protocol of the listener notification</param>
        /// <param name="listenState">current listener state</param>
        void NotifyListenerStateChange(AgentProtocol protocol,
            AgentListenerState listenState);

        /// <summary>
        /// Notification manager protocol layers raise an event notifying a connection event
        /// </summary>
        /// <param name="protocol"></param>
        void NotifyConnectEvent(AgentProtocol protocol);

        /// <summary>
        /// Notification manager protocol layers raise an event notifying a session state event
        /// </summary>
        /// <param name="sessionEntry">Data structure to carry the notified information</param>
        void NotifySessionEvent(NotifySessionEntry sessionEntry);

        /// <summary>
        /// Notification manager protocol layers raise an event notifying an app event
        /// </summary>
        /// <param name="appEntry">Data structure to carry the notified information</param>
        void NotifyAppEvent(NotifyAppEntry appEntry);

        /// <summary>
        /// Notify the notification manager with a query user token response
        /// (default is bad token)
        /// </summary>
        /// <param name="sessionKey"></param>
        /// <param name="userToken"></param>
        void NotifyUserToken(Guid sessionKey, IntPtr userToken, bool logonComplete, string UserSID);

        /// <summary>
        /// Opens the notification channel with no explicit credentials.
        /// </summary>
        void OpenChannel();

        /// <summary>
        /// Opens the notification channel using the given user token.
        /// </summary>
        void OpenChannel(IntPtr userToken);

        /// <summary>
        /// Opens the notification channel with a ticket cache and a numeric Uid, in place of a
        /// Windows token.
        /// </summary>
        void OpenChannel(string TicketCache, int Uid);

        /// <summary>
        /// Closes the channel opened by any of the OpenChannel overloads.
        /// </summary>
        void CloseChannel();

        /// <summary>
        /// Tells the notification manager about a registration event, the brokering mode and the
        /// sink services it should send notifications to.
        /// </summary>
        void NotificationManagerRegistration(RegistrationEvent registrationEvent,
            SessionBrokeringMode sessionBrokeringMode,
            IList<ServiceReference> sinkServices);
    }
}
