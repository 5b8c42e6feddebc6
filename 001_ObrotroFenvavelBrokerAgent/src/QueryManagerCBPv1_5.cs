/*
 * Answers broker queries on the agent: file type associations, the live session list with RDS
 * CALs, user token requests, a test ping, and Start Menu shortcuts with their icons. Initialize
 * stores the information manager and its session parameter and monitor tiers in static fields,
 * which the query methods then read, mostly without null checks. The session query merges three
 * sources into one SessionData list: session keys enumerated by the stack manager, per-session
 * parameter accessors, and outstanding launch requests. It then attaches zipped CAL payloads and
 * marks them replicated. Each handler writes its mode to a shared static state that its logging
 * reports, and raises a diagnostic event.
 */
namespace Obrotro.Fenvavel.BrokerAgent
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics.CodeAnalysis;
    using System.Globalization;
    using System.Linq;
    using Protocol.Cbp;
    using Protocol.Constants;
    using Protocol.Worker;
    using ShortcutDiscovery;

    /// <summary>
    /// All state is held in static fields, so every instance shares the same information manager,
    /// shortcut services and current query mode.
    /// </summary>
    public class QueryManagerCBPv1_5 : IQueryAgent
    {
	    /// <summary>
	    /// Initialize does not assign this or the shortcut factory below; they are read by the two
	    /// Start Menu queries, so they must be set before those queries run.
	    /// </summary>
	    public static IShortcutEnumerator m_ShortcutEnumerator;
	    public static IShortcutFactory m_ShortcutFactory;
	    /// <summary>
	    /// Set by Initialize. Used for the computer SID in logs and to reach the stack,
	    /// registration and notification managers.
	    /// </summary>
	    private static IInformationManager m_InformationManager;
        /// <summary>
        /// Last query mode, written at the start of a handler and read by its CBP logging.
        /// QueryAllFtas and the shortcut queries only read it, so their logs show whichever mode
        /// ran last.
        /// </summary>
        private enum QueryManagerState
        {
            Test,
            QueryAllSessions,
            QueryUsers
        }

        /// <summary>
        /// Static and written without locking, so concurrent handlers can overwrite each other's
        /// mode before it is logged.
        /// </summary>
        private static QueryManagerState m_QueryManagerState;

        #region Local Variables
        /// <summary>
        /// Query Session Parameter tier interface class.
        /// </summary>
        private static IQuerySessionParameters m_SessionParameterQuery;

        /// <summary>
        /// Whether to trace all the session parameters.
        /// </summary>
        private static bool m_TraceSessionParameters;

        /// <summary>
        /// MonitorManager tier interface class.
        /// </summary>
        private static IMonitorManager m_MonitorManager;

        #endregion

        /// <summary>
        /// Initialize the query object by caching settings initialized by the Manager Object
        /// </summary>
        /// <param name="informationManager">Method parameter</param>
        public static void Initialize(IInformationManager informationManager)
        {
            // The other query methods read the three cached references directly, so this
            // assignment must happen before any of them run.
            m_InformationManager = informationManager;
            m_SessionParameterQuery = informationManager.SessionParameterQuery;
            m_MonitorManager = informationManager.MonitorManager;

            // Intialize; 
            var myAccessors = PolicyUtilities.PolicySettingsFactory.CreateAgentParametersAccessors(
                                                                Obrotro.GroupPolicy.Accessors.LockSetting.No,
                                                                Obrotro.GroupPolicy.Accessors.CacheSetting.No);
            // Read once here with caching and locking off; a later policy change takes effect only
            // when Initialize runs again.
            m_TraceSessionParameters = myAccessors.TraceSessionParameters;
        }

        /// <summary>
        /// QueryAllFtas
        /// </summary>        
        /// <param name="request">
        /// The request.
        /// </param>
        /// <returns>
        /// QueryFtasReply
        /// </returns>
        public QueryAllFtasReply QueryAllFtas(QueryAllFtasRequest request)
        {
            // Stays false if anything in the try block throws, so the finally block logs a failed
            // query before the exception propagates.
            bool status = false;

            // Created before the try, so the finally block can always read reply.Extensions; it is
            // still null if the failure came before the list was assigned, and then a count of 0
            // is logged.
            var reply = new QueryAllFtasReply();
            try
            {
                // Create instance of FtaModel
                var ftaModel = new FtaModel();

                // Get collection of Extensions
                IEnumerable<FtaModel.Extension> extensions = ftaModel.QueryExtensions();
                // Assigned before the loop, so a failure partway through logs the count of
                // extensions converted so far.
                reply.Extensions = new List<FtaExtension>();

                // Iterate collection of extensions and add file types to reply
                foreach (FtaModel.Extension extension in extensions)
                {
                    // Each model extension becomes a protocol FtaExtension with an empty FileTypes
                    // list, which the inner loop fills.
                    var ftaExtention = new FtaExtension
                                           {
                                               ExtensionName = extension.Name,
                                               ContentType = extension.ContentType,
                                               PerceivedType
                                                   =
                                                   extension.
                                                   PerceivedType,
                                               FileTypes
                                                   =
                                                   new List
                                                   <FtaFileType>()
                                           };

                    // Copies every file type of the extension field by field into the protocol
                    // type, keeping the order GetFileTypes returns.
                    foreach (FtaFileType ftaFileType in extension.GetFileTypes().Select(fileType => new FtaFileType
                    {
                        Name = fileType.Name,
                        Description = fileType.Description,
                        Edit = fileType.Edit,
                        EditArgs = fileType.EditArgs,
                        EditExecutable = fileType.EditExecutable,
                        Open = fileType.Open,
                        OpenArgs = fileType.OpenArgs,
                        OpenExecutable = fileType.OpenExecutable,
                        Print = fileType.Print,
                        PrintTo = fileType.PrintTo
                    }))
                    {
                        ftaExtention.FileTypes.Add(ftaFileType);
                    }

                    reply.Extensions.Add(ftaExtention);
                }

                // Done, build response with results.
                status = true;
            }
            finally
            {
                // Traces are logged here
                if (CbpLogging.IsEnabled)
                {
                    // Logged only when CBP logging is enabled; the event after the finally block
                    // is raised only if no exception escaped.
                    CbpLogging.LogCbpQueryAllFtas(TracePrefix.AgentTracePrefix,
                                                  m_InformationManager.ComputerSID,
                                                  status,
                                                  m_QueryManagerState.ToString(),
                                                  reply.Extensions != null ? reply.Extensions.Count : 0);
                }
            }
            // The extension count is 0 when the list was never assigned, for example if
            // QueryExtensions threw.
            Cde.Events.CdeEvents.BrokerAgentEvents.BrokerAgentQueryAllFtas(reply.Extensions != null ? reply.Extensions.Count : 0);
            return reply;
        }

        /// <summary>
        /// The Query All Sessions API.  Retrieves all session information known to the agent.
        /// </summary>
        /// <param name="request">
        /// The Query All Sessions query request.
        /// </param>
        /// <returns>
        /// Returns the <see cref="QueryAllSessionsReply"/> response containing the session information known to the agent.
        /// </returns>

        public Obrotro.Fenvavel.Protocol.Cbp.QueryAllSessionsReply QueryAllSessions(Obrotro.Fenvavel.Protocol.Cbp.QueryAllSessionsRequest request) {
            // The internal query catches its own failures and reports them through QueryResult, so
            // the transition below runs whether the result is Success or Failed.
            Obrotro.Fenvavel.Protocol.Cbp.QueryAllSessionsReply result = QueryAllSessionsInternal();
            // Answering a full session query moves the agent's registration to the hard-registered
            // state.
            m_InformationManager.RegistrationManager.TransitionToHardRegistered();
            return result;
        }

        /// <summary>
        /// The Query All Sessions API, second form: the same session information, with the client
        /// addresses as strings (SessionData2).
        /// </summary>
        public QueryAllSessionsReply2 QueryAllSessions2(QueryAllSessionsRequest request)
        {
            // Goes through QueryAllSessions, so the second form also triggers the hard-registered
            // transition.
            QueryAllSessionsReply result = QueryAllSessions(request);
            // Copies the reply field by field. The only change is the client and connected-via IP
            // addresses, which become strings, or null when the address is null. A null
            // SessionData list stays null instead of becoming empty.
            return new QueryAllSessionsReply2
            {
                QueryResult = result.QueryResult,
                SequenceNumber = result.SequenceNumber,
                RdsCals = result.RdsCals,
                SessionData = result.SessionData == null ? null : result.SessionData.Select(s => new SessionData2
                {
                    SessionKey = s.SessionKey,
                    SessionSharingKey = s.SessionSharingKey,
                    Protocol = s.Protocol,
                    IsBrokered = s.IsBrokered,
                    ConnectionState = s.ConnectionState,
                    PreLogoff = s.PreLogoff,
                    AppState = s.AppState,
                    AppStateDuration = s.AppStateDuration,
                    Applications = s.Applications,
                    UserSid = s.UserSid,
                    DisplayUserName = s.DisplayUserName,
                    DisplayDomain = s.DisplayDomain,
                    LogonTime = s.LogonTime,
                    ClientIP = s.ClientIp != null ? s.ClientIp.ToString() : null,
                    ConnectedViaIP = s.ConnectedViaIp != null ? s.ConnectedViaIp.ToString() : null,
                    ClientName = s.ClientName,
                    ClientHardwareId = s.ClientHardwareId,
                    ClientProductId = s.ClientProductId,
                    ClientVersion = s.ClientVersion,
                    ClientBuildNumber = s.ClientBuildNumber,
                    EncryptionLevel = s.EncryptionLevel,
                    DisplayHorizontalResolution = s.DisplayHorizontalResolution,
                    DisplayVerticalResolution = s.DisplayVerticalResolution,
                    IsAnonymous = s.IsAnonymous,
                    ConnectionMode = s.ConnectionMode,
                    SessionToken = s.SessionToken,
                    TenantId = s.TenantId,
                    UserId = s.UserId,
                    IdleDuration = s.IdleDuration
                }).ToList()
            };
        }

        /// <summary>
        /// The Query All Sessions API.  Retrieves all session information known to the agent.
        /// </summary>
        /// <returns>
        /// Returns the <see cref="QueryAllSessionsReply"/> response containing the session information known to the agent.
        /// </returns>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "This only happens within an exception handler and we don't know what the exception is")]
        public static QueryAllSessionsReply QueryAllSessionsInternal()
        {
            // Static, so it can be called without an instance; unlike QueryAllSessions, it does
            // not change the registration state.
            Log.BrokerAgent.TraceInformation("=========>>>>> QueryAgentManager.QueryAllSessions: entry");

            var reply = new QueryAllSessionsReply();
            // Maps a CAL id to its zipped payload. The reply holds this same dictionary, so
            // entries added later appear in the reply.
            var rdsCalXmlCache = new Dictionary<int, byte[]>();
            // CAL ids that had a non-empty payload. Only these are marked replicated once the
            // query succeeds.
            var sendRdsCalsInQueryReplyList = new List<int>();

            bool querySucceeded = false;

            // List of sessions from the audit list.
            var sessionListReply = new List<SessionData>();
            // Keys already in the reply, used to skip duplicate enumerated keys and launch store
            // entries that are already reported.
            var sessionKeysIncluded = new List<Guid>();
            
            try
            {
                // Set first, so the CBP log in the finally block reports QueryAllSessions even if
                // the query fails.
                m_QueryManagerState = QueryManagerState.QueryAllSessions;

                // Attached before any session is added, so the finally block and the failure path
                // see whatever sessions were collected before an error.
                reply.SessionData = sessionListReply;

                // Set the sequence number.
                reply.SequenceNumber = NotificationServiceClassCBPV1_5.IncrementNotifictionSequenceNumber();

                // Create a list of included session keys.
                try
                {
                    // Add the session data reported by the agent
                    // First get the list of sessions from session monitoring
                    var sessionKeys = m_InformationManager.StackManager.EnumerateSessionKeys();
                    // Launch requests still outstanding, keyed by session key. Used below both to
                    // decide whether to report keys without parameters and to add sessions the
                    // stack has not enumerated yet.
                    var launchStoreSessions = LaunchManager.AuditOutstandingLaunchRequests();

                    foreach (Guid sessionKey in sessionKeys)
                    {
                            // Logged for each enumerated key, including duplicates that the check
                            // below skips.
                            Log.BrokerAgent.TraceInformation("=========>>>>> QueryAgentManager.QueryAllSessionsInternal: QueryAllSessions enumerated session key {0}", sessionKey);

                        // A key that AddSessionDataToAuditList dropped is not added to the
                        // included list, so a duplicate of it is processed again.
                        if (!sessionKeysIncluded.Contains(sessionKey))  // There are duplicates on the enumerated session keys.
                        {
                            try
                            {
                                // The accessor is disposed after each key. If creating or reading
                                // it throws, the catch below decides whether to report the session
                                // anyway.
                                using (var sessionParameters =
                                PolicyUtilities.PolicySettingsFactory.CreateSessionParametersAccessor(sessionKey))
                                {
                                    SessionData replySessionData = AddSessionDataToAuditList(sessionKey, 
                                                                                             sessionParameters);
                                    // A null result means the session was dropped for having no
                                    // user name while not connected; its key can still be reported
                                    // from the launch store below.
                                    if (replySessionData != null)
                                    {
                                        sessionKeysIncluded.Add(sessionKey);
                                        sessionListReply.Add(replySessionData);
                                    }
                                }
                            }
                            catch 
                            {
                                // If the session doesn't have matching session parameters and there are outstanding launch store entries
                                // don't report it
                                if (launchStoreSessions != null && launchStoreSessions.Count > 0
                                    && !launchStoreSessions.ContainsKey(sessionKey))
                                {
                                    // Report the connection as connected anyway, since we don't know how much of the session has been set up
                                    Log.BrokerAgent.TraceInformation("    Adding session from enumerated sessions that doesn't have matching session parameters or a launch store entry; sessionKey {0}", sessionKey);
                                    
                                    // Built from the session key alone, since no parameter
                                    // accessor is available for this session.
                                    SessionData sesData = QuerySessionParametersCbpV1_5.CBPv1_5AddSessionParameters(sessionKey);
                                    sesData.ConnectionState = Obrotro.Fenvavel.Protocol.Constants.ConnectionState.Connected.ToString();
                                    sessionKeysIncluded.Add(sessionKey);
                                    sessionListReply.Add(sesData);
                                }
                            }
                        }
                    }

                    // Add sessions from the launch store that don't exist in either session monitoring
                    // or broker session parameters
                    if (launchStoreSessions != null && launchStoreSessions.Count > 0)
                    {
                        // Launch requests that were not reported by the stack or were dropped
                        // above are added here, so a session that is still launching is not
                        // missing from the reply.
                        Log.BrokerAgent.TraceInformation("QueryAgentManager.QueryAllSessionsInternal: Adding unreported pending and connected launch requests");
                        // Add sessions from the launch store that don't exist in either of these two lists, since they may just not be reported
                        // from the Stack Control Manager yet.
                        foreach (var launchStoreSession in launchStoreSessions)
                        {
                            // Skips keys already reported from the stack enumeration, so each
                            // session appears at most once.
                            if (!sessionKeysIncluded.Contains(launchStoreSession.Key))
                            {
                                SessionData sesData = QuerySessionParametersCbpV1_5.CBPv1_5AddSessionParameters(launchStoreSession.Key);
                            
                                // The protocol comes from the launch request's prepare protocol,
                                // mapped to the session protocol name.
                                sesData.Protocol = Obrotro.Fenvavel.BrokerAgent.Stack2Cbp.AgentProtocolToSessionProtocol(launchStoreSession.Value.PrepareProtocol).ToString();
                                // Connect is reported as Connected and PreparingSession as
                                // Disconnected. Any other launch state keeps the connection state
                                // that CBPv1_5AddSessionParameters set.
                                switch (launchStoreSession.Value.State)
                                {
                                    case AgentSessionEvent.Connect:
                                        sesData.ConnectionState = Protocol.Constants.ConnectionState.Connected.ToString();
                                        break;
                                    case AgentSessionEvent.PreparingSession:
                                        sesData.ConnectionState = Protocol.Constants.ConnectionState.Disconnected.ToString();
                                        break;
                                    default:
                                        break;
                                }
                                    
                                if (m_TraceSessionParameters)
                                {
                                    sesData.Trace();
                                }
                            
                                // Uses the key from the built session data; the exit trace counts
                                // this list as the number of returned sessions.
                                sessionKeysIncluded.Add(sesData.SessionKey);
                                sessionListReply.Add(sesData);                                
                            }
                        }
                    }

                    // Include the RDS CALs.
                    reply.RdsCals = rdsCalXmlCache;
                    // A null id array leaves the CAL dictionary empty. A repeated id would make
                    // Dictionary.Add throw, which the outer catch turns into a Failed reply.
                    int[] rdsCalIds = m_InformationManager.StackManager.QueryRdsCalIds();
                    if (rdsCalIds != null)
                    {
                        foreach (var rdsCalId in rdsCalIds)  
                        {
                            byte[] rdsCal = m_InformationManager.StackManager.QueryRdsCal(rdsCalId);                           
                            // CALs whose zipped payload is null or empty are skipped. They are
                            // neither sent nor marked replicated, so a later query tries them
                            // again.
                            byte[] rdsCalXml = AgentSupportMethods.ZipBytePayloadToByte(rdsCal);
                            
                            if (rdsCalXml == null || rdsCalXml.Length == 0)
                            {
                                continue;
                            }

                                rdsCalXmlCache.Add(rdsCalId, rdsCalXml);
                                sendRdsCalsInQueryReplyList.Add(rdsCalId);
                       }
                    }

                    // Done, SUCCESS.
                    reply.QueryResult = QueryAgentResult.Success.ToString();

                    // Marks only the CALs sent in this reply. This runs after QueryResult is set
                    // to Success, so if marking throws, the catch overwrites the result with
                    // Failed.
                    if (sendRdsCalsInQueryReplyList.ToArray().Length != 0)
                    {
                        // Mark the RDS CALs as replicated.
                        m_InformationManager.StackManager.MarkRdsCalsReplicated(sendRdsCalsInQueryReplyList.ToArray());
                    }

                    Log.BrokerAgent.TraceInformation("QueryAgentManager.QueryAllSessionsInternal: Query All Sessions is successful; notifying subscribers.");
                    // Reached only when every step above completed; the CBP log in the finally
                    // block reports this flag.
                    querySucceeded = true;
                } // try 1
                catch (Exception ex)
                {
                    // On failure the reply keeps the sessions and CALs collected before the error,
                    // with QueryResult set to Failed.
                    Log.BrokerAgent.TraceError("QueryAgentManager.QueryAllSessionsInternal: Exception: {0}", ex.ToString());

                    // Fail.
                    reply.QueryResult = QueryAgentResult.Failed.ToString();

                    // Falls back to fixed markers when the information manager or its fields are
                    // null, so this trace cannot throw on a null reference.
                    AoTracing.AoTraceError("STATUS QUERY Query All Sessions Fail: VDA machine SID: {0}, Broker IP addresses: {1}, Error code: {2}", 
                                            m_InformationManager != null && m_InformationManager.ComputerSID != null ? m_InformationManager.ComputerSID : "NULL_INFORMATIONMANAGER OR NULL_COMPUTERSID", 
                                            m_InformationManager != null && m_InformationManager.RegisteredDdcIp != null ? m_InformationManager.RegisteredDdcIp : "NULL_INFORMATIONMANAGER OR NULL_REGISTEREDDDCIP",
                                            ex.GetType());
                }

            } // try
            finally
            {
                // New local transaction unique id
                Guid localTransactionUniqueId = Guid.NewGuid();

                // A fresh id per query links this summary trace to each per-session trace written
                // by the loop below.
                AoTracing.AoTraceInfo("STATUS QUERY Query All Sessions Success: VDA machine SID: {0}, Transaction unique local ID: {1}, Broker IP addresses: {2}", 
                                        m_InformationManager != null && m_InformationManager.ComputerSID != null ? m_InformationManager.ComputerSID : "NULL_INFORMATIONMANAGER OR NULL_COMPUTERSID", 
                                        localTransactionUniqueId.ToString(),
                                        m_InformationManager != null && m_InformationManager.RegisteredDdcIp != null ? m_InformationManager.RegisteredDdcIp : "NULL_INFORMATIONMANAGER OR NULL_REGISTEREDDDCIP");

                // App Logging
                foreach(SessionData sessionData in reply.SessionData)
                {
                    string appList;

                    // Aggregate without a seed throws on an empty sequence, so it is only used
                    // when at least one application exists. Example: apps a with 2 instances and b
                    // with 1 produce "[browserName= a, count=2],[browserName= b, count=1]".
                    if (sessionData.Applications != null && sessionData.Applications.Count > 0)
                    {
                        appList = sessionData.Applications.Select(app => "[browserName= " + app.Key + ", count=" + (app.Value != null ? app.Value.Instances.ToString("G", CultureInfo.InvariantCulture): "NULL_COUNT") + "]").Aggregate((i, j) => i + "," + j);
                    }
                    else
                    {
                        appList = "NO_APPLICATIONS";
                    }

                    // Null string fields are replaced with fixed markers so each per-session line
                    // keeps the same shape.
                    AoTracing.AoTraceInfo("STATUS QUERY Query Session Data: Transaction unique local ID: {0}, Session Key unique ID: {1}, Protocol: {2}, IsBrokered: {3}, AppState: {4}, List of applications and counts: {5}, Client product ID: {6}, Client version/build: {7}, IsAnonymous: {8}, Connection mode: {9}",
                                            localTransactionUniqueId,
                                            sessionData.SessionKey.ToString(),
                                            sessionData.Protocol ?? "NULL_PROTOCOL", 
                                            sessionData.IsBrokered,
                                            sessionData.AppState ?? "NULL_APPSTATE",
                                            appList,
                                            sessionData.ClientProductId.ToString("G", CultureInfo.InvariantCulture),
                                            sessionData.ClientVersion ?? "NULL_CLIENTVERSION",
                                            sessionData.IsAnonymous,
                                            sessionData.ConnectionMode ?? "NULL_CONNECTIONMODE");
                }

                if (CbpLogging.IsEnabled)
                {
                    // Builds one bracketed, comma-separated record per session, joined by
                    // semicolons; applications are written as key:instances pairs joined by "|".
                    var logString = string.Join(";",
                                                reply.SessionData.Select(o =>
                                                "[" +
                                                    o.SessionKey + "," + 
                                                    o.Protocol + "," + 
                                                    o.IsBrokered.ToString() + "," + 
                                                    o.AppState + "," +
                                                    o.LogonTime + "," +
                                                    o.EncryptionLevel + "," +
                                                    o.ClientIp + "," +
                                                    o.ClientName + "," +
                                                    o.ClientVersion + "," +
                                                    o.ClientHardwareId + "," + 
                                                    o.ConnectedViaIp + "," + 
                                                    o.UserSid + "," + 
                                                    o.ConnectionState + "," +
                                                    o.PreLogoff.ToString() + ",{" +
                                                    string.Join("|", o.Applications.Select(a => a.Key + ":" + a.Value.Instances)) + 
                                                    "}," +
                                                    o.DisplayDomain + "," + 
                                                    o.DisplayUserName + "," + 
                                                    o.IsAnonymous.ToString() + 
                                                    o.AppStateDuration + "," +
                                                    o.ConnectionMode +
                                                "]").ToArray());

                    // Reports the success flag, the query mode, the result, the CAL count and the
                    // sequence number with the session records.
                    CbpLogging.LogCbpQueryAllSessions(TracePrefix.AgentTracePrefix,
                                                      m_InformationManager.ComputerSID,
                                                      querySucceeded,
                                                      m_QueryManagerState.ToString(),
                                                      reply.QueryResult,
                                                      reply.RdsCals != null ? reply.RdsCals.Count : 0,
                                                      reply.SequenceNumber,
                                                      logString);
                }                
            } // finally

            // The count is taken from the included key list, which grows together with the session
            // list.
            Log.BrokerAgent.TraceInformation("QueryAgentManager.QueryAllSessionsInternal: Exit -  Returned Session Count: {0}" , sessionKeysIncluded.Count);
            // Joins each SessionData's string form for the event, or uses an empty string when the
            // list is null.
            Cde.Events.CdeEvents.BrokerAgentEvents.BrokerAgentQueryAllSessions(reply.SessionData != null ? string.Join(",", reply.SessionData) : string.Empty, reply.RdsCals != null ? reply.RdsCals.Count : 0, reply.SequenceNumber, reply.QueryResult);
            Log.BrokerAgent.TraceInformation("QueryAgentManager.QueryAllSessions: Exit -  Returned Session Count: {0}", sessionKeysIncluded.Count);
            return reply;
        }

        /// <summary>
        /// Adds the session data to the audit list of sessions.
        /// </summary>
        /// <param name="sessionKey">
        /// Session key Guid for which to add the session data.
        /// </param>
        /// <param name="sessionParmeters">
        /// Interface to the agent's session parameters in the regsitry.
        /// </param>

        private static SessionData AddSessionDataToAuditList(Guid sessionKey, Accessors.ISessionParametersAccessors sessionParmeters)
        {
            // Drop the session data if the user hasn't been set.
            if (String.IsNullOrEmpty(sessionParmeters.UserName) && sessionParmeters.SessionState != Accessors.Session_State.Connected)
            {
                // Sessions that are connected but have no user name are kept; only sessions with
                // no user name that are also not connected are dropped.
                Log.BrokerAgent.TraceError("QueryAgentManager.AddSessionDataToAuditList({0}): No user name associated or session is not in connected state, UserName:'{1}', Session State:{2}", sessionKey, sessionParmeters.UserName ?? "<NOT AVAILABLE>", sessionParmeters.SessionState);
                return null;
            }

            // Tenant and anonymous user ids come from the monitor manager and are folded into the
            // wrapper that the CBP session data is built from.
            TenantAnonymousIds tenantIds = m_MonitorManager.QuerySessionTentantAnonymousUserIds(sessionKey);
            AgentSessionData sessionData = new AgentSessionData(sessionParmeters, sessionKey, tenantIds.TenantId, tenantIds.AnonymousUserId);
            var newSessionData = QuerySessionParametersCbpV1_5.CBPv1_5AddSessionParameters(sessionData);

            // The UserSid is important for matching Session Start and End messages to the same machine/session/user tuple on the broker side.  
            if (String.IsNullOrEmpty(newSessionData.UserSid) && !newSessionData.IsAnonymous)
            {
                // Looked up again only for non-anonymous sessions, since anonymous sessions may
                // carry no SID.
                newSessionData.UserSid = UserSupport.QueryUserSidForSession(newSessionData.SessionKey);
            }

            // A pre-launch session is still returned; only the application merge and app state
            // recalculation below are skipped. App states other than PreLaunch, Active and NoApps
            // also skip both.
            if (String.Compare(newSessionData.AppState, AppState.PreLaunch.ToString(), StringComparison.OrdinalIgnoreCase) == 0)
            {
                Log.BrokerAgent.TraceInformation("QueryAgentManager.AddSessionDataToAuditList({0}): Not reporting pre-launch app", sessionKey);
            }
            else if (String.Compare(newSessionData.AppState, AppState.Active.ToString(), StringComparison.OrdinalIgnoreCase) == 0 ||
                String.Compare(newSessionData.AppState, AppState.NoApps.ToString(), StringComparison.OrdinalIgnoreCase) == 0)
            {
                // Check to see if the process has exited if the user sid is set or the user is anonymous.
                if (!String.IsNullOrEmpty(newSessionData.UserSid) || newSessionData.IsAnonymous)
                {
                    Dictionary<String, AppCount> sessionAppDictionary;
                    // Running applications are merged only when the session has a user SID or is
                    // anonymous. Entries with an empty name are ignored, and an existing
                    // application with the same name is overwritten.
                    if (m_SessionParameterQuery.QuerySessionAppInfo(sessionParmeters, out sessionAppDictionary))
                    {
                        foreach (var enumeratedApp in sessionAppDictionary.Where(sessionApplication => sessionApplication.Key.Length > 0))
                        {
                            
                            newSessionData.Applications[enumeratedApp.Key] = new SessionApplication { Instances = enumeratedApp.Value.Count };
                        }
                    }
                }
                
                // Check to see if we are still actively operating on an application.  Update the 
                // statistics with the running state of the application.
                if (String.IsNullOrEmpty(sessionData.InitialProgram))
                {
                    Log.BrokerAgent.TraceInformation("QueryAgentManager.AddSessionDataToAuditList({0}): Switch AppState from '{1}' to 'Desktop'", sessionKey, newSessionData.AppState);
                    newSessionData.AppState = Obrotro.Fenvavel.Protocol.Constants.AppState.Desktop.ToString();
                }
                else if (newSessionData.Applications.Count == 0)
                {
                    Log.BrokerAgent.TraceInformation("QueryAgentManager.AddSessionDataToAuditList({0}): Switch AppState from '{1}' to 'NoApps'", sessionKey, newSessionData.AppState);
                    newSessionData.AppState = Obrotro.Fenvavel.Protocol.Constants.AppState.NoApps.ToString();
                }
                else
                {
                    Log.BrokerAgent.TraceInformation("QueryAgentManager.AddSessionDataToAuditList({0}): Switch AppState from '{1}' to 'Active'", sessionKey, newSessionData.AppState);
                    newSessionData.AppState = Obrotro.Fenvavel.Protocol.Constants.AppState.Active.ToString();
                }
            }

            Log.BrokerAgent.TraceInformation("=========>>>>> QueryAgentManager.AddSessionDataToAuditList: ClientName '{0}', UserName '{1}', Domain '{2}'",
                newSessionData.ClientName,
                newSessionData.DisplayUserName,
                newSessionData.DisplayDomain);

            DateTime idletime;
            // Only sessions in the idle dictionary get an idle duration. The dictionary's value is
            // the time the session went idle.
            if (SessionMonitoring.IdleSessionDictionary != null && SessionMonitoring.IdleSessionDictionary.TryGetValue(sessionKey, out idletime))
            {
                var idle = (int)(DateTime.UtcNow - idletime).TotalSeconds;
                // Only idle times over 600 seconds are reported. Example: idle since 900 seconds
                // ago sets IdleDuration to 900; idle for 300 seconds leaves the existing value.
                if (idle > 600)
                {
                    newSessionData.IdleDuration = idle;
                }

                // Logs the field's current value, which may predate this call when the threshold
                // was not crossed.
                Log.BrokerAgent.TraceInformation("=========>>>> session idle time for {0} : {1}", newSessionData.SessionKey, newSessionData.IdleDuration);
            }

            if (m_TraceSessionParameters)
            {
                newSessionData.Trace();
            }

            return newSessionData;
        }

        /// <summary>
        /// The Query User Tokens API:
        /// </summary>
        /// <param name="request">
        /// The Query User Tokens API:
        /// </param>
        /// <returns>
        /// Returns the <see cref="QueryUsersReply"/> response containing the user information requested.
        /// </returns>

        public QueryUsersReply QueryUsers(QueryUsersRequest request)
        {
            // The event lists the requested keys, or an empty string when none were given.
            var reply = QueryUsersInternal(request.SessionKeys);
            Cde.Events.CdeEvents.BrokerAgentEvents.BrokerAgentQueryUsers(request.SessionKeys != null ? string.Join(",", request.SessionKeys) : string.Empty, reply.QueryResult);
            return reply;
        }

        /// <summary>
        /// The Query User Tokens API:
        /// </summary>
        /// <param name="sessionKeys">
        /// The query request.
        /// </param>
        /// <returns>
        /// Returns the <see cref="QueryUsersReply"/> response containing the user information requested.
        /// </returns>
        public static QueryUsersReply QueryUsersInternal(IList<Guid> sessionKeys)
        {
            Log.BrokerAgent.TraceInformation("=========>>>>> QueryAgentManager.QueryUsersInternal: entry");
            // Stays false if QueryUserTokens throws; the exception then propagates after the
            // finally block logs the failure.
            bool querySucceeded = false;
            try
            {
                // The reply only reports that the token request was handed to the notification
                // manager; it carries no user data of its own.
                QueryUsersReply reply = new QueryUsersReply { QueryResult = QueryAgentResult.Success.ToString() };
                m_QueryManagerState = QueryManagerState.QueryUsers;

                // The actual token query is delegated here with the caller's key list, which may
                // be null.
                m_InformationManager.NotificationManager.QueryUserTokens(sessionKeys);
                
                reply.QueryResult = QueryAgentResult.Success.ToString();
                querySucceeded = true;

                Log.BrokerAgent.TraceInformation("QueryAgentManager.QueryUsersInternal: exit");
                Log.BrokerAgent.TraceInformation("QueryAgentManager.QueryUsers: exit");
                return reply;
            }
            finally
            {
                // Traces are logged here
                if (CbpLogging.IsEnabled)
                {
                    // A null key list is logged as "<UNKNOWN>".
                    CbpLogging.LogCbpQueryUsers(TracePrefix.AgentTracePrefix,
                                                m_InformationManager.ComputerSID,
                                                querySucceeded,
                                                m_QueryManagerState.ToString(),
                                                sessionKeys != null ? string.Join(",", sessionKeys.Select(p => p).ToArray()) : "<UNKNOWN>");
                }
            }
        }

        /// <summary>
        /// Simple test function.
        /// </summary>        
        public void Test()
        {
            Log.BrokerAgent.TraceInformation("=========>>>>> QueryAgentManager.Test");
            // Marks the shared mode as Test, so later handlers that do not set a mode log Test.
            m_QueryManagerState = QueryManagerState.Test;

            // Traces are logged here
            if (CbpLogging.IsEnabled)
            {
                CbpLogging.LogCbpTest(TracePrefix.AgentTracePrefix,
                                      m_InformationManager.ComputerSID,
                                      true,
                                      m_QueryManagerState.ToString());
            }

            Cde.Events.CdeEvents.BrokerAgentEvents.BrokerAgentTest();
            // Uses the same null fallbacks as the session query, so this trace runs even when
            // Initialize has not been called.
            AoTracing.AoTraceInfo("STATUS QUERY Test Callback Success: VDA machine SID: {0}, Broker IP addresses: {1}", 
                                    m_InformationManager != null && m_InformationManager.ComputerSID != null ? m_InformationManager.ComputerSID : "NULL_INFORMATIONMANAGER OR NULL_COMPUTERSID",
                                    m_InformationManager != null && m_InformationManager.RegisteredDdcIp != null ? m_InformationManager.RegisteredDdcIp : "NULL_INFORMATIONMANAGER OR NULL_REGISTEREDDDCIP");
        }

        /// <summary>
        /// Method to broker agent to querying Start Menu Shortcut information
        /// </summary>
        /// <param name="request">
        /// The query request.
        /// </param>
        /// <returns>A list of start menu shortcut definitions</returns>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        public QueryAllStartMenuShortcutsReply QueryAllStartMenuShortcuts(QueryAllStartMenuShortcutsRequest request)
        {
            Log.BrokerAgent.TraceInformation("=========>>>>> QueryAgentManager.QueryAllStartMenuShortcuts");
            // Stays false on any exception. The reply is still returned, with Shortcuts left null,
            // and the event reports 0 shortcuts.
            bool querySucceeded = false;
            var reply = new QueryAllStartMenuShortcutsReply();

            try
            {
                // Takes a snapshot of the enumeration as an array.
                reply.Shortcuts = m_ShortcutEnumerator.Execute().ToArray();
                querySucceeded = true;
            }
            catch (Exception e)
            {
                Log.BrokerAgent.TraceError("=========>>>>> QueryAgentManager.QueryAllStartMenuShortcuts: Exception:" + e);
            }
            finally
            {
                // Traces are logged here
                if (CbpLogging.IsEnabled)
                {
                    CbpLogging.LogCbpQueryAllStartMenuShortcuts(TracePrefix.AgentTracePrefix,
                                                                m_InformationManager.ComputerSID,
                                                                querySucceeded,
                                                                m_QueryManagerState.ToString(),
                                                                reply.Shortcuts != null ? reply.Shortcuts.Count : 0);
                }
            }
            Cde.Events.CdeEvents.BrokerAgentEvents.BrokerAgentQueryAllStartMenuShortcuts(reply.Shortcuts != null ? reply.Shortcuts.Count : 0);
            return reply;
        }

        /// <summary>
        /// Method to broker agent to querying the icon associated to a specified start menu
        /// </summary>
        /// <param name="request">
        /// The query request.
        /// </param>
        /// <returns>The icon of the requested start menu shortcut</returns>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        public QueryStartMenuShortcutIconReply QueryStartMenuShortcutIcon(QueryStartMenuShortcutIconRequest request)
        {
            // Entry traces are logged here
            Log.BrokerAgent.TraceInformation("=========>>>>> QueryAgentManager.QueryStartMenuShortcutIcon");
            // Separates a rejected path from an exception: both leave the icon null, but only a
            // rejected path sets validationFailed.
            bool querySucceeded = false;
            bool validationFailed = false;
            var reply = new QueryStartMenuShortcutIconReply();
            // Created before the try, so an exception from the factory escapes the method without
            // the logging and event in the finally block.
            var shortcut = m_ShortcutFactory.CreateShortcut(request.ShortcutPath);

            try
            {
                // An icon is returned only for a path that appears in the current shortcut
                // enumeration.
                if (m_ShortcutEnumerator.IsShortcutPathValid(request.ShortcutPath))
                {
                    reply.Icon = shortcut.GetIcon();
                    querySucceeded = true;
                }
                else
                {
                    Log.BrokerAgent.TraceError("=========>>>>> QueryAgentManager.QueryStartMenuShortcutIcon, the requestested shortcut path {0} did not show up as an shortcut in the enumeration, so not returning any icon information", request.ShortcutPath);                    
                    validationFailed = true;
                }
            }
            catch (Exception e)
            {
                Log.BrokerAgent.TraceError("=========>>>>> QueryAgentManager.QueryStartMenuShortcutIcon, Exception:" + e);
            }
            finally
            {
                // Traces are logged here
                if (CbpLogging.IsEnabled)
                {
                    // A null path is logged as a fixed marker, and a missing icon as length 0.
                    CbpLogging.LogCbpQueryStartMenuShortcutIcon(TracePrefix.AgentTracePrefix,
                                                                m_InformationManager.ComputerSID,
                                                                querySucceeded,
                                                                m_QueryManagerState.ToString(),
                                                                request.ShortcutPath ?? "<UNKNONW>",
                                                                validationFailed,
                                                                reply.Icon != null ? reply.Icon.Length : 0L);
                }
                // Raised in the finally block, so it fires on both success and failure, reporting
                // whether a non-empty icon was found.
                Cde.Events.CdeEvents.BrokerAgentEvents.BrokerAgentQueryStartMenuShortcutIcon(request.ShortcutPath, reply.Icon != null && reply.Icon.Length != 0);
            }
            // On failure the reply is returned with a null icon.
            return reply;
        }
    }
}
