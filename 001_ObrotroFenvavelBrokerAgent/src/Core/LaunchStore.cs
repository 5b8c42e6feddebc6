/*
 * Tracks pending launches per session key, from controller prepare through the client's ticket
 * exchange to logon and logoff. SessionKeyEntry objects sit in a dictionary and own LaunchEntry
 * lists. AddLaunchEntry fills them, ExchangeHash and MarkLaunchEntryAsLoggedOnOrReconnected
 * consume them, and PerformSessionArbitration handles ticketless reconnects. Two subscriptions
 * drive cleanup: session notifications mark entries terminated on logoff, and the reaper calls
 * RemoveExpiredEntries to drop stale entries and old brokering tokens. InitializeLaunchStore must
 * run first, because CanAcceptLaunch refuses everything until then. Only the dictionaries and mode
 * fields are guarded by m_Lock; subscription and disposal flags are handled outside it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Obrotro.Fenvavel.Protocol.Cbp;

namespace Obrotro.Fenvavel.BrokerAgent
{
    /// <summary>
    /// Thrown when a launch cannot be stored, for example when its expiration time is out of range.
    /// </summary>
    [Serializable]
    public class LaunchStoreException : Exception
    {
        public LaunchStoreException()
        {
        }

        public LaunchStoreException(string message) : base(message)
        {
        }

        public LaunchStoreException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }

    /// <summary>
    /// The store of pending launches, keyed by session key. A prepare adds a launch entry; the
    /// ticket exchange of the connecting client consumes it; logon, logoff and expiry move the
    /// session key entry through LaunchEntryState. All access is under one lock.
    /// </summary>
    public class LaunchStore : ILaunchStore
    {
        /// <summary>
        /// Brokering tokens are remembered this long, so a replayed prepare is refused.
        /// </summary>
        private static readonly TimeSpan BrokeringTokenRetention = TimeSpan.FromHours(1);

        /// <summary>
        /// In CBP v1 single-session mode launches do not time out; this stands for "no expiry".
        /// </summary>
        private static readonly TimeSpan NoExpiration = TimeSpan.FromDays(3650);

        /// <summary>
        /// May be null; the store then works without notifications or reaper cleanup.
        /// </summary>
        private readonly IInformationManager m_InformationManager;
        private readonly object m_Lock = new object();
        /// <summary>
        /// Keyed by session key; each entry holds that session's pending launches, its exchanged
        /// launch and its life-cycle state.
        /// </summary>
        private readonly Dictionary<Guid, SessionKeyEntry> m_SessionKeyEntries = new Dictionary<Guid, SessionKeyEntry>();
        /// <summary>
        /// Maps each accepted brokering token to the time it was first accepted. Ordinal comparison
        /// makes tokens case-sensitive.
        /// </summary>
        private readonly Dictionary<string, DateTime> m_UsedBrokeringTokens = new Dictionary<string, DateTime>(StringComparer.Ordinal);
        private CbpVersion m_CbpVersion = CbpVersion.UnInitialized;
        private SessionBrokeringMode m_SessionMode = SessionBrokeringMode.UnInitialized;
        /// <summary>
        /// Gates CanAcceptLaunch; set by both initialize methods.
        /// </summary>
        private bool m_Initialized;
        /// <summary>
        /// Guards against subscribing twice when initialization runs more than once.
        /// </summary>
        private bool m_Subscribed;
        private bool m_Disposed;

        public LaunchStore(IInformationManager informationManager)
        {
            m_InformationManager = informationManager;
        }

        #region Initialization

        /// <summary>
        /// Records the CBP version and session mode that AddLaunchEntry uses to choose an expiry,
        /// then subscribes outside the lock.
        /// </summary>
        public void InitializeLaunchStore(CbpVersion cbpVersion, SessionBrokeringMode sessionMode)
        {
            Log.LaunchStore.TraceInformation("LaunchStore.InitializeLaunchStore: CBP {0}, session mode {1}", cbpVersion, sessionMode);
            lock (m_Lock)
            {
                m_CbpVersion = cbpVersion;
                m_SessionMode = sessionMode;
                m_Initialized = true;
            }
            Subscribe();
        }

        /// <summary>
        /// A change of session mode drops the stored launches, because their keys were allocated
        /// for the other mode.
        /// </summary>
        public void ReInitializeLaunchStore(CbpVersion cbpVersion, SessionBrokeringMode sessionMode)
        {
            Log.LaunchStore.TraceInformation("LaunchStore.ReInitializeLaunchStore: CBP {0} -> {1}, session mode {2} -> {3}", m_CbpVersion, cbpVersion, m_SessionMode, sessionMode);
            lock (m_Lock)
            {
                // When the mode stays the same, the stored launches survive and only the version
                // is updated.
                if (m_SessionMode != sessionMode)
                {
                    m_SessionKeyEntries.Clear();
                }
                m_CbpVersion = cbpVersion;
                m_SessionMode = sessionMode;
                m_Initialized = true;
            }
            Subscribe();
        }

        private void Subscribe()
        {
            // Idempotent: the first call after construction subscribes, and later calls return at
            // once.
            if (m_Subscribed || m_InformationManager == null)
            {
                return;
            }
            m_Subscribed = true;
            if (m_InformationManager.NotificationManager != null)
            {
                m_InformationManager.NotificationManager.SubscribeForNotificationsEvents(NotificationEventHandler);
            }
            if (m_InformationManager.ReaperThreadForCleanup != null)
            {
                m_InformationManager.ReaperThreadForCleanup.SubscribeForReaperNotifications(RemoveExpiredEntries);
            }
        }

        #endregion

        #region Launch and session management

        /// <summary>
        /// Refuses a prepare whose brokering token was seen before (a replay) or whose session key
        /// is already terminated.
        /// </summary>
        public bool CanAcceptLaunch(string brokeringToken, ref Guid sessionKey, out string reason)
        {
            lock (m_Lock)
            {
                // Until initialization, every prepare is refused with a reason.
                if (!m_Initialized)
                {
                    reason = "The launch store is not initialized";
                    return false;
                }

                DateTime now = DateTime.UtcNow;
                if (!string.IsNullOrEmpty(brokeringToken))
                {
                    DateTime seen;
                    // A token seen 30 minutes ago is refused. One seen 61 minutes ago passes and
                    // gets a fresh timestamp below, so a later replay is again refused for another
                    // hour.
                    if (m_UsedBrokeringTokens.TryGetValue(brokeringToken, out seen) && now - seen < BrokeringTokenRetention)
                    {
                        reason = "The brokering token was already used";
                        Log.LaunchStore.TraceError("LaunchStore.CanAcceptLaunch({0}): {1}", sessionKey, reason);
                        return false;
                    }
                }

                SessionKeyEntry entry;
                // Only a known, terminated key is refused. Guid.Empty and unknown keys pass this
                // check.
                if (sessionKey != Guid.Empty && m_SessionKeyEntries.TryGetValue(sessionKey, out entry) && entry.State == LaunchEntryState.Terminated)
                {
                    reason = "The session key is terminated";
                    Log.LaunchStore.TraceError("LaunchStore.CanAcceptLaunch({0}): {1}", sessionKey, reason);
                    return false;
                }

                // The token is recorded only after both checks pass, so a refused prepare does not
                // burn its token.
                if (!string.IsNullOrEmpty(brokeringToken))
                {
                    m_UsedBrokeringTokens[brokeringToken] = now;
                }
                reason = string.Empty;
                return true;
            }
        }

        /// <summary>
        /// Returns the given session key on success, or Guid.Empty when an identical live launch is
        /// already pending. Several distinct launches may queue under one key.
        /// </summary>
        public Guid AddLaunchEntry(Guid sessionKey, PrepareRequest launchPrepareRequest, TimeSpan launchExpirationTime, AgentProtocol prepareProtocol, AgentConnectionMode connectionMode)
        {
            if (launchPrepareRequest == null) throw new ArgumentNullException("launchPrepareRequest");

            // Hashes are compared as hyphenated hex strings, for example bytes 0A FF become
            // "0A-FF". Missing hashes become null.
            string ticketHash = HashToString(launchPrepareRequest.TicketHash);
            string launchRefHash = HashToString(launchPrepareRequest.LaunchRefHash);
            // Read outside the lock, so a concurrent re-initialization can change which expiry
            // applies to this call.
            TimeSpan expiration = (m_CbpVersion == CbpVersion.CBPv1 && m_SessionMode == SessionBrokeringMode.SingleSession) ? NoExpiration : launchExpirationTime;

            lock (m_Lock)
            {
                SessionKeyEntry entry;
                // A key seen for the first time always gets a new entry; the duplicate check
                // applies only to existing entries.
                if (!m_SessionKeyEntries.TryGetValue(sessionKey, out entry))
                {
                    entry = new SessionKeyEntry(sessionKey);
                    m_SessionKeyEntries.Add(sessionKey, entry);
                }
                else if (entry.LaunchEntryList.Any(l => l.EntryState == LaunchEntryState.NotExchanged && !l.IsExpired() && l.TicketHash == ticketHash && l.LaunchRefHash == launchRefHash))
                {
                    Log.LaunchStore.TraceError("LaunchStore.AddLaunchEntry({0}): the same launch is already stored", sessionKey);
                    return Guid.Empty;
                }

                var launchEntry = new LaunchEntry(entry, sessionKey, ticketHash, launchRefHash, launchPrepareRequest, DateTime.UtcNow, expiration);
                entry.LaunchEntryList.Add(launchEntry);
                // The newest prepare's protocol and connection mode overwrite the entry's values,
                // and later lookups report them.
                entry.PrepareProtocol = prepareProtocol;
                entry.ConnectionMode = connectionMode;
                // Storing a new launch revives a terminated or invalid key. An entry that is
                // already exchanged or logged on keeps its state.
                if (entry.State == LaunchEntryState.Terminated || entry.State == LaunchEntryState.InvalidEntry)
                {
                    entry.State = LaunchEntryState.NotExchanged;
                }
                Log.LaunchStore.TraceInformation("LaunchStore.AddLaunchEntry({0}): protocol {1}, mode {2}, expires {3}, launches {4}", sessionKey, prepareProtocol, connectionMode, launchEntry.ExpirationTime, entry.LaunchEntryList.Count);
            }
            return sessionKey;
        }

        /// <summary>
        /// Finds the unexchanged, unexpired launch whose ticket hash (or, without a ticket, launch
        /// reference hash) matches. A match is consumed: it leaves the pending launches and its
        /// session key entry must see a logon within exchangeExpiration. Without a match the result
        /// says ExchangeSuccess = false.
        /// </summary>
        public ExchangeResult ExchangeHash(byte[] ticketHash, byte[] launchRefHash, Guid sessionKey, TimeSpan exchangeExpiration)
        {
            string ticket = HashToString(ticketHash);
            string launchRef = HashToString(launchRefHash);
            // Starts as a failed, brokered result carrying the caller's key; only a successful
            // match changes it.
            var result = new ExchangeResult { SessionKey = sessionKey, Brokered = true, ExchangeSuccess = false };

            lock (m_Lock)
            {
                foreach (SessionKeyEntry entry in m_SessionKeyEntries.Values)
                {
                    // Guid.Empty searches every entry; any other key restricts the search to that
                    // entry.
                    if (sessionKey != Guid.Empty && entry.SessionKey != sessionKey)
                    {
                        continue;
                    }
                    LaunchEntry launch = entry.LaunchEntryList.FirstOrDefault(l => l.EntryState == LaunchEntryState.NotExchanged &&
                                                                                   (ticket != null ? l.TicketHash == ticket : (launchRef != null && l.LaunchRefHash == launchRef)));
                    if (launch == null)
                    {
                        continue;
                    }
                    // The first matching launch decides the outcome. If it has expired, it is
                    // discarded and the exchange fails without searching other entries for a fresh
                    // match.
                    if (launch.IsExpired())
                    {
                        Log.LaunchStore.TraceError("LaunchStore.ExchangeHash({0}): the launch expired at {1}", entry.SessionKey, launch.ExpirationTime);
                        entry.LaunchEntryList.Remove(launch);
                        return result;
                    }

                    launch.EntryState = LaunchEntryState.Exchanged;
                    entry.LaunchEntryList.Remove(launch);
                    entry.ExchangedLaunchEntry = launch;
                    // A session that is already logged on is reconnecting, so it keeps its state
                    // and its unlimited expiry. Otherwise a logon must arrive before
                    // ExpirationTime or the reaper removes the entry.
                    if (entry.State != LaunchEntryState.LoggedOn)
                    {
                        entry.State = LaunchEntryState.Exchanged;
                        entry.ExpirationTime = DateTime.UtcNow + exchangeExpiration;
                    }

                    // Reports the entry's own key, which matters when the caller passed
                    // Guid.Empty.
                    result.SessionKey = entry.SessionKey;
                    result.LaunchPrepareRequest = launch.LaunchPrepareRequest;
                    result.ExchangeSuccess = true;
                    result.PrepareProtocol = entry.PrepareProtocol;
                    result.IsReconnect = launch.LaunchPrepareRequest.IsReconnect;
                    result.ConnectionMode = entry.ConnectionMode;
                    result.LocalAccount = launch.LocalAccount;
                    Log.LaunchStore.TraceInformation("LaunchStore.ExchangeHash({0}): exchanged, reconnect {1}", entry.SessionKey, result.IsReconnect);
                    return result;
                }
            }

            Log.LaunchStore.TraceError("LaunchStore.ExchangeHash({0}): no pending launch matches ticket {1} / launch reference {2}", sessionKey, ticket ?? "none", launchRef ?? "none");
            return result;
        }

        /// <summary>
        /// A connection without a ticket goes back to one of the user's sessions that the store
        /// knows as logged on (brokered reconnect); otherwise it is an unbrokered new session.
        /// </summary>
        public ExchangeResult PerformSessionArbitration(string[] userSessions, AgentProtocol protocol)
        {
            lock (m_Lock)
            {
                if (userSessions != null)
                {
                    foreach (string userSession in userSessions)
                    {
                        // Entries are tried in the order the caller lists the user's sessions, and
                        // the first logged-on or post-license-queried one wins. Strings that are
                        // not GUIDs are skipped.
                        Guid key;
                        SessionKeyEntry entry;
                        if (Guid.TryParse(userSession, out key) && m_SessionKeyEntries.TryGetValue(key, out entry) &&
                            (entry.State == LaunchEntryState.LoggedOn || entry.State == LaunchEntryState.PostLicenseQueried))
                        {
                            Log.LaunchStore.TraceInformation("LaunchStore.PerformSessionArbitration: reconnecting to {0}", key);
                            return new ExchangeResult
                            {
                                SessionKey = key,
                                LaunchPrepareRequest = entry.ExchangedLaunchEntry != null ? entry.ExchangedLaunchEntry.LaunchPrepareRequest : null,
                                ExchangeSuccess = true,
                                Brokered = entry.ExchangedLaunchEntry != null,
                                PrepareProtocol = entry.PrepareProtocol,
                                IsReconnect = true,
                                ConnectionMode = entry.ConnectionMode,
                                LocalAccount = entry.ExchangedLaunchEntry != null ? entry.ExchangedLaunchEntry.LocalAccount : null
                            };
                        }
                    }
                }
            }

            Log.LaunchStore.TraceInformation("LaunchStore.PerformSessionArbitration: unbrokered connection over {0}", protocol);
            // The fresh key is not added to the store, so later queries for it find nothing and
            // fall back to defaults.
            return new ExchangeResult
            {
                SessionKey = Guid.NewGuid(),
                ExchangeSuccess = true,
                Brokered = false,
                PrepareProtocol = protocol,
                IsReconnect = false,
                ConnectionMode = AgentConnectionMode.Unbrokered
            };
        }

        /// <summary>
        /// A logon (or reconnect) of a session whose launch was never exchanged, such as an
        /// automatic logon, consumes the pending launch. A logged on entry does not expire.
        /// </summary>
        public void MarkLaunchEntryAsLoggedOnOrReconnected(Guid sessionKey)
        {
            lock (m_Lock)
            {
                SessionKeyEntry entry;
                // Unknown keys are ignored.
                if (!m_SessionKeyEntries.TryGetValue(sessionKey, out entry))
                {
                    return;
                }
                if (entry.ExchangedLaunchEntry == null)
                {
                    // Takes the first queued launch without checking its expiry, since a logon has
                    // actually happened.
                    LaunchEntry pending = entry.LaunchEntryList.FirstOrDefault(l => l.EntryState == LaunchEntryState.NotExchanged);
                    if (pending != null)
                    {
                        entry.LaunchEntryList.Remove(pending);
                        entry.ExchangedLaunchEntry = pending;
                    }
                }
                if (entry.ExchangedLaunchEntry != null)
                {
                    entry.ExchangedLaunchEntry.EntryState = LaunchEntryState.LoggedOn;
                }
                entry.State = LaunchEntryState.LoggedOn;
                // DateTime.MaxValue keeps the Exchanged-expiry rule in RemoveExpiredEntries from
                // ever matching this entry.
                entry.ExpirationTime = DateTime.MaxValue;
                Log.LaunchStore.TraceInformation("LaunchStore.MarkLaunchEntryAsLoggedOnOrReconnected({0})", sessionKey);
            }
        }

        public AgentConnectionMode QuerySessionConnectionMode(Guid sessionKey)
        {
            lock (m_Lock)
            {
                SessionKeyEntry entry = FindEntry(sessionKey);
                // Unknown sessions are reported as Unbrokered.
                return entry != null ? entry.ConnectionMode : AgentConnectionMode.Unbrokered;
            }
        }

        public string QueryLegacySessionId(Guid sessionKey)
        {
            lock (m_Lock)
            {
                SessionKeyEntry entry = FindEntry(sessionKey);
                // An empty string, not null, means the session is unknown.
                return entry != null ? entry.LegacySessionId : string.Empty;
            }
        }

        public IList<ReverseSeamlessApp> QueryRsAppInformation(Guid sessionKey)
        {
            lock (m_Lock)
            {
                PrepareRequest request = LatestPrepareRequest(FindEntry(sessionKey));
                return request != null ? request.ReverseSeamlessApps : null;
            }
        }

        public List<KeyValuePair<string, string>> QueryBrokerSessionProperties(Guid sessionKey)
        {
            lock (m_Lock)
            {
                PrepareRequest request = LatestPrepareRequest(FindEntry(sessionKey));
                return request != null && request.SessionProperties != null ? request.SessionProperties.ToList() : null;
            }
        }

        public string QuerySingleBrokerSessionProperty(Guid sessionKey, string sessionProperty)
        {
            // Takes the lock through QueryBrokerSessionProperties and searches the returned copy
            // after releasing it.
            List<KeyValuePair<string, string>> properties = QueryBrokerSessionProperties(sessionKey);
            if (properties == null)
            {
                return null;
            }
            foreach (var property in properties)
            {
                // Keys match case-insensitively, and the first match wins when several keys differ
                // only in case.
                if (string.Equals(property.Key, sessionProperty, StringComparison.OrdinalIgnoreCase))
                {
                    return property.Value;
                }
            }
            return null;
        }

        public PrepareRequest ReturnExchangedPrepareRequest(Guid sessionKey)
        {
            lock (m_Lock)
            {
                SessionKeyEntry entry;
                // Unlike the Query methods, Guid.Empty is not resolved to a live session here. A
                // launch that is only pending returns null.
                return m_SessionKeyEntries.TryGetValue(sessionKey, out entry) && entry.ExchangedLaunchEntry != null ? entry.ExchangedLaunchEntry.LaunchPrepareRequest : null;
            }
        }

        #endregion

        #region Audit

        public IEnumerable<LaunchStoreAuditEntry> AuditLaunchStore()
        {
            lock (m_Lock)
            {
                // ToList runs the deferred Select while the lock is held; without it, enumeration
                // would read the dictionary after the lock is released.
                return m_SessionKeyEntries.Values.Select(e => new LaunchStoreAuditEntry
                {
                    SessionKey = e.SessionKey,
                    LegacySessionId = e.LegacySessionId,
                    PrepareProtocol = e.PrepareProtocol,
                    State = e.State
                }).ToList();
            }
        }

        /// <summary>
        /// Records the user of the prepare as the local account of the session's pending launches.
        /// </summary>
        public LocalAccount AddLocalMappedAccountUser(PrepareRequest prepareRequest)
        {
            // Without a user name no account is created. Otherwise the account is returned even
            // when the session key is not in the store.
            if (prepareRequest == null || string.IsNullOrEmpty(prepareRequest.UserName))
            {
                return null;
            }
            var account = new LocalAccount
            {
                Username = string.IsNullOrEmpty(prepareRequest.Domain) ? prepareRequest.UserName : prepareRequest.Domain + "\\" + prepareRequest.UserName
            };
            lock (m_Lock)
            {
                SessionKeyEntry entry;
                if (m_SessionKeyEntries.TryGetValue(prepareRequest.SessionKey, out entry))
                {
                    // All pending launches share the same account object. An already exchanged
                    // launch is not updated.
                    foreach (LaunchEntry launch in entry.LaunchEntryList)
                    {
                        launch.LocalAccount = account;
                    }
                }
            }
            return account;
        }

        #endregion

        #region Expiry and session events

        /// <summary>
        /// Drops launches that were not exchanged in time, session key entries left without a logon
        /// after their exchange time ran out, terminated entries and old brokering tokens.
        /// </summary>
        public void RemoveExpiredEntries(DateTime currentUtcTime)
        {
            lock (m_Lock)
            {
                // Both loops enumerate ToList snapshots, because removing from a Dictionary or
                // List while enumerating it directly would throw.
                foreach (SessionKeyEntry entry in m_SessionKeyEntries.Values.ToList())
                {
                    // This drops pending launches by their own expiry, whatever the state of the
                    // session key entry.
                    foreach (LaunchEntry launch in entry.LaunchEntryList.Where(l => l.ExpirationTime < currentUtcTime).ToList())
                    {
                        entry.LaunchEntryList.Remove(launch);
                    }

                    // A NotExchanged entry goes once its last launch has been removed. An
                    // Exchanged entry goes once its logon deadline has passed. Terminated entries
                    // go on the next pass. LoggedOn and other states are kept.
                    bool remove = entry.State == LaunchEntryState.Terminated ||
                                  (entry.State == LaunchEntryState.Exchanged && entry.ExpirationTime < currentUtcTime) ||
                                  (entry.State == LaunchEntryState.NotExchanged && entry.LaunchEntryList.Count == 0);
                    if (remove)
                    {
                        Log.LaunchStore.TraceInformation("LaunchStore.RemoveExpiredEntries: removing {0} in state {1}", entry.SessionKey, entry.State);
                        m_SessionKeyEntries.Remove(entry.SessionKey);
                    }
                }

                // Uses >= so a token is purged exactly when CanAcceptLaunch stops refusing it.
                foreach (var token in m_UsedBrokeringTokens.Where(t => currentUtcTime - t.Value >= BrokeringTokenRetention).Select(t => t.Key).ToList())
                {
                    m_UsedBrokeringTokens.Remove(token);
                }
            }
        }

        /// <summary>
        /// Called by the notification manager. Only logoff and terminate of a known session have an
        /// effect.
        /// </summary>
        private void NotificationEventHandler(NotificationType notificationType, object notificationObject)
        {
            var sessionEntry = notificationObject as NotifySessionEntry;
            if (notificationType != NotificationType.NotifySession || sessionEntry == null)
            {
                return;
            }
            if (sessionEntry.SessionEvent == AgentSessionEvent.Logoff || sessionEntry.SessionEvent == AgentSessionEvent.Terminate)
            {
                lock (m_Lock)
                {
                    SessionKeyEntry entry;
                    if (m_SessionKeyEntries.TryGetValue(sessionEntry.SessionKey, out entry))
                    {
                        // The entry stays until the next reaper pass. Meanwhile CanAcceptLaunch
                        // refuses its key, but AddLaunchEntry can still revive it.
                        entry.State = LaunchEntryState.Terminated;
                        entry.LaunchEntryList.Clear();
                    }
                }
            }
        }

        #endregion

        #region Helpers

        /// <summary>
        /// Returns null for a null or empty array, which ExchangeHash treats as "no hash given".
        /// </summary>
        private static string HashToString(byte[] hash)
        {
            return hash != null && hash.Length > 0 ? BitConverter.ToString(hash) : null;
        }

        /// <summary>
        /// Guid.Empty names the most recent live session (single-session callers use it).
        /// </summary>
        private SessionKeyEntry FindEntry(Guid sessionKey)
        {
            SessionKeyEntry entry;
            if (sessionKey != Guid.Empty)
            {
                return m_SessionKeyEntries.TryGetValue(sessionKey, out entry) ? entry : null;
            }
            // Picks the non-terminated entry with the longest LegacySessionId, breaking ties by
            // ordinal order. For example, "12" beats "9" because it is longer, and "12" beats "10"
            // on the ordinal tie-break.
            return m_SessionKeyEntries.Values.Where(e => e.State != LaunchEntryState.Terminated)
                                             .OrderByDescending(e => e.LegacySessionId.Length)
                                             .ThenByDescending(e => e.LegacySessionId, StringComparer.Ordinal)
                                             .FirstOrDefault();
        }

        private static PrepareRequest LatestPrepareRequest(SessionKeyEntry entry)
        {
            if (entry == null)
            {
                return null;
            }
            if (entry.ExchangedLaunchEntry != null)
            {
                return entry.ExchangedLaunchEntry.LaunchPrepareRequest;
            }
            // Without an exchange, the most recently added pending launch supplies the request.
            LaunchEntry latest = entry.LaunchEntryList.LastOrDefault();
            return latest != null ? latest.LaunchPrepareRequest : null;
        }

        #endregion

        /// <summary>
        /// Idempotent. It unsubscribes first so no notification or reaper callback runs against the
        /// cleared store, then empties the entries. The brokering-token history is kept.
        /// </summary>
        public void Dispose()
        {
            if (m_Disposed)
            {
                return;
            }
            m_Disposed = true;
            if (m_Subscribed && m_InformationManager != null)
            {
                if (m_InformationManager.NotificationManager != null)
                {
                    m_InformationManager.NotificationManager.UnsubscribeForNotificationsEvents(NotificationEventHandler);
                }
                if (m_InformationManager.ReaperThreadForCleanup != null)
                {
                    m_InformationManager.ReaperThreadForCleanup.UnSubscribeForReaperNotifications(RemoveExpiredEntries);
                }
            }
            lock (m_Lock)
            {
                m_SessionKeyEntries.Clear();
            }
        }
    }
}
