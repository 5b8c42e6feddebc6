/*
 * Keeps a per-session record of the state notifications the agent receives, forwards those
 * notifications to the plugin manager, holds key/value session data, and updates counters in the
 * ObrotroBrokerAgent category. Each Add*StateEntry call counts the notification, finds or creates
 * the session's MonitorEntry in m_MonitorDictionary under m_MonitorDictionaryLock, appends a
 * StateEntry, and then notifies plugins when a plugin manager is present. Session data is held in
 * a second dictionary that is locked on itself; it is filled at prepare time and removed on
 * terminate or by the reaper audit, which also drops monitor entries for sessions the stack
 * manager no longer lists. The static factories must be set through InitPerformanceCounters before
 * an instance is built or the static category methods run, because both read them. Disposal
 * releases the counter objects only if they were all opened.
 */
namespace Obrotro.Fenvavel.BrokerAgent
{
    using System;
    using System.Linq;
    using System.Collections.Generic;

    using Obrotro.Fenvavel.Protocol.Cbp;
    using Obrotro.Fenvavel.Protocol.Constants;
    using PerfCounter = Obrotro.Fenvavel.BrokerAgent.Pal.PerfCounter;

    /// <summary>
    /// Tracks every session the agent reports on. For each session it keeps a history, forwards
    /// session, app, connection and registration events to plugins, and holds key/value session
    /// data. It also updates the counters in the "ObrotroBrokerAgent" category when that category
    /// existed at construction.
    /// </summary>
    public sealed class MonitorManager : IMonitorManager, IDisposable
    {

        #region MonitorEntry Class Private Members
        /// <summary>
        /// Per-session record that holds the latest state and, when history is enabled, every
        /// StateEntry for the session, and writes event-log entries for brokered sessions. One
        /// instance is created for each session key the first time any Add*StateEntry call sees
        /// that key, and the same instance is reused until the key is removed.
        /// </summary>
        private class MonitorEntry
        {
            /// <summary>
            /// Used only by DoEventLogProcessing, and only when IsBrokered is true.
            /// </summary>
            private readonly Obrotro.Fenvavel.BrokerAgent.EventLogManagement.IAgentEventLogManager m_EventLogManager;

            private AgentsState MostRecentSessionState { get; set; }
            private MonitorManager.StateEntry MostRecentStateEntry { get; set; }

            private bool OutOfSequenceError { get; set; }

            /// <summary>
            /// Stays null when the entry is built with recordAllEntries false. AddStateEntry and
            /// TraceMonitorEntry both test for null, so turning history off only skips recording
            /// and tracing. It does not fail.
            /// </summary>
            private List<MonitorManager.StateEntry> StateEntryList { get; set; }

            /// <summary>
            /// True only when the entry was first created by AddPrepareSessionStateEntry, because
            /// the other three creators pass false. A session whose first recorded event is a
            /// validate, app or state notification keeps false even if a later prepare arrives,
            /// because that prepare reuses the existing entry.
            /// </summary>
            private bool IsBrokered { get; set; }
            private string ConnectionMode { get; set; }
            private bool IsAnonymous { get; set; }

            private Guid SessionKey { get; set; }
            private string BrokeredUserName { get; set; }

            private string Domain { get; set; }
            private bool IsReconnect { get; set; }
            private string LaunchToken { get; set; }
            private Guid TenantId { get; set; }
            private string AnonymousUserId { get; set; }
        

            /// <summary>
            /// A null isBrokered or isAnonymous leaves the matching property at its default of
            /// false. A null or empty brokeredUserName leaves BrokeredUserName as string.Empty, so
            /// the event-log calls never receive a null user name from this field.
            /// </summary>
            public MonitorEntry(
                bool recordAllEntries,
                bool logEventForOutOfSequence,
                Obrotro.Fenvavel.BrokerAgent.EventLogManagement.IAgentEventLogManager eventLogManager,
                bool? isBrokered,
                Guid sessionKey,
                string brokeredUserName,
                string domain,
                string launchToken,
                bool isReconnect,
                string connectionMode,
                bool? isAnonymous,
                Guid tentantId,
                string anonymousUserId)
            {
                // None marks an entry that has not yet received its first AddStateEntry call.
                MostRecentSessionState = AgentsState.None;
                this.OutOfSequenceError = logEventForOutOfSequence;
                m_EventLogManager = eventLogManager;
                // string.Empty is assigned first so that the check further down only has to
                // overwrite it when a real name is given.
                this.BrokeredUserName = string.Empty;
                
                this.SessionKey = sessionKey;
                this.Domain = domain;
                this.LaunchToken = launchToken;
                this.IsReconnect = isReconnect;
                this.ConnectionMode = connectionMode;
                this.TenantId = tentantId;
                this.AnonymousUserId = anonymousUserId;

                if (isBrokered.HasValue)
                {
                    this.IsBrokered = (bool)isBrokered;
                }
                
                if (isAnonymous.HasValue )
                {
                   this.IsAnonymous = (bool)isAnonymous;
                }

                // For example, a name of null or "" keeps string.Empty, while "user1" is stored as
                // given.
                if (null!= brokeredUserName && string.Empty != brokeredUserName)
                {
                    this.BrokeredUserName = brokeredUserName;
                }
                // The manager always passes its constant RecordAllEntries (true), so every entry
                // it creates keeps its full history until the entry is removed from the
                // dictionary.
                if (recordAllEntries)
                {
                    StateEntryList = new List<MonitorManager.StateEntry>();
                }
            }

            /// <summary>
            /// Replaces the latest state and entry, runs the trace and event-log steps, and then
            /// appends the entry to the history. The event log therefore sees the new entry before
            /// the history does. AddSessionStateEntry calls this after releasing the dictionary
            /// lock, while the app, prepare and validate paths call it while still holding the
            /// lock.
            /// </summary>
            public void AddStateEntry(Guid sessionKey, AgentsState sessionState, TerminateReasonCode reasonCode, string userSid, string additionalInfo, object additionalObject)
            {
                this.MostRecentSessionState = sessionState;
                // StateEntry stamps DateTime.UtcNow in its constructor, so the recorded time is
                // the moment this call runs, not the time the notification was produced.
                this.MostRecentStateEntry = new MonitorManager.StateEntry(sessionKey, sessionState, reasonCode, userSid, additionalInfo, additionalObject);

                // This step only writes a trace line. It changes no state.
                DoCdeProcessing(sessionState, MostRecentStateEntry);

                DoEventLogProcessing(sessionState, MostRecentStateEntry);

                if (null != this.StateEntryList)
                {
                    this.StateEntryList.Add(this.MostRecentStateEntry);
                }
            }

            /// <summary>
            /// Traces the state, the entry and the session key. It has no other effect.
            /// </summary>
            private void DoCdeProcessing(AgentsState sessionState, MonitorManager.StateEntry stateEntry)
            {
                Log.MonitorManager.TraceInformation
                    ("DoCdeProcessing sessionState = {0}, stateEntry = {1}, SessionKey = {2}", sessionState, stateEntry, this.SessionKey);
            }

            /// <summary>
            /// Writes an informational event only for brokered entries, and only for logon,
            /// disconnect, logoff and terminate states. Every other state, and every non-brokered
            /// entry, produces just the trace line.
            /// </summary>
            private void DoEventLogProcessing(AgentsState sessionState, MonitorManager.StateEntry stateEntry)
            {
                Log.MonitorManager.TraceInformation
                    ("DoEventLogProcessing sessionState = {0}, stateEntry = {1}", sessionState, stateEntry);

                if (this.IsBrokered)
                {
                    switch (sessionState)
                    {
                        // Logon events carry the user name before the session key, while the other
                        // events put the session key first.
                        case AgentsState.LogonNotification:
                            this.m_EventLogManager.DetectedInfo("BrokeredSessionState",
                                Obrotro.BrokerAgent.EventLog.EventIds.LogBrokeredSessionStateLogonNotification, this.BrokeredUserName, this.SessionKey);
                            break;
                        // Disconnect events carry only the session key, with no user name or
                        // reason code.
                        case AgentsState.DisconnectNotification:
                            this.m_EventLogManager.DetectedInfo("BrokeredSessionState",
                                Obrotro.BrokerAgent.EventLog.EventIds.BrokeredSessionStateDisconnectNotification, this.SessionKey);
                            break;
                        // Logoff and terminate share one event ID. The reason code is passed as
                        // its enum name; for example, TerminateReasonCode.NoValue is written as
                        // "NoValue".
                        case AgentsState.LogoffNotification:
                        case AgentsState.TerminateNotification:
                            this.m_EventLogManager.DetectedInfo("BrokeredSessionState",
                                Obrotro.BrokerAgent.EventLog.EventIds.BrokeredSessionStateTerminateNotificationInfo, this.SessionKey, this.BrokeredUserName, stateEntry.ReasonCode.ToString());
                            break;
                        // PrepareSession, ValidateConnection, AppNotification and every other
                        // state fall through here without writing an event.
                        default:
                            break;
                    }
                }
            }

