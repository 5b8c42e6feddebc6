/*
 * Callers are decoupled from the controller. Each Notify method packs its arguments, plus any
 * session details looked up at once, into an entry and queues it. One background thread drains the
 * queue in arrival order. For each entry the worker first calls the plugin subscribers; then, if
 * the agent is hard-registered, it opens a channel, sends through the current protocol object and
 * closes the channel. Registration events, received through the handler subscribed in Initialize,
 * choose that protocol object and the registered flag. m_Lock guards the queue, subscribers and
 * registration state, while the sends run outside it.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Obrotro.Fenvavel.Protocol.Cbp;

namespace Obrotro.Fenvavel.BrokerAgent
{
    /// <summary>
    /// Queues listener, connect, session, app and user events from the stack and sends them, in
    /// order, on a worker thread through the protocol class of the registered CBP version
    /// (NotificationServiceClassCBPV1 or CBPV1_5). Plugin subscribers get every event whether or
    /// not the agent is registered; the controller only while registered.
    /// </summary>
    public sealed class NotificationManager : INotificationManager, IDisposable
    {
        private readonly object m_Lock = new object();
        private readonly Queue<KeyValuePair<NotificationType, INotifyEventEntry>> m_Queue = new Queue<KeyValuePair<NotificationType, INotifyEventEntry>>();
        /// <summary>
        /// This event tells the worker that entries or a stop request are waiting. An
        /// AutoResetEvent folds several Sets into one wake-up, which is why the worker drains the
        /// whole queue each time it wakes.
        /// </summary>
        private readonly AutoResetEvent m_QueueEvent = new AutoResetEvent(false);
        private IInformationManager m_InformationManager;
        private NotificationEventDelegate m_Subscribers;
        private INotificationManagerInternal m_Internal;
        private CbpVersion m_CbpVersion = CbpVersion.UnInitialized;
        /// <summary>
        /// Set true only by a hard registration. While it is false, controller sends are dropped,
        /// but subscribers still get every entry.
        /// </summary>
        private bool m_Registered;
        private Thread m_Thread;
        /// <summary>
        /// Volatile because the worker reads it without m_Lock.
        /// </summary>
        private volatile bool m_Stop;
        private bool m_Disposed;

        public NotificationManager()
        {
        }

        public void Initialize(IInformationManager informationManager)
        {
            Log.BrokerAgent.TraceEntry("NotificationManager.Initialize");
            if (informationManager == null) throw new ArgumentNullException("informationManager");
            m_InformationManager = informationManager;
            if (m_InformationManager.RegistrationManager != null)
            {
                m_InformationManager.RegistrationManager.SubscribeForRegistrationNotifications(RegistrationEventHandler);
            }
            lock (m_Lock)
            {
                // The null check under the lock keeps a repeated Initialize from starting a second
                // worker. The background flag lets the process exit without waiting for the
                // worker.
                if (m_Thread == null)
                {
                    m_Thread = new Thread(NotificationThread) { Name = "Notification Manager Thread", IsBackground = true };
                    m_Thread.Start();
                }
            }
            Log.BrokerAgent.TraceExit("NotificationManager.Initialize");
        }

        #region Registration

        /// <summary>
        /// Hard and soft registration pick the protocol class of the negotiated version (a new one
        /// when the version changes); any other event stops sends to the controller.
        /// </summary>
        private void RegistrationEventHandler(RegistrationEvent registrationEvent, SessionBrokeringMode sessionMode, CbpVersion cbpVersion, IList<ServiceReference> brokerServices, int registrationId)
        {
            lock (m_Lock)
            {
                // Only hard registration sets m_Registered below. Soft registration still creates
                // or keeps the protocol object and forwards the event, but controller sends stay
                // off until a hard registration arrives.
                bool registered = registrationEvent == RegistrationEvent.RegisteredHard || registrationEvent == RegistrationEvent.RegisteredSoft;
                if (registered && (m_Internal == null || m_CbpVersion != cbpVersion))
                {
                    // CBPv1 gets the v1 class, and any other version gets the v1.5 class. Example:
                    // a hard registration at CBPv1 followed by one at another version replaces the
                    // v1 object, while a repeat at the same version keeps it.
                    m_Internal = cbpVersion == CbpVersion.CBPv1
                        ? (INotificationManagerInternal)new NotificationServiceClassCBPV1(SinkServices(cbpVersion, brokerServices), m_InformationManager)
                        : new NotificationServiceClassCBPV1_5(SinkServices(cbpVersion, brokerServices), m_InformationManager);
                    m_CbpVersion = cbpVersion;
                }
                if (m_Internal != null)
                {
                    // Every registration event, deregistration included, is passed to an existing
                    // protocol object, along with the sink services chosen for this event's
                    // version.
                    m_Internal.NotificationManagerRegistration(registrationEvent, sessionMode, SinkServices(cbpVersion, brokerServices));
                }
                m_Registered = registrationEvent == RegistrationEvent.RegisteredHard;
            }
            if (m_Registered)
            {
                // Wakes the worker so entries still queued now go out. Entries the worker already
                // handled while unregistered were dropped, not kept.
                m_QueueEvent.Set();
            }
        }

        /// <summary>
        /// CBP v1 controllers name their sink in the first query; later versions use the broker
        /// services of the registration.
        /// </summary>
        private IList<ServiceReference> SinkServices(CbpVersion cbpVersion, IList<ServiceReference> brokerServices)
        {
            // Example: at CBPv1, when sink services are already recorded on the information
            // manager, those are used and brokerServices is ignored. At any other version, or when
            // none are recorded, brokerServices is returned as given.
            if (cbpVersion == CbpVersion.CBPv1 && m_InformationManager.NotificationManagerWcfServices != null)
            {
                return m_InformationManager.NotificationManagerWcfServices;
            }
            return brokerServices;
        }

        #endregion

        #region INotificationManager

        public void NotifyListenerStateChange(AgentProtocol protocol, AgentListenerState listenState)
        {
            Enqueue(NotificationType.NotifyListen, new NotifyListenEntry { Protocol = protocol, ListenState = listenState });
        }

        public void NotifyConnectEvent(AgentProtocol protocol)
        {
            Enqueue(NotificationType.NotifyConnection, new NotifyConnectEntry { Protocol = protocol });
        }

        public void NotifySessionEvent(Guid sessionKey, AgentSessionEvent sessionEvent, TerminateReasonCode reasonCode, byte[] rdsCal, int rdsCalId)
        {
            var entry = new NotifySessionEntry
            {
                SessionKey = sessionKey,
                SessionEvent = sessionEvent,
                ReasonCode = reasonCode,
                RdsCal = rdsCal,
                RdsCalId = rdsCalId,
                LogonComplete = sessionEvent == AgentSessionEvent.LogonComplete
            };
            // Session details are read now, on the caller's thread, so the entry carries the state
            // at the time of the event. Terminate and Logoff skip the lookup, and a failed lookup
            // leaves ThisSessionsData unset.
            AgentSessionData sessionData;
            if (m_InformationManager != null && m_InformationManager.SessionParameterQuery != null &&
                sessionEvent != AgentSessionEvent.Terminate && sessionEvent != AgentSessionEvent.Logoff &&
                m_InformationManager.SessionParameterQuery.QuerySessionParameterDetails(sessionKey, out sessionData))
            {
                entry.ThisSessionsData = sessionData;
            }
            Enqueue(NotificationType.NotifySession, entry);
        }

        public void NotifyAppEvent(Guid sessionKey, AgentAppEvent appEvent, string browserName)
        {
            var entry = new NotifyAppEntry { SessionKey = sessionKey, AppEvent = appEvent, BrowserName = browserName };
            // Session details and per-application counts are captured at enqueue time, and a
            // failed lookup leaves its field unset. Without a session query, the entry carries
            // only the key, event and browser.
            if (m_InformationManager != null && m_InformationManager.SessionParameterQuery != null)
            {
                AgentSessionData sessionData;
                if (m_InformationManager.SessionParameterQuery.QuerySessionParameterDetails(sessionKey, out sessionData))
                {
                    entry.ThisSessionsData = sessionData;
                }
                Dictionary<string, AppCount> appInfo;
                if (m_InformationManager.SessionParameterQuery.QuerySessionAppInfo(sessionKey, out appInfo))
                {
                    entry.SessionApplications = appInfo;
                }
            }
            Enqueue(NotificationType.NotifyApp, entry);
        }

        /// <summary>
        /// Looks up the user of each session on the stack and queues a user notification for it,
        /// marked as a registration-only notification.
        /// </summary>
        public void QueryUserTokens(IList<Guid> sessionKeys)
        {
            if (sessionKeys == null || m_InformationManager == null || m_InformationManager.StackManager == null)
            {
                return;
            }
            foreach (Guid sessionKey in sessionKeys)
            {
                try
                {
                    UserInfo userInfo = m_InformationManager.StackManager.QuerySingleUserInfo(sessionKey);
                    // When there is no user info, TicketCacheEnv is empty and UserId is -1. The
                    // empty ticket cache makes SendToController use the default channel.
                    var entry = new NotifyUserEntry
                    {
                        SessionKey = sessionKey,
                        RegistrationUserNotification = true,
                        UserNotifyLogonComplete = m_InformationManager.RegistrationManager != null && m_InformationManager.RegistrationManager.UserNotifyLogonComplete,
                        UserSid = userInfo != null ? userInfo.SID : null,
                        TicketCacheEnv = userInfo != null ? userInfo.TicketCacheEnv ?? string.Empty : string.Empty,
                        UserId = userInfo != null ? userInfo.UID : -1
                    };
                    // When the stack gave no SID, the session query is asked for one. If that also
                    // fails, the entry goes out with a null or empty SID.
                    if (string.IsNullOrEmpty(entry.UserSid))
                    {
                        string userSid;
                        if (m_InformationManager.SessionParameterQuery != null && m_InformationManager.SessionParameterQuery.QuerySessionUserSid(sessionKey, out userSid))
                        {
                            entry.UserSid = userSid;
                        }
                    }
                    Enqueue(NotificationType.NotifyUserRegistration, entry);
                }
                catch (Exception ex)
                {
                    Log.BrokerAgent.TraceError("NotificationManager.QueryUserTokens: session {0}: {1}", sessionKey, ex);
                }
            }
        }

        public void SubscribeForNotificationsEvents(NotificationEventDelegate callersNotifyMethod)
        {
            lock (m_Lock)
            {
                // Combining delegates builds a new instance, so the snapshot taken in
                // RaiseToSubscribers stays unchanged while others subscribe or unsubscribe.
                m_Subscribers += callersNotifyMethod;
            }
        }

        public void UnsubscribeForNotificationsEvents(NotificationEventDelegate callersNotifyMethod)
        {
            lock (m_Lock)
            {
                m_Subscribers -= callersNotifyMethod;
            }
        }

        #endregion

        #region Queue and sending

        private void Enqueue(NotificationType notificationType, INotifyEventEntry entry)
        {
            lock (m_Lock)
            {
                m_Queue.Enqueue(new KeyValuePair<NotificationType, INotifyEventEntry>(notificationType, entry));
            }
            m_QueueEvent.Set();
        }

        private void NotificationThread()
        {
            while (!m_Stop)
            {
                m_QueueEvent.WaitOne();
                // This inner loop drains until the queue is empty or a stop is requested. Entries
                // still queued at stop are neither raised nor sent.
                while (!m_Stop)
                {
                    KeyValuePair<NotificationType, INotifyEventEntry> item;
                    lock (m_Lock)
                    {
                        if (m_Queue.Count == 0)
                        {
                            break;
                        }
                        // Only the dequeue is locked. Subscriber calls and network sends run
                        // outside the lock, so callers can keep queuing while a send is slow.
                        item = m_Queue.Dequeue();
                    }
                    RaiseToSubscribers(item.Key, item.Value);
                    SendToController(item.Key, item.Value);
                }
            }
        }

        private void RaiseToSubscribers(NotificationType notificationType, INotifyEventEntry entry)
        {
            NotificationEventDelegate subscribers;
            lock (m_Lock)
            {
                subscribers = m_Subscribers;
            }
            if (subscribers == null)
            {
                return;
            }
            // Each subscriber runs in its own try, so one that throws neither skips the later ones
            // nor ends the worker thread.
            foreach (NotificationEventDelegate subscriber in subscribers.GetInvocationList())
            {
                try
                {
                    subscriber(notificationType, entry);
                }
                catch (Exception ex)
                {
                    Log.BrokerAgent.TraceError("NotificationManager: subscriber {0} threw {1}", subscriber.Method.Name, ex);
                }
            }
        }

        /// <summary>
        /// Opens a channel for each event and closes it after the send. A user notification goes
        /// out on a channel of the user (ticket cache and uid) when the stack gave one. Failures
        /// are traced and the event dropped.
        /// </summary>
        private void SendToController(NotificationType notificationType, INotifyEventEntry entry)
        {
            INotificationManagerInternal sender;
            lock (m_Lock)
            {
                // The sender and the registered flag are read in one locked step, so a concurrent
                // registration change cannot pair an old object with a new flag.
                sender = m_Registered ? m_Internal : null;
            }
            if (sender == null)
            {
                Log.BrokerAgent.TraceInformation("NotificationManager: not registered, {0} for session {1} is not sent to the controller", notificationType, entry.SessionKey);
                return;
            }

            var userEntry = entry as NotifyUserEntry;
            bool opened = false;
            try
            {
                // A user channel is opened only for user entries with a non-empty ticket cache.
                // Every other entry uses the default channel.
                if (userEntry != null && !string.IsNullOrEmpty(userEntry.TicketCacheEnv))
                {
                    sender.OpenChannel(userEntry.TicketCacheEnv, userEntry.UserId);
                }
                else
                {
                    sender.OpenChannel();
                }
                // Set only after OpenChannel returns, so a failed open is not followed by
                // CloseChannel.
                opened = true;

                // A type not listed here still opens and closes a channel, but sends nothing.
                switch (notificationType)
                {
                    case NotificationType.NotifyListen:
                        var listenEntry = (NotifyListenEntry)entry;
                        sender.NotifyListenerStateChange(listenEntry.Protocol, listenEntry.ListenState);
                        break;
                    case NotificationType.NotifyConnection:
                        sender.NotifyConnectEvent(((NotifyConnectEntry)entry).Protocol);
                        break;
                    case NotificationType.NotifySession:
                        sender.NotifySessionEvent((NotifySessionEntry)entry);
                        break;
                    case NotificationType.NotifyApp:
                        sender.NotifyAppEvent((NotifyAppEntry)entry);
                        break;
                    case NotificationType.NotifyUser:
                    case NotificationType.NotifyUserRegistration:
                        sender.NotifyUserToken(userEntry.SessionKey, userEntry.UserTokenHandle, userEntry.UserNotifyLogonComplete, userEntry.UserSid);
                        break;
                }
            }
            catch (Exception ex)
            {
                // A send failure is traced and the entry dropped. Catching here keeps the worker
                // alive for the next entry.
                Log.BrokerAgent.TraceError("NotificationManager: sending {0} for session {1} failed: {2}", notificationType, entry.SessionKey, ex);
            }
            finally
            {
                if (opened)
                {
                    try
                    {
                        sender.CloseChannel();
                    }
                    catch (Exception ex)
                    {
                        Log.BrokerAgent.TraceError("NotificationManager: closing the channel failed: {0}", ex);
                    }
                }
            }
        }

        #endregion

        public void Dispose()
        {
            if (m_Disposed)
            {
                return;
            }
            // The check above makes a second Dispose do nothing. m_Stop is set before signalling,
            // so the woken worker leaves both loops.
            m_Disposed = true;
            m_Stop = true;
            m_QueueEvent.Set();
            if (m_InformationManager != null && m_InformationManager.RegistrationManager != null)
            {
                m_InformationManager.RegistrationManager.UnsubscribeForRegistrationNotifications(RegistrationEventHandler);
            }
            Thread thread = m_Thread;
            // Join is skipped when Dispose runs on the worker itself, for example from a
            // subscriber callback, because that thread cannot finish while it waits on itself.
            // Otherwise the wait is capped at ten seconds.
            if (thread != null && thread != Thread.CurrentThread)
            {
                thread.Join(TimeSpan.FromSeconds(10));
            }
        }
    }
}