            /// <summary>
            /// Writes nothing when no state has been recorded yet. Otherwise it writes a header
            /// line with the key and the latest state, and, when traceAllEntries is set and history
            /// exists, one line per recorded entry in the order the entries were added.
            /// </summary>
            public void TraceMonitorEntry(bool traceAllEntries)
            {
                // Entries created by the manager receive their first AddStateEntry call right
                // after construction, so this test matters only if tracing happens before that
                // first call.
                if (null != this.MostRecentStateEntry)
                {
                    Log.MonitorManager.TraceInformation
                        (">>>>>> Monitor Entry: sessionKey {0}, MostRecentSessionState {1}", this.MostRecentStateEntry.SessionKey, this.MostRecentSessionState);
                    if ((traceAllEntries) && (null != StateEntryList))
                    {
                        foreach (MonitorManager.StateEntry stateEntry in StateEntryList)
                        {
                            Log.MonitorManager.TraceInformation
                                ("...... sessionState {0}, time stamp {1}, additional info {2} ", stateEntry.SessionState, stateEntry.EntryTimeStamp, stateEntry.AdditionalInfo);
                        }

                    }
                }
            }

            /// <summary>
            /// Returns a new object holding the tenant and anonymous IDs given at construction.
            /// Only entries created by a successful prepare carry real values; entries created
            /// elsewhere return Guid.Empty and string.Empty.
            /// </summary>
            public TenantAnonymousIds QuerySessionTentantAnonymousUserIds()
            {
                return new TenantAnonymousIds()
                {
                    TenantId = this.TenantId,
                    AnonymousUserId = this.AnonymousUserId
                };
            }
        }
        #endregion

        #region StateEntry Class Private Members
        /// <summary>
        /// Holds one recorded notification; every property is set once in the constructor and not
        /// changed afterwards. UserSid and AdditionalObject are private and are only stored. The
        /// validate path puts its ValidateTicketExchangeResult into AdditionalObject, and the app
        /// path puts the browser name into AdditionalInfo.
        /// </summary>
        private class StateEntry
        {
            public Guid SessionKey { get; private set; }
            public AgentsState SessionState { get; private set; }
            /// <summary>
            /// Set to UTC in the constructor. TraceMonitorEntry prints it for each history line.
            /// </summary>
            public DateTime EntryTimeStamp { get; private set; }
            public TerminateReasonCode ReasonCode { get; private set; }
            private string UserSid { get; set; }
            public string AdditionalInfo { get; private set; }
            private object AdditionalObject { get; set; }
            
            public StateEntry(Guid sessionKey, AgentsState sessionState, TerminateReasonCode reasonCode, string userSid, string additionalInfo, object additionalObject)
            {
                this.SessionKey = sessionKey;
                this.SessionState = sessionState;
                this.EntryTimeStamp = DateTime.UtcNow;
                this.ReasonCode = reasonCode;
                this.UserSid = userSid;
                this.AdditionalInfo = additionalInfo;
                this.AdditionalObject = additionalObject;
            }
        }
        #endregion

        #region MonitorManager Private Members

        /// <summary>
        /// Static and shared by every instance and by the static category methods. They are null
        /// until InitPerformanceCounters runs. A call made before that throws inside the try blocks
        /// that use these fields; the exception is caught and logged, and the counters stay
        /// disabled.
        /// </summary>
        private static PerfCounter.ICounterCreationDataFactory            g_CounterCreationDataFactory;
        private static PerfCounter.ICounterCreationDataCollectionFactory  g_CounterCreationDataCollectionFactory;
        private static PerfCounter.IPerformanceCounterFactory             g_PerformanceCounterFactory;
        private static PerfCounter.IPerformanceCounterCategoryFactory     g_PerformanceCounterCategoryFactory;

        /// <summary>
        /// Set by Dispose(true); a second call to Dispose returns early once this is true.
        /// </summary>
        private bool m_Disposed = false;

        /// <summary>
        /// Stores the four factories for all later counter work. It must run before
        /// AddPerformanceCounterCategories, DeletePerformanceCounterCategories, or constructing a
        /// manager outside SimulatedSecondary mode. Calling it again replaces the factories for
        /// later calls but does not reopen counters that are already open.
        /// </summary>
        public static void InitPerformanceCounters(PerfCounter.ICounterCreationDataFactory counterCreationDataFactory,
                                                    PerfCounter.ICounterCreationDataCollectionFactory counterCreationDataCollectionFactory,
                                                    PerfCounter.IPerformanceCounterFactory performanceCounterFactory,
                                                    PerfCounter.IPerformanceCounterCategoryFactory performanceCounterCategoryFactory)
        {
            g_CounterCreationDataFactory = counterCreationDataFactory;
            g_CounterCreationDataCollectionFactory = counterCreationDataCollectionFactory;
            g_PerformanceCounterFactory = performanceCounterFactory;
            g_PerformanceCounterCategoryFactory = performanceCounterCategoryFactory;
        }

        /// <summary>
        /// Passed to every MonitorEntry, so each session keeps its whole history until the
        /// session's entry is removed.
        /// </summary>
        private const bool RecordAllEntries = true;
        /// <summary>
        /// Passed into each MonitorEntry as logEventForOutOfSequence.
        /// </summary>
        private const bool LogEventForOutOfSequence = true;

        /// <summary>
        /// Guards m_MonitorDictionary. The session-data dictionary is guarded separately by locking
        /// on the dictionary object itself, so the two maps are never updated under one common
        /// lock.
        /// </summary>
        private readonly object m_MonitorDictionaryLock = new object();
        /// <summary>
        /// Maps session key to its MonitorEntry. Entries are added on first sight by any
        /// Add*StateEntry call and removed on a terminate or disconnect notification or by the
        /// audit.
        /// </summary>
        private readonly Dictionary<Guid, MonitorEntry> m_MonitorDictionary;
        /// <summary>
        /// Maps session key to that session's key/value data. UpdateSessionData replaces a
        /// session's data as a whole. Data is removed only on a terminate notification or by the
        /// audit, so it survives a disconnect.
        /// </summary>
        private readonly Dictionary<Guid, Dictionary<string, string>> m_sessionDataDictionary;

        /// <summary>
        /// Translates agent states into plugin session events. A state that is not listed here,
        /// such as LogoffNotification, is sent to plugins as Terminate by AddSessionStateEntry.
        /// </summary>
        private readonly Dictionary<AgentsState, AgentSessionEvent> m_SessionEventTable = new Dictionary<AgentsState, AgentSessionEvent>()
        {
            { AgentsState.DisconnectNotification, AgentSessionEvent.Disconnect },
            { AgentsState.LingerNotification, AgentSessionEvent.Linger },
            { AgentsState.LogonNotification, AgentSessionEvent.Logon },
            { AgentsState.LogonCompleteNotification, AgentSessionEvent.LogonComplete },
            { AgentsState.PreLogoffNotification, AgentSessionEvent.PreLogoff },
            { AgentsState.ReconnectNotification, AgentSessionEvent.Reconnect },
            { AgentsState.ShadowConnectNotification, AgentSessionEvent.ShadowConnect },
            { AgentsState.ShadowDisconnectNotification, AgentSessionEvent.ShadowDisconnect },
            { AgentsState.TerminateNotification, AgentSessionEvent.Terminate },
            { AgentsState.UserTokenNotification, AgentSessionEvent.UserToken },
        };


        /// <summary>
        /// Supplies the plugin manager, the event log manager, the registration manager, the stack
        /// manager, the reaper thread and the execution-mode settings used throughout this class.
        /// </summary>
        private readonly IInformationManager m_InformationManager;


        /// <summary>
        /// Becomes true only after every counter below has been opened and reset in
        /// InitializePerformanceCounters. Every counter update and the counter cleanup in Dispose
        /// check it first, because while it is false some or all of the counter fields may still be
        /// null.
        /// </summary>
        private bool m_PerformanceCountersInstalled;
        private PerfCounter.IPerformanceCounter m_RegistrationCounter;
        private PerfCounter.IPerformanceCounter m_DeRegistrationCounter;
        private PerfCounter.IPerformanceCounter m_TotalSessionsCounter;
        private PerfCounter.IPerformanceCounter m_AppSessionsCounter;
        private PerfCounter.IPerformanceCounter m_AnonymousSessionsCounter;
        private PerfCounter.IPerformanceCounter m_LeasedConnectionsCounter;
        private PerfCounter.IPerformanceCounter m_DesktopSessionsCounter;
        private PerfCounter.IPerformanceCounter m_TotalNotificationsCounter;
        private PerfCounter.IPerformanceCounter m_NotificationsPerSecondCounter;
        private PerfCounter.IPerformanceCounter m_MessageCountToBrokerAsynchronous;
        private PerfCounter.IPerformanceCounter m_MessageCountToPluginsAsynchronous;
        private PerfCounter.IPerformanceCounter m_TotalMessagePayloadToBrokerAsynchronous;
        private PerfCounter.IPerformanceCounter m_TotalMessagePayloadToPluginsAsynchronous;
        /// <summary>
        /// Each Average counter is paired with a Base counter: the RawFraction counter adds up
        /// payload sizes, and its RawBase partner grows by 100 for each message, as shown in
        /// UpdateAsynchronousMessageQueueCounters.
        /// </summary>
        private PerfCounter.IPerformanceCounter m_AverageMessagePayloadToBrokerAsynchronous;
        private PerfCounter.IPerformanceCounter m_AverageMessagePayloadToBrokerBaseAsynchronous;
        private PerfCounter.IPerformanceCounter m_AverageMessagePayloadToPluginsAsynchronous;
        private PerfCounter.IPerformanceCounter m_AverageMessagePayloadToPluginsAsynchronousBase;
        private PerfCounter.IPerformanceCounter m_MessageCountToBrokerSynchronous;
        private PerfCounter.IPerformanceCounter m_MessageCountToPluginsSynchronous;
        private PerfCounter.IPerformanceCounter m_TotalMessagePayloadToBrokerSynchronous;
        private PerfCounter.IPerformanceCounter m_TotalMessagePayloadToPluginsSynchronous;
        private PerfCounter.IPerformanceCounter m_AverageMessagePayloadToBrokerSynchronous;
        private PerfCounter.IPerformanceCounter m_AverageMessagePayloadToBrokerBaseSynchronous;
        private PerfCounter.IPerformanceCounter m_AverageMessagePayloadToPluginsSynchronous;
        private PerfCounter.IPerformanceCounter m_AverageMessagePayloadToPluginsSynchronousBase;
        /// <summary>
        /// Set by the first failed counter update, so only that failure is traced and reported to
        /// the event log, and later failures are dropped silently.
        /// </summary>
        private bool m_ErrorEventMessageWritten = false;

        #endregion

        #region MonitorManager Constructor
        /// <summary>
        /// Builds both dictionaries, subscribes the audit method to reaper notifications, and
        /// subscribes RegistrationEventHandler only when the agent is not in ViaBoxMode. In
        /// SimulatedSecondary mode the counters are never opened, so m_PerformanceCountersInstalled
        /// stays false and every counter update becomes a no-op.
        /// </summary>
        public MonitorManager(IInformationManager informationManager)
        {
            this.m_MonitorDictionary = new Dictionary<Guid, MonitorEntry>();
            this.m_sessionDataDictionary = new Dictionary<Guid, Dictionary<string, string>>();
            this.m_InformationManager = informationManager;

            // From this point the reaper calls MonitorManagementAuditMethod, which prunes both
            // dictionaries against the stack manager's session list.
            this.m_InformationManager.ReaperThreadForCleanup.SubscribeForReaperNotifications(
                 new ReaperThreadNotification(this.MonitorManagementAuditMethod));

            // In ViaBoxMode no registration events reach this class, so the registration counters
            // and plugin registration notifications never change.
            if (!this.m_InformationManager.ViaBoxMode)
            {
                this.m_InformationManager.RegistrationManager.SubscribeForRegistrationNotifications(
                    new RegistrationNotification(this.RegistrationEventHandler));
            }

            // Only a SimulatedSecondary agent skips counter setup; every other mode tries to open
            // the counters, and that attempt succeeds only if the category already exists.
            if (this.m_InformationManager.VdaExecutionModeValue != VdaExecutionMode.SimulatedSecondary)
            {
                InitializePerformanceCounters();
            }
            
        }
        #endregion

        #region MonitorManager Public Operations

        /// <summary>
        /// Runs these steps in order: update counters, find or create the session's MonitorEntry,
        /// record the state, notify plugins, and then, on terminate or disconnect, drop the
        /// MonitorEntry, and on terminate also drop the session data. A session first seen here
        /// gets a non-brokered entry with an empty domain, so it never writes event-log entries.
        /// </summary>
        public void AddSessionStateEntry(Guid sessionKey, AgentsState sessionState, TerminateReasonCode reasonCode, 
            string userSid, string brokedUserName, string additionalInfo, object additionalObject)
        {
            Log.MonitorManager.TraceEntry
                ("MonitorManagement:AddSessionStateEntry - entry sessionKey {0}, sessionState {1}, reasoneCode {2}, userSid {3}    {4}",
                sessionKey, sessionState, reasonCode, userSid, additionalInfo);

            // Every notification is counted before anything else, including notifications for
            // sessions this manager has never seen.
            IncrementNotificationCounters();

            // A completed logon counts one total session, exactly one of app or desktop, and
            // separately one anonymous session and one leased connection when those apply.
            if (sessionState == AgentsState.LogonCompleteNotification)
            {
                IncrementTotalSessionCounters();

                using (Accessors.ISessionParametersAccessors vdaAccessor = PolicyUtilities.PolicySettingsFactory.CreateSessionParametersAccessor(sessionKey))
                {
                    // checking if it's an app session by checking the null and empty app name.
                    var appNames = vdaAccessor.AppNames;
                    // A session counts as an app session when at least one app name is non-null
                    // and non-empty. For example, AppNames {"", null} or an empty list counts as a
                    // desktop session, while {"", "calc"} counts as an app session.
                    if (appNames.Any(appName => !string.IsNullOrEmpty(appName)))
                    {
                        IncrementAppSessionCounters();
                    }
                    else
                    {
                        IncrementDesktopSessionCounters();
                    }

                    if (vdaAccessor.IsAnonymousSession)
                    {
                        IncrementAnonymousSessionCounters();
                    }

                    if (vdaAccessor.ConnectionMode == Accessors.Connection_Mode.LeasedConnection)
                    {
                        IncrementLeasedConnectionCounters();
                    }
                }
            }

            // Leased connections go down on disconnect or logoff, and up on logon complete or
            // reconnect. For example, logon complete (+1), disconnect (−1), reconnect (+1) and
            // logoff (−1) returns the count to 0. A terminate notification does not change this
            // counter.
            if ((sessionState == AgentsState.DisconnectNotification) ||
                (sessionState == AgentsState.LogoffNotification))
            {
                using (Accessors.ISessionParametersAccessors vdaAccessor = PolicyUtilities.PolicySettingsFactory.CreateSessionParametersAccessor(sessionKey))
                {
                    if (vdaAccessor.ConnectionMode == Accessors.Connection_Mode.LeasedConnection)
                    {
                        DecrementLeasedConnectionCounters();
                    }
                }
            
            }

            // A reconnect adds the leased connection back that the earlier disconnect removed.
            if (sessionState == AgentsState.ReconnectNotification)
            {
                using (Accessors.ISessionParametersAccessors vdaAccessor = PolicyUtilities.PolicySettingsFactory.CreateSessionParametersAccessor(sessionKey))
                {
                    if (vdaAccessor.ConnectionMode == Accessors.Connection_Mode.LeasedConnection)
                    {
                        IncrementLeasedConnectionCounters();
                    }
                }
            }

            MonitorEntry mostRecentMonitorEntry;
            lock (m_MonitorDictionaryLock)
            {
                // Only the lookup and insert run under the lock. AddStateEntry below runs after
                // the lock is released.
                if (!m_MonitorDictionary.TryGetValue(sessionKey, out mostRecentMonitorEntry))
                {
                    // isBrokered is false and tenant and anonymous IDs are empty, so a later
                    // QuerySessionTentantAnonymousUserIds for this session returns empty values.
                    mostRecentMonitorEntry = new MonitorEntry(RecordAllEntries, LogEventForOutOfSequence, m_InformationManager.EventLogManager,
                        false, sessionKey, brokedUserName, null, null, false, string.Empty, default(bool?), Guid.Empty, string.Empty);
                    m_MonitorDictionary.Add(sessionKey, mostRecentMonitorEntry);
                }
            }
                
            // The entry is still updated even if another thread has removed it from the dictionary
            // in the meantime; such an update is then simply not visible through the dictionary.
            mostRecentMonitorEntry.AddStateEntry(sessionKey, sessionState, reasonCode, userSid, additionalInfo, additionalObject);

            AgentSessionEvent pluginEvent;
            // For example, TerminateNotification maps to Terminate through the table, and
            // LogoffNotification, which is not in the table, also becomes Terminate.
            if (!m_SessionEventTable.TryGetValue(sessionState, out pluginEvent))
            {
                // anything not in the table is a termination - notifications we don't care about from the agent
                // are not in the table (e.g., logoff, lock, unlock, remote connect, loadbalance, etc.
                pluginEvent = AgentSessionEvent.Terminate;
            }

            // With no plugin manager the state is still recorded and counted; only the plugin
            // notification is skipped.
            if (m_InformationManager.PluginManager != null)
            {
                 m_InformationManager.PluginManager.NotifySessionEvent(sessionKey, pluginEvent, reasonCode);
            }

            // The full history is traced just before the entry is dropped. A later event for the
            // same key therefore starts a new entry with empty history and IsBrokered false.
            if ((sessionState == AgentsState.TerminateNotification) ||
                (sessionState == AgentsState.DisconnectNotification))
            {
                mostRecentMonitorEntry.TraceMonitorEntry(true);
                lock (m_MonitorDictionaryLock)
                    m_MonitorDictionary.Remove(sessionKey);
            }

            // Session data is dropped only on terminate, so a disconnected session keeps its data
            // for QuerySessionData and for a later reconnect.
            if (sessionState == AgentsState.TerminateNotification)
            {
                // Locks on the dictionary object itself, the same lock used by QuerySessionData,
                // UpdateSessionData and the audit.
                lock (m_sessionDataDictionary)
                {
                    Log.MonitorManager.TraceInformation("MonitorManagement:AddSessionStateEntry TerminateNotification detected, removing SessionData dictionary for sessionKey {0}", sessionKey);
                    this.m_sessionDataDictionary.Remove(sessionKey);
                }
            }

            Log.MonitorManager.TraceExit
                ("MonitorManagement:AddSessionStateEntry");
        }

        /// <summary>
        /// Records the event as an AppNotification with the browser name in AdditionalInfo. Plugins
        /// receive the original AgentAppEvent and resource type, which the stored entry does not
        /// keep.
        /// </summary>
        public void AddAppNotificationStateEntry(Guid sessionKey, AgentAppEvent sessionEvent, string browserName,
            CbpResourceType appType)
        {
            Log.MonitorManager.TraceEntry
                ("MonitorManagement:AddAppNotificationStateEntry - entry sessionKey {0}, sessionEvent {1}, browserName {2}",
                sessionKey, sessionEvent, browserName);

            IncrementNotificationCounters();

            // Unlike AddSessionStateEntry, this method creates or finds the entry and records the
            // state inside one lock.
            lock (m_MonitorDictionaryLock)
            {
                MonitorEntry mostRecentMonitorEntry;

                if (!m_MonitorDictionary.TryGetValue(sessionKey, out mostRecentMonitorEntry))
                {
                    mostRecentMonitorEntry = new MonitorEntry(RecordAllEntries, LogEventForOutOfSequence, m_InformationManager.EventLogManager,
                        false, sessionKey, null, null, null, false, string.Empty, default(bool?), Guid.Empty, string.Empty);
                    
                    m_MonitorDictionary.Add(sessionKey, mostRecentMonitorEntry);
                }

                // AppNotification is not in the event-log switch, so only a trace line is written,
                // even for brokered entries.
                mostRecentMonitorEntry.AddStateEntry(sessionKey, AgentsState.AppNotification, TerminateReasonCode.NoValue, null, browserName, null);
            }

            if (m_InformationManager.PluginManager != null)
            {
                m_InformationManager.PluginManager.NotifyAppEvent(sessionKey, sessionEvent, browserName, appType);
            }
        }

        /// <summary>
        /// No session record is created or changed; a connect event only updates the notification
        /// counters and reaches plugins.
        /// </summary>
        public void AddConnectNotificationStateEntry(AgentProtocol protocol)
        {
            Log.MonitorManager.TraceEntry
                ("MonitorManagement:AddConnectNotificationStateEntry - entry protocol {0}",protocol);

            IncrementNotificationCounters();

            if (m_InformationManager.PluginManager != null)
            {
                m_InformationManager.PluginManager.NotifyConnectEvent(protocol);
            }
        }

        /// <summary>
        /// Only a successful prepare creates or updates a MonitorEntry and session data. Plugins
        /// are told of every prepare, with a success flag. If an entry already exists, the user
        /// name, domain, token, mode and IDs given here are ignored and only the PrepareSession
        /// state is appended.
        /// </summary>
        public void AddPrepareSessionStateEntry(Guid sessionKey, string brokeredUserName, string domain,
            string launchToken, bool isReconnect, string connectionMode, bool isAnonymous,
            AgentPrepareResult prepareResult, Guid tenantId, string anonymousUserId,
            IEnumerable<KeyValuePair<string, string>> sessionData)
        {
            Log.MonitorManager.TraceEntry
                ("MonitorManagement:AddPrepareSessionStateEntry - entry sessionKey {0}, brokeredUserName {1}, domain {2}, isReconnect {3}, connectionMode {4}, isAnonymous {5}",
                sessionKey, brokeredUserName, domain, isReconnect, connectionMode, isAnonymous);

            IncrementNotificationCounters();

            // Any result other than AgentPrepareResult.Success skips the record and the session
            // data, but still reaches the plugin notification below.
            bool success = (prepareResult == AgentPrepareResult.Success);
            if (success)
            {
                lock (m_MonitorDictionaryLock)
                {
                    MonitorEntry mostRecentMonitorEntry;
                    if (!m_MonitorDictionary.TryGetValue(sessionKey, out mostRecentMonitorEntry))
                    {
                        // The only creator that passes isBrokered true and real tenant and
                        // anonymous IDs, so only sessions first created here write event-log
                        // entries and return non-empty IDs.
                        mostRecentMonitorEntry = new MonitorEntry(RecordAllEntries, LogEventForOutOfSequence, m_InformationManager.EventLogManager,
                        true, sessionKey, brokeredUserName, domain, launchToken, isReconnect, connectionMode, isAnonymous, tenantId, anonymousUserId);
                        m_MonitorDictionary.Add(sessionKey, mostRecentMonitorEntry);
                    }

                    mostRecentMonitorEntry.AddStateEntry(sessionKey, AgentsState.PrepareSession, TerminateReasonCode.NoValue, null, null, null);
                }

               // A null sessionData keeps any data already stored for the key. A non-null set,
               // even an empty one, replaces it as a whole.
               if (null != sessionData)
               {
                  Log.MonitorManager.TraceInformation("MonitorManagement:AddPrepareSessionStateEntry Updating sessionData for sessionKey {0}", sessionKey);
                  this.UpdateSessionData(sessionKey, sessionData);
               }
               else
               {
                  Log.MonitorManager.TraceInformation("MonitorManagement:AddPrepareSessionStateEntry No sessionData received in prepareSession.");
               }
            }

            // Plugins get the same domain, user name and token whether or not the prepare
            // succeeded.
            if (m_InformationManager.PluginManager != null)
            {
                m_InformationManager.PluginManager.NotifyPrepareSessionEvent(sessionKey, isReconnect,
                    domain, brokeredUserName, launchToken, success);
            }

            Log.MonitorManager.TraceExit("MonitorManagement:AddPrepareSessionStateEntry");
        }

        /// <summary>
        /// Records a ValidateConnection state with the validation result stored as
        /// AdditionalObject. An entry created here is not brokered, but it does keep the given user
        /// name and domain.
        /// </summary>
        public void AddValidateConnectionStateEntry(Guid sessionKey, string brokeredUserName, string domain,
            ValidateTicketExchangeResult isValidated, bool isReconnect)
        {
            Log.MonitorManager.TraceEntry
                ("MonitorManagement:AddValidateConnectionStateEntry - entry sessionKey {0}, brokeredUserName {1}, domain {2},  isValidated {3}, isReconnect {4}",
                sessionKey, brokeredUserName, domain, isValidated, isReconnect);

            IncrementNotificationCounters();

            lock (m_MonitorDictionaryLock)
            {
                MonitorEntry mostRecentMonitorEntry;
                if (!m_MonitorDictionary.TryGetValue(sessionKey, out mostRecentMonitorEntry))
                {
                    mostRecentMonitorEntry = new MonitorEntry(RecordAllEntries, LogEventForOutOfSequence, m_InformationManager.EventLogManager,
                        false, sessionKey, brokeredUserName, domain, null, false, string.Empty, default(bool?), Guid.Empty, string.Empty);
                    
                    m_MonitorDictionary.Add(sessionKey, mostRecentMonitorEntry);

                }

                // ValidateConnection is not in the event-log switch, so only a trace line results.
                mostRecentMonitorEntry.AddStateEntry(sessionKey, AgentsState.ValidateConnection, TerminateReasonCode.NoValue, null, null, isValidated);
            }

            if (m_InformationManager.PluginManager != null)
            {
                // This is a separate DateTime.UtcNow read, so the time plugins receive can differ
                // slightly from the timestamp stored in the StateEntry.
                var utcNow = DateTime.UtcNow;
                m_InformationManager.PluginManager.NotifyValidateSessionEvent(sessionKey, isValidated, utcNow, isReconnect);
            }

            Log.MonitorManager.TraceExit
                ("MonitorManagement:AddValidateConnectionStateEntry");
        }
        
        /// <summary>
        /// Does nothing until the counters are installed, and does nothing for a direction other
        /// than the two handled here. Unlike the Increment* helpers, exceptions thrown here are not
        /// caught.
        /// </summary>
        public void UpdateAsynchronousMessageQueueCounters(long payloadSize, MessageDirection messageDirection)
        {
            if (m_PerformanceCountersInstalled)
            {
                switch (messageDirection)
                {
                    case MessageDirection.MessageToBroker:
                        m_MessageCountToBrokerAsynchronous.IncrementBy(1);
                        m_TotalMessagePayloadToBrokerAsynchronous.IncrementBy(payloadSize);
                        m_AverageMessagePayloadToBrokerAsynchronous.IncrementBy(payloadSize);
                        // Adding 100 to the base per message makes a RawFraction counter, shown as
                        // fraction ÷ base × 100, read as the average payload. For example,
                        // messages of 300 and 500 bytes give 800 ÷ 200 × 100 = 400.
                        m_AverageMessagePayloadToBrokerBaseAsynchronous.IncrementBy(100);
                        break;

                    case MessageDirection.MessageToPlugins:
                        m_MessageCountToPluginsAsynchronous.IncrementBy(1);
                        m_TotalMessagePayloadToPluginsAsynchronous.IncrementBy(payloadSize);
                        m_AverageMessagePayloadToPluginsAsynchronous.IncrementBy(payloadSize);
                        m_AverageMessagePayloadToPluginsAsynchronousBase.IncrementBy(100);
                        break;
                }
            }
        }

        /// <summary>
        /// Same scheme as the asynchronous method, applied to the synchronous counter set; the same
        /// rules on installation and exceptions apply.
        /// </summary>
        public void UpdateSynchronousMessageQueueCounters(long payloadSize, MessageDirection messageDirection)
        {
            if (m_PerformanceCountersInstalled)
            {
                switch (messageDirection)
                {
                    case MessageDirection.MessageToBroker:
                        m_MessageCountToBrokerSynchronous.IncrementBy(1);
                        m_TotalMessagePayloadToBrokerSynchronous.IncrementBy(payloadSize);
                        m_AverageMessagePayloadToBrokerSynchronous.IncrementBy(payloadSize);
                        // For example, three messages of 100, 200 and 600 bytes give 900 ÷ 300 ×
                        // 100 = 300, their average.
                        m_AverageMessagePayloadToBrokerBaseSynchronous.IncrementBy(100);
                        break;

                    case MessageDirection.MessageToPlugins:
                        m_MessageCountToPluginsSynchronous.IncrementBy(1);
                        m_TotalMessagePayloadToPluginsSynchronous.IncrementBy(payloadSize);
                        m_AverageMessagePayloadToPluginsSynchronous.IncrementBy(payloadSize);
                        m_AverageMessagePayloadToPluginsSynchronousBase.IncrementBy(100);
                        break;
                }
            }
        }

        /// <summary>
        /// Returns the IDs stored when the entry was created. Empty values come back when no entry
        /// exists: for example, after a disconnect or terminate removed it, after the audit pruned
        /// it, or when the entry was not created by a successful prepare.
        /// </summary>
        public TenantAnonymousIds QuerySessionTentantAnonymousUserIds(Guid sessionKey)
        {
            lock (m_MonitorDictionaryLock)
            {
                MonitorEntry entryFound;
                if (m_MonitorDictionary.TryGetValue(sessionKey, out entryFound))
                {
                    return entryFound.QuerySessionTentantAnonymousUserIds();
                }
            }

            return new TenantAnonymousIds()
                {
                    TenantId = Guid.Empty,
                    AnonymousUserId = string.Empty
                };
        }

        /// <summary>
        /// Returns the stored string for the session and key. It returns null for Guid.Empty, for a
        /// session with no stored data, and for a missing key; each case writes a different trace
        /// line. A null sessionDataKey for a known session makes Dictionary.TryGetValue throw.
        /// </summary>
        public string QuerySessionData(Guid sessionKey, string sessionDataKey, string requestJson)
        {
           if (Guid.Empty != sessionKey)
           {
               lock (m_sessionDataDictionary)
               {
                  Dictionary<string, string> currentSessionDataDictionary;
                  if (m_sessionDataDictionary.TryGetValue(sessionKey,
                      out currentSessionDataDictionary))
                  {
                     Log.MonitorManager.TraceInformation("MonitorManagement:QuerySessionData Trying to find key {0} for session {1}", sessionDataKey, sessionKey);
                     string foundSessionDataValue;
                     if (currentSessionDataDictionary.TryGetValue(sessionDataKey, out foundSessionDataValue))
                     {
                        Log.MonitorManager.TraceInformation("MonitorManagement:QuerySessionData Found the key {0} for session {1}", sessionDataKey, sessionKey);
                        return foundSessionDataValue;
                     }
                     else
                     {
                        Log.MonitorManager.TraceError("MonitorManagement:QuerySessionData Failed to find key {0} for session {1}", sessionDataKey, sessionKey);
                        return null;
                     }
                  }
                  Log.MonitorManager.TraceError("MonitorManagement:QuerySessionData Failed to find a sessionData entry for {0}", sessionKey);
               }
           }
           else
           {
               Log.MonitorManager.TraceError("MonitorManagement:QuerySessionData Did not receive any SessionKey in request");
           }

           return null;
        }

        #endregion

        #region MonitorManager Performance Counter Operations

        /// <summary>
        /// Builds definitions for all 25 counters and recreates the ObrotroBrokerAgent category
        /// from them. Because any existing category is deleted first, the category always ends up
        /// with exactly this counter list, and earlier counter values are lost. Any failure is
        /// traced and swallowed, which leaves the category missing, so later instances will not
        /// enable counters.
        /// </summary>
        public static void AddPerformanceCounterCategories()
        {
            try
            {
                PerfCounter.ICounterCreationData counterRegistrations = g_CounterCreationDataFactory.NewInstance(
                    "NumOfRegistrations", "Total Number of Registrations", 
                    PerfCounter.PerfCounterType.NumberOfItems64);

                PerfCounter.ICounterCreationData counterDeRegistrations = g_CounterCreationDataFactory.NewInstance(
                    "NumOfDeRegistrations", "Total Number of DeRegistrations", 
                    PerfCounter.PerfCounterType.NumberOfItems64);

                PerfCounter.ICounterCreationData counterTotalSessions = g_CounterCreationDataFactory.NewInstance(
                    "TotalSessions", "Total Number of Sessions", PerfCounter.PerfCounterType.NumberOfItems64);

                PerfCounter.ICounterCreationData counterAppSessions = g_CounterCreationDataFactory.NewInstance(
                    "TotalAppSessions", "Total Number of Seamless App Sessions", PerfCounter.PerfCounterType.NumberOfItems64);
                
                PerfCounter.ICounterCreationData counterDesktopSessions = g_CounterCreationDataFactory.NewInstance(
                    "TotalDesktopsSession", "Total Number of Desktop Sessions", 
                    PerfCounter.PerfCounterType.NumberOfItems64);

                PerfCounter.ICounterCreationData counterAnonymousSessions = g_CounterCreationDataFactory.NewInstance(
                    "TotalAnonymousSessions", "Total Number of Anonymous Sessions",
                    PerfCounter.PerfCounterType.NumberOfItems64);

                PerfCounter.ICounterCreationData counterLeasedConnections = g_CounterCreationDataFactory.NewInstance(
                    "TotalLeasedConnections", "Total Number of Leased Connections",
                    PerfCounter.PerfCounterType.NumberOfItems64);


                PerfCounter.ICounterCreationData counterTotalNotifications = g_CounterCreationDataFactory.NewInstance(
                    "TotalNotifications", "Total Number of Notifications", 
                    PerfCounter.PerfCounterType.NumberOfItems64);

                // The only rate counter in the category. IncrementNotificationCounters raises it
                // together with the total.
                PerfCounter.ICounterCreationData counterNotificationsPerSecond = g_CounterCreationDataFactory.NewInstance(
                    "NotificationsPerSecond", "Total Number of Notifications Per Second ", 
                    PerfCounter.PerfCounterType.RateOfCountsPerSecond64);

                PerfCounter.ICounterCreationData counterMessageCountToBrokerAsynchronous = g_CounterCreationDataFactory.NewInstance(
                    "MessageCountToBrokerAsynchronous", "Total Number of Asynchronous Messages Sent to Broker",
                    PerfCounter.PerfCounterType.NumberOfItems64);

                PerfCounter.ICounterCreationData counterMessageCountToPluginsAsynchronous = g_CounterCreationDataFactory.NewInstance(
                    "MessageCountToPluginsAsynchronous", "Total Number of Asynchronous Messages Sent to Plugins",
                    PerfCounter.PerfCounterType.NumberOfItems64);

                PerfCounter.ICounterCreationData counterTotalMessagePayloadToBrokerAsynchronous = g_CounterCreationDataFactory.NewInstance(
                    "TotalMessagePayloadToBrokerAsynchronous", "Total Asynchronous Message Payload Sent to Broker",
                    PerfCounter.PerfCounterType.NumberOfItems64);

                PerfCounter.ICounterCreationData counterTotalMessagePayloadToPluginsAsynchronous = g_CounterCreationDataFactory.NewInstance(
                    "TotalMessagePayloadToPluginsAsynchronous", "Total Asynchronous Message Payload Sent to Broker",
                    PerfCounter.PerfCounterType.NumberOfItems64);
                
                // Declared as RawFraction so that, paired with the Base counter that follows, it
                // reads as an average payload, as explained in
                // UpdateAsynchronousMessageQueueCounters.
                PerfCounter.ICounterCreationData counterAverageMessagePayloadToBrokerAsynchronous = g_CounterCreationDataFactory.NewInstance(
                    "AverageMessagePayloadToBrokerAsynchronous", "Total Asynchronous Message Payload Sent to Broker",
                    PerfCounter.PerfCounterType.RawFraction);

                PerfCounter.ICounterCreationData counterAverageMessagePayloadToBrokerAsynchronousBase = g_CounterCreationDataFactory.NewInstance(
                    "AverageMessagePayloadToBrokerAsynchronousBase", "Average Asynchronous Message Payload Sent to Broker",
                    PerfCounter.PerfCounterType.RawBase);

                PerfCounter.ICounterCreationData counterAverageMessagePayloadToPluginsAsynchronous = g_CounterCreationDataFactory.NewInstance(
                    "AverageMessagePayloadToPluginsAsynchronous", "Total Asynchronous Message Payload Sent to Broker",
                    PerfCounter.PerfCounterType.RawFraction);

                PerfCounter.ICounterCreationData counterAverageMessagePayloadToPluginsAsynchronousBase = g_CounterCreationDataFactory.NewInstance(
                    "AverageMessagePayloadToPluginsAsynchronousBase", "Average Asynchronous Message Payload Sent to Broker",
                    PerfCounter.PerfCounterType.RawBase);

                PerfCounter.ICounterCreationData counterMessageCountToBrokerSynchronous = g_CounterCreationDataFactory.NewInstance(
                    "MessageCountToBrokerSynchronous", "Total Number of Synchronous Messages Sent to Broker",
                    PerfCounter.PerfCounterType.NumberOfItems64);

                PerfCounter.ICounterCreationData counterMessageCountToPluginsSynchronous = g_CounterCreationDataFactory.NewInstance(
                    "MessageCountToPluginsSynchronous", "Total Number of Synchronous Messages Sent to Plugins",
                    PerfCounter.PerfCounterType.NumberOfItems64);

                PerfCounter.ICounterCreationData counterTotalMessagePayloadToBrokerSynchronous = g_CounterCreationDataFactory.NewInstance(
                    "TotalMessagePayloadToBrokerSynchronous", "Total Synchronous Message Payload Sent to Broker",
                    PerfCounter.PerfCounterType.NumberOfItems64);

                PerfCounter.ICounterCreationData counterTotalMessagePayloadToPluginsSynchronous = g_CounterCreationDataFactory.NewInstance(
                    "TotalMessagePayloadToPluginsSynchronous", "Total Synchronous Message Payload Sent to Broker",
                    PerfCounter.PerfCounterType.NumberOfItems64);

                PerfCounter.ICounterCreationData counterAverageMessagePayloadToBrokerSynchronous = g_CounterCreationDataFactory.NewInstance(
                    "AverageMessagePayloadToBrokerSynchronous", "Total Synchronous Message Payload Sent to Broker",
                    PerfCounter.PerfCounterType.RawFraction);

                PerfCounter.ICounterCreationData counterAverageMessagePayloadToBrokerSynchronousBase = g_CounterCreationDataFactory.NewInstance(
                    "AverageMessagePayloadToBrokerSynchronousBase", "Average Synchronous Message Payload Sent to Broker",
                    PerfCounter.PerfCounterType.RawBase);

                PerfCounter.ICounterCreationData counterAverageMessagePayloadToPluginsSynchronous = g_CounterCreationDataFactory.NewInstance(
                    "AverageMessagePayloadToPluginsSynchronous", "Total Synchronous Message Payload Sent to Broker",
                    PerfCounter.PerfCounterType.RawFraction);

                PerfCounter.ICounterCreationData counterAverageMessagePayloadToPluginsSynchronousBase = g_CounterCreationDataFactory.NewInstance(
                    "AverageMessagePayloadToPluginsSynchronousBase", "Average Synchronous Message Payload Sent to Broker",
                    PerfCounter.PerfCounterType.RawBase);



                // The order here only sets the order of the category's definitions.
                // InitializePerformanceCounters opens each counter by name, so the names here and
                // there must match exactly.
                PerfCounter.ICounterCreationData[] counterCreationDataArr = new[] 
                { 
                    counterRegistrations, 
                    counterDeRegistrations, 
                    counterTotalSessions,
                    counterAppSessions,
                    counterDesktopSessions,
                    counterAnonymousSessions,
                    counterLeasedConnections,
                    
                    counterTotalNotifications, 
                    counterNotificationsPerSecond,

                    counterMessageCountToBrokerAsynchronous,
                    counterMessageCountToPluginsAsynchronous,
                    counterTotalMessagePayloadToBrokerAsynchronous,
                    counterTotalMessagePayloadToPluginsAsynchronous,
                    counterAverageMessagePayloadToBrokerAsynchronous,
                    counterAverageMessagePayloadToBrokerAsynchronousBase,
                    counterAverageMessagePayloadToPluginsAsynchronous,
                    counterAverageMessagePayloadToPluginsAsynchronousBase,

                    counterMessageCountToBrokerSynchronous,
                    counterMessageCountToPluginsSynchronous,
                    counterTotalMessagePayloadToBrokerSynchronous,
                    counterTotalMessagePayloadToPluginsSynchronous,
                    counterAverageMessagePayloadToBrokerSynchronous,
                    counterAverageMessagePayloadToBrokerSynchronousBase,
                    counterAverageMessagePayloadToPluginsSynchronous,
                    counterAverageMessagePayloadToPluginsSynchronousBase
                };

                PerfCounter.ICounterCreationDataCollection counterData = g_CounterCreationDataCollectionFactory.NewInstance(
                    counterCreationDataArr);

                // Free up the remains of what was previously done
                if (g_PerformanceCounterCategoryFactory.GetInstance().Exists("ObrotroBrokerAgent"))
                {
                    g_PerformanceCounterCategoryFactory.GetInstance().Delete("ObrotroBrokerAgent");
                }

                // Now create the category, if it does not exist
                if (!g_PerformanceCounterCategoryFactory.GetInstance().Exists("ObrotroBrokerAgent"))
                {
                    g_PerformanceCounterCategoryFactory.NewInstance("ObrotroBrokerAgent",
                        "Statistics related to Obrotro Broker Agent",
                        PerfCounter.PerfCounterCategoryType.SingleInstance, counterData);
                }

            }
            catch (Exception ex)
            {
                Log.MonitorManager.TraceInformation
                    ("MonitorManager.AddPerformanceCounterCategories: Failed to add Performance Counters {0}", ex);
            }
        }

        /// <summary>
        /// Removes the whole category if it exists. Any failure is traced and swallowed. Managers
        /// constructed after this call find no category and leave counters off.
        /// </summary>
        public static void DeletePerformanceCounterCategories()
        {
            try
            {
                // Free up the Performance counters
                if (g_PerformanceCounterCategoryFactory.GetInstance().Exists("ObrotroBrokerAgent"))
                {
                    g_PerformanceCounterCategoryFactory.GetInstance().Delete("ObrotroBrokerAgent");
                }
            }
            catch (Exception ex)
            {
                Log.MonitorManager.TraceInformation(
                    "MonitorManager.AddPerformanceCounterCategories: Failed to delete Performance Counters {0}", ex);
            }
        }
        #endregion

        #region MonitorManager Private Operations

        /// <summary>
        /// Plugins hear about every registration event except FailedRegistration and PreRegistered.
        /// The notification counter counts every event, including those two. Only RegisteredHard
        /// and NotRegistered change the registration counters.
        /// </summary>
        private void RegistrationEventHandler(RegistrationEvent registrationEvent, SessionBrokeringMode sessionMode, 
            CbpVersion cbpVersion, IList<ServiceReference> brokerServices, int registrationId)
        {
            
            if (m_InformationManager.PluginManager != null)
            {
                // we don't want to notify regsitration events for FailReg or PreReg, since they are not true
                // registration state change events.
                if (registrationEvent != RegistrationEvent.FailedRegistration &&
                    registrationEvent != RegistrationEvent.PreRegistered)
                {
                    m_InformationManager.PluginManager.NotifyRegistrationEvent(registrationEvent, cbpVersion);
                }
            }

            IncrementNotificationCounters();

            // Other events, such as PreRegistered or FailedRegistration, change only the
            // notification counters above.
            switch (registrationEvent)
            {
                case RegistrationEvent.RegisteredHard:
                    IncrementRegistrationCounters();
                    break;
                case RegistrationEvent.NotRegistered:
                    IncrementDeRegistrationCounters();
                    break;
            }
        }

      /// <summary>
      /// Builds a new dictionary from the pairs and then stores it in place of any previous data
      /// for the session, so keys left out of the new set disappear. For example, stored {a, b}
      /// updated with {c} leaves only {c}. A repeated key makes Dictionary.Add throw before the
      /// replacement step, so the earlier data stays in place.
      /// </summary>
      public void UpdateSessionData(Guid sessionKey,
          IEnumerable<KeyValuePair<string, string>> sessionData)
      {
         lock (m_sessionDataDictionary)
         {
            //Build new dictionary
            var newDictionaryToBeAdded = new Dictionary<string, string>();
            // Enumerating a null sessionData throws here. AddPrepareSessionStateEntry checks for
            // null before calling.
            foreach (var keyValuePair in sessionData)
            {
               Log.MonitorManager.TraceInformation("MonitorManagement:UpdateSessionData Adding a sessionData entry for sessionDataKey: {0} sessionKey: {1}", keyValuePair.Key, sessionKey);
               newDictionaryToBeAdded.Add(keyValuePair.Key, keyValuePair.Value);
            }

            //Replace or add as necessary
            if (!m_sessionDataDictionary.ContainsKey(sessionKey))
            {
               Log.MonitorManager.TraceInformation("MonitorManagement:UpdateSessionData Creating new SessionData dictionary for sessionKey: {0}", sessionKey);
               m_sessionDataDictionary.Add(sessionKey, newDictionaryToBeAdded);
            }
            else
            {
               Log.MonitorManager.TraceInformation("MonitorManagement:UpdateSessionData Updating SessionData dictionary for sessionKey: {0}", sessionKey);
               m_sessionDataDictionary[sessionKey] = newDictionaryToBeAdded;
            }
         }
      }

        #endregion

        #region MonitorManager Performance Counter Operations

        /// <summary>
        /// Opens each counter and resets it only when the category exists, and sets
        /// m_PerformanceCountersInstalled last. If any open or reset throws, the flag stays false,
        /// so every counter update and the Dispose cleanup skip the counters, even those already
        /// assigned.
        /// </summary>
        private void InitializePerformanceCounters()
        {
            try
            {
                // With no category, for example before AddPerformanceCounterCategories has ever
                // run, nothing is opened and counters stay off without an error.
                if (g_PerformanceCounterCategoryFactory.GetInstance().Exists("ObrotroBrokerAgent"))
                {
                    // Get an instance of the performance counter 
                    m_RegistrationCounter = g_PerformanceCounterFactory.NewInstance("ObrotroBrokerAgent",
                        "NumOfRegistrations",
                        false, PerfCounter.PerfCounterType.NumberOfItems64);

                    m_DeRegistrationCounter = g_PerformanceCounterFactory.NewInstance("ObrotroBrokerAgent",
                        "NumOfDeRegistrations",
                        false, PerfCounter.PerfCounterType.NumberOfItems64);

                    m_TotalSessionsCounter = g_PerformanceCounterFactory.NewInstance("ObrotroBrokerAgent",
                        "TotalSessions",
                        false, PerfCounter.PerfCounterType.NumberOfItems64);

                    m_AppSessionsCounter = g_PerformanceCounterFactory.NewInstance("ObrotroBrokerAgent",
                        "TotalAppSessions",
                        false, PerfCounter.PerfCounterType.NumberOfItems64);

                    m_DesktopSessionsCounter = g_PerformanceCounterFactory.NewInstance("ObrotroBrokerAgent",
                        "TotalDesktopsSession",
                        false, PerfCounter.PerfCounterType.NumberOfItems64);

                    m_AnonymousSessionsCounter = g_PerformanceCounterFactory.NewInstance("ObrotroBrokerAgent",
                        "TotalAnonymousSessions",
                        false, PerfCounter.PerfCounterType.NumberOfItems64);

                    m_LeasedConnectionsCounter = g_PerformanceCounterFactory.NewInstance("ObrotroBrokerAgent",
                        "TotalLeasedConnections",
                        false, PerfCounter.PerfCounterType.NumberOfItems64);
                    
                    
                    m_TotalNotificationsCounter = g_PerformanceCounterFactory.NewInstance("ObrotroBrokerAgent",
                        "TotalNotifications",
                        false, PerfCounter.PerfCounterType.NumberOfItems64);

                    m_NotificationsPerSecondCounter = g_PerformanceCounterFactory.NewInstance("ObrotroBrokerAgent",
                        "NotificationsPerSecond",
                        false, PerfCounter.PerfCounterType.NumberOfItems64);

                    m_MessageCountToPluginsAsynchronous = g_PerformanceCounterFactory.NewInstance("ObrotroBrokerAgent",
                        "MessageCountToPluginsAsynchronous",
                        false, PerfCounter.PerfCounterType.NumberOfItems64);

                    m_MessageCountToBrokerAsynchronous = g_PerformanceCounterFactory.NewInstance("ObrotroBrokerAgent",
                        "MessageCountToBrokerAsynchronous",
                        false, PerfCounter.PerfCounterType.NumberOfItems64);

                    m_TotalMessagePayloadToBrokerAsynchronous = g_PerformanceCounterFactory.NewInstance("ObrotroBrokerAgent",
                        "TotalMessagePayloadToBrokerAsynchronous",
                        false, PerfCounter.PerfCounterType.NumberOfItems64);

                    m_TotalMessagePayloadToPluginsAsynchronous = g_PerformanceCounterFactory.NewInstance("ObrotroBrokerAgent",
                        "TotalMessagePayloadToPluginsAsynchronous",
                        false, PerfCounter.PerfCounterType.NumberOfItems64);

                    m_AverageMessagePayloadToBrokerAsynchronous = g_PerformanceCounterFactory.NewInstance("ObrotroBrokerAgent",
                        "AverageMessagePayloadToBrokerAsynchronous",
                        false, PerfCounter.PerfCounterType.RawFraction);

                    m_AverageMessagePayloadToBrokerBaseAsynchronous = g_PerformanceCounterFactory.NewInstance("ObrotroBrokerAgent",
                        "AverageMessagePayloadToBrokerAsynchronousBase",
                        PerfCounter.PerfCounterType.RawBase);

                    m_AverageMessagePayloadToPluginsAsynchronous = g_PerformanceCounterFactory.NewInstance("ObrotroBrokerAgent",
                        "AverageMessagePayloadToPluginsAsynchronous",
                        false, PerfCounter.PerfCounterType.RawFraction);

                    m_AverageMessagePayloadToPluginsAsynchronousBase = g_PerformanceCounterFactory.NewInstance("ObrotroBrokerAgent",
                        "AverageMessagePayloadToPluginsAsynchronousBase",
                        PerfCounter.PerfCounterType.RawBase);

                    m_MessageCountToPluginsSynchronous = g_PerformanceCounterFactory.NewInstance("ObrotroBrokerAgent",
                        "MessageCountToPluginsSynchronous",
                        false, PerfCounter.PerfCounterType.NumberOfItems64);

                    m_MessageCountToBrokerSynchronous = g_PerformanceCounterFactory.NewInstance("ObrotroBrokerAgent",
                        "MessageCountToBrokerSynchronous",
                        false, PerfCounter.PerfCounterType.NumberOfItems64);

                    m_TotalMessagePayloadToBrokerSynchronous = g_PerformanceCounterFactory.NewInstance("ObrotroBrokerAgent",
                        "TotalMessagePayloadToBrokerSynchronous",
                        false, PerfCounter.PerfCounterType.NumberOfItems64);

                    m_TotalMessagePayloadToPluginsSynchronous = g_PerformanceCounterFactory.NewInstance("ObrotroBrokerAgent",
                        "TotalMessagePayloadToPluginsSynchronous",
                        false, PerfCounter.PerfCounterType.NumberOfItems64);

                    m_AverageMessagePayloadToBrokerSynchronous = g_PerformanceCounterFactory.NewInstance("ObrotroBrokerAgent",
                        "AverageMessagePayloadToBrokerSynchronous",
                        false, PerfCounter.PerfCounterType.RawFraction);

                    m_AverageMessagePayloadToBrokerBaseSynchronous = g_PerformanceCounterFactory.NewInstance("ObrotroBrokerAgent",
                        "AverageMessagePayloadToBrokerSynchronousBase",
                        false, PerfCounter.PerfCounterType.RawBase);

                    m_AverageMessagePayloadToPluginsSynchronous = g_PerformanceCounterFactory.NewInstance("ObrotroBrokerAgent",
                        "AverageMessagePayloadToPluginsSynchronous",
                        PerfCounter.PerfCounterType.RawFraction);

                    m_AverageMessagePayloadToPluginsSynchronousBase = g_PerformanceCounterFactory.NewInstance("ObrotroBrokerAgent",
                        "AverageMessagePayloadToPluginsSynchronousBase",
                        false, PerfCounter.PerfCounterType.RawBase);

                    // Lets reset the current 
                    m_RegistrationCounter.RawValue = 0;
                    m_DeRegistrationCounter.RawValue = 0;
                    m_TotalSessionsCounter.RawValue = 0;
                    m_AppSessionsCounter.RawValue = 0;
                    m_DesktopSessionsCounter.RawValue = 0;
                    m_TotalNotificationsCounter.RawValue = 0;
                    m_NotificationsPerSecondCounter.RawValue = 0;
                    m_MessageCountToBrokerAsynchronous.RawValue = 0;
                    m_MessageCountToPluginsAsynchronous.RawValue = 0;
                    m_TotalMessagePayloadToBrokerAsynchronous.RawValue = 0;
                    m_TotalMessagePayloadToPluginsAsynchronous.RawValue = 0;
                    m_AverageMessagePayloadToBrokerAsynchronous.RawValue = 0;
                    m_AverageMessagePayloadToBrokerBaseAsynchronous.RawValue = 0;
                    m_AverageMessagePayloadToPluginsAsynchronous.RawValue = 0;
                    m_AverageMessagePayloadToPluginsAsynchronousBase.RawValue = 0;
                    m_MessageCountToBrokerSynchronous.RawValue = 0;
                    m_MessageCountToPluginsSynchronous.RawValue = 0;
                    m_TotalMessagePayloadToBrokerSynchronous.RawValue = 0;
                    m_TotalMessagePayloadToPluginsSynchronous.RawValue = 0;
                    m_AverageMessagePayloadToBrokerSynchronous.RawValue = 0;
                    m_AverageMessagePayloadToBrokerBaseSynchronous.RawValue = 0;
                    m_AverageMessagePayloadToPluginsSynchronous.RawValue = 0;
                    m_AverageMessagePayloadToPluginsSynchronousBase.RawValue = 0;

                    // Set only after every open and reset has succeeded.
                    m_PerformanceCountersInstalled = true;
                }

            }
            catch (Exception ex)
            {
                Log.MonitorManager.TraceInformation
                    ("MonitorManager.InitializePerformanceCounters: Failed to initialize Performance Counters - {0}", ex);
                // Keeps the flag false after a failure, so a partly opened set of counters is
                // never used.
                m_PerformanceCountersInstalled = false;
            }
        }

        /// <summary>
        /// Signature for the counter updates passed to ProcessPerformanceCounter.
        /// </summary>
        private delegate void PerformanceCounterAction();

        /// <summary>
        /// Runs the action only when counters are installed and swallows any exception it throws.
        /// The first failure is traced and sent to the event log as a warning, and later failures
        /// are ignored, so a broken counter never stops the notification it is counting.
        /// </summary>
        private void ProcessPerformanceCounter(PerformanceCounterAction performanceCounterAction)
        {
            if (m_PerformanceCountersInstalled)
            {
                try
                {
                    performanceCounterAction();
                }
                catch (Exception ex)
                {
                    if (!m_ErrorEventMessageWritten)
                    {
                        m_ErrorEventMessageWritten = true;
                        Log.MonitorManager.TraceInformation
                            ("MonitorManager.ProcessPerformanceCounter: Failed to increment Performance Counters - {0}", ex);
                        m_InformationManager.EventLogManager.DetectedWarning("AgentStatus", 
                            Obrotro.BrokerAgent.EventLog.EventIds.WarningAgentStatuCheckTimeExpiry, ex.Message);
                    }
                }
            }
        }

        /// <summary>
        /// Raises the running total and the per-second rate by one. Every Add*StateEntry method and
        /// RegistrationEventHandler call this first.
        /// </summary>
        private void IncrementNotificationCounters()
        {
            ProcessPerformanceCounter(
                delegate()
                {
                    m_TotalNotificationsCounter.Increment();
                    m_NotificationsPerSecondCounter.Increment();
                    m_NotificationsPerSecondCounter.NextValue();
                }
                );
        }

        /// <summary>
        /// Called once per LogonCompleteNotification.
        /// </summary>
        private void IncrementTotalSessionCounters()
        {
            ProcessPerformanceCounter(
                delegate()
                {
                    m_TotalSessionsCounter.Increment();
                }
                );
        }


        /// <summary>
        /// Chosen for a completed logon when no app name is non-empty.
        /// </summary>
        private void IncrementDesktopSessionCounters()
        {
            ProcessPerformanceCounter(
                delegate()
                {
                    m_DesktopSessionsCounter.Increment();
                }
                );
        }

        /// <summary>
        /// Chosen for a completed logon with at least one non-empty app name.
        /// </summary>
        private void IncrementAppSessionCounters()
        {
            ProcessPerformanceCounter(
                delegate()
                {
                    m_AppSessionsCounter.Increment();
                }
                );
        }

        /// <summary>
        /// Called on logon complete and on reconnect for leased-connection sessions.
        /// </summary>
        private void IncrementLeasedConnectionCounters()
        {
            ProcessPerformanceCounter(
                delegate()
                {
                    m_LeasedConnectionsCounter.Increment();
                }
                );
        }

        /// <summary>
        /// Undoes IncrementLeasedConnectionCounters on disconnect or logoff for leased-connection
        /// sessions.
        /// </summary>
        private void DecrementLeasedConnectionCounters()
        {
            ProcessPerformanceCounter(
                delegate()
                {
                    m_LeasedConnectionsCounter.Decrement();
                }
                );
        }

        /// <summary>
        /// Called on logon complete when the session parameters mark the session as anonymous.
        /// </summary>
        private void IncrementAnonymousSessionCounters()
        {
            ProcessPerformanceCounter(
                delegate()
                {
                    m_AnonymousSessionsCounter.Increment();
                }
                );
        }

        /// <summary>
        /// Called for NotRegistered registration events.
        /// </summary>
        private void IncrementDeRegistrationCounters()
        {
            ProcessPerformanceCounter(
                delegate()
                {
                    m_DeRegistrationCounter.Increment();
                }
                );
        }

        /// <summary>
        /// Called for RegisteredHard registration events.
        /// </summary>
        private void IncrementRegistrationCounters()
        {
            ProcessPerformanceCounter(
                delegate()
                {
                    m_RegistrationCounter.Increment();
                }
                );
        }

        #endregion

        #region MonitorManager Thread Operations

        /// <summary>
        /// Called by the reaper thread. It removes monitor entries and session data whose keys are
        /// not in the stack manager's current session list; Guid.Empty keys are always kept. For
        /// example, stored keys {A, B, Empty} and a live list {A} remove only B. A null list
        /// changes nothing, and any exception is swallowed.
        /// </summary>
        private void MonitorManagementAuditMethod(DateTime currentUtcTime)
        {
            Log.MonitorManager.TraceInformation("MonitorManagementAuditMethod - Waking up...");
            try
            {
                IList<Guid> sessionKeys = this.m_InformationManager.StackManager.EnumerateSessionKeys(); 

                if (null != sessionKeys)
                {
                    // Except also removes duplicates, and ToList fixes the result before the lock
                    // is taken, so the removal loop does not run while the dictionary's keys are
                    // still being enumerated.
                    var danglingKeys = this.m_MonitorDictionary.Keys.Where(key => key != Guid.Empty).Except(sessionKeys).ToList();

                    // The lock is taken only when there is something to remove.
                    if (danglingKeys.Count() > 0)
                    {
                        lock (this.m_MonitorDictionaryLock)
                        {
                            foreach (Guid danglingKey in danglingKeys)
                            {
                                Log.MonitorManager.TraceInformation(">>BAD-BAD<< Dangling Session sessionKey = {0}", danglingKey);
                                this.m_MonitorDictionary.Remove(danglingKey);
                            }
                        }
                    }

                    // Session data is pruned against the same live list, independently of the
                    // monitor entries, so data for a disconnected but still-listed session is
                    // kept.
                    var danglingSessionDataKeys = this.m_sessionDataDictionary.Keys.Where(key => key != Guid.Empty).Except(sessionKeys).ToList();
                    lock(this.m_sessionDataDictionary)
                    {
                      foreach (Guid danglingKey in danglingSessionDataKeys)
                      {
                        Log.MonitorManager.TraceInformation("MonitorManagement:MonitorManagementAuditMethod Removing SessionData for dangling session sessionKey = {0}", danglingKey);
                        this.m_sessionDataDictionary.Remove(danglingKey);
                      }
                    }
                }
            }	
            catch
            {
                // best effort
            }
        }
        #endregion

        #region IDisposable_Finalizer

        /// <summary>
        /// Calls Dispose(false), which does nothing, because all cleanup runs only on the disposing
        /// path.
        /// </summary>
        ~MonitorManager()
        {
            Dispose(false);
        }
        
        /// <summary>
        /// Dispose unmanaged resources
        /// </summary>
        public void Dispose()
        {
            this.Dispose(true);
            // Once the counters are released there is nothing left for the finalizer to do, so it
            // is suppressed.
            GC.SuppressFinalize(this);
        }
        /// <summary>
        /// Dispose unmanaged resources
        /// </summary>
        /// <param name="disposing">true: disposed manually and managed resources and unmanaged resources; false: only unmanaged resources</param>
        private void Dispose(bool disposing)
        {
            // Only an explicit Dispose() releases anything; the finalizer path skips all of this.
            if (disposing)
            {
                // Makes repeated Dispose calls harmless; the counters are released at most once.
                if (this.m_Disposed)
                {
                    return;
                }

                // Guarded by the installed flag because, without it, some counter fields may be
                // null.
                if (this.m_PerformanceCountersInstalled)
                {
                    // Clean up performance counters
                    m_RegistrationCounter.Dispose();
                    m_DeRegistrationCounter.Dispose();
                    m_TotalSessionsCounter.Dispose();
                    m_AppSessionsCounter.Dispose();
                    m_DesktopSessionsCounter.Dispose();

                    m_TotalNotificationsCounter.Dispose();
                    m_NotificationsPerSecondCounter.Dispose();

                    m_MessageCountToBrokerAsynchronous.Dispose();
                    m_MessageCountToPluginsAsynchronous.Dispose();
                    m_TotalMessagePayloadToBrokerAsynchronous.Dispose();
                    m_TotalMessagePayloadToPluginsAsynchronous.Dispose();
                    m_AverageMessagePayloadToBrokerAsynchronous.Dispose();
                    m_AverageMessagePayloadToBrokerBaseAsynchronous.Dispose();
                    m_AverageMessagePayloadToPluginsAsynchronous.Dispose();
                    m_AverageMessagePayloadToPluginsAsynchronousBase.Dispose();
                    m_MessageCountToBrokerSynchronous.Dispose();
                    m_MessageCountToPluginsSynchronous.Dispose();
                    m_TotalMessagePayloadToBrokerSynchronous.Dispose();
                    m_TotalMessagePayloadToPluginsSynchronous.Dispose();
                    m_AverageMessagePayloadToBrokerSynchronous.Dispose();
                    m_AverageMessagePayloadToBrokerBaseSynchronous.Dispose();
                    m_AverageMessagePayloadToPluginsSynchronous.Dispose();
                    m_AverageMessagePayloadToPluginsSynchronousBase.Dispose();

                    m_LeasedConnectionsCounter.Dispose();
                    m_AnonymousSessionsCounter.Dispose();
                }

                // Set even when the counters were never installed, so later Dispose calls return
                // at once.
                this.m_Disposed = true;
            }
        }
#endregion

    }
}
