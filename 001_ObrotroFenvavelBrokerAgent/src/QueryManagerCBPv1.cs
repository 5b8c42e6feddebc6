/*
 * Answers CBPv1 Get queries from the controller and builds the reply's property list from local
 * session state. The static fields are set once by Initialize, and every instance and thread
 * shares them; Get reads them with no null check, so Initialize must run first. Get validates the
 * request and then branches on QueryId. FTAQuery returns a single FtaModel property. Any other id
 * stores the controller data and sink services the first time they arrive and stamps the reply;
 * GenericWorkerQuery then reports sessions and pending launches, while UserOnlyQuery sends user
 * SIDs and asks for user tokens. The finally block logs the CBP exchange when that logging is
 * enabled.
 */
namespace Obrotro.Fenvavel.BrokerAgent
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Globalization;
    using Obrotro.Fenvavel.FenvavelUtilities;
    using Obrotro.Fenvavel.Protocol.Cbp;
    using Obrotro.Fenvavel.Protocol.Worker;

    /// <summary>
    /// Single instance to query as per specified CBPv1. 
    /// </summary>
    /// <remarks>
    /// All calls are made through WCF and have multiple threads.
    /// </remarks>
    public class QueryManagerCBPv1 : IDynamicDataQuery
    {
        #region static members
        /// <summary>
        /// Shared by all instances and threads, and assigned only in Initialize. It stays null
        /// until Initialize runs, and Get dereferences it on both the main path and the logging
        /// path.
        /// </summary>
        private static IInformationManager m_InformationManager;
        /// <summary>
        /// Copied from informationManager.SessionParameterQuery when Initialize runs, so a later
        /// change to that property on the manager is not seen here.
        /// </summary>
        private static IQuerySessionParameters m_SessionParameterQuery;
        /// <summary>
        /// Supplies Now, whose tick count becomes the reply timestamp in Get.
        /// </summary>
        private static ITimerFactory m_TimerFactory;

        #endregion

        /// <summary>
        /// Initialize with the specified information cache. Win32TimerFactory is used.
        /// </summary>
        /// <param name="cache">Shared singleton information cache.</param>
        public static void Initialize(IInformationManager cache)
        {
            // Public callers always get a Win32TimerFactory, because the overload that takes a
            // factory is private.
            Initialize(cache, new Win32TimerFactory());
        }

        /// <summary>
        /// Initialize with the specified InformationManager and TimerFactory.
        /// </summary>
        /// <param name="informationManager">Shared singleton information cache.</param>
        /// <param name="timerFactory">Timer factory to be set in static instance.</param>
        private static void Initialize(IInformationManager informationManager, ITimerFactory timerFactory)
        {
            m_InformationManager = informationManager;
            m_SessionParameterQuery = informationManager.SessionParameterQuery;
            m_TimerFactory = timerFactory;

            // Runs after the static fields are assigned and is given the same information manager,
            // so both classes share one cache.
            QuerySessionParametersCbv1.Initialize(m_InformationManager);
        }

        /// <summary>
        /// Implement CBPv1 Query which is a Get Querry.
        /// </summary>
        /// <param name="request">Get Request.</param>
        /// <returns>Query result Get Reply.</returns>
        public GetReply Get(GetRequest request)
        {
            Log.BrokerAgent.TraceEntry("QueryManager.Get");

            // Created before the try block so the finally block can read reply.Properties even
            // when validation throws.
            GetReply reply = new GetReply();

            try
            {
                // Throws for a null request, a null property list or a null property entry, and
                // replaces a null Query with an empty one. Once it returns, request and
                // request.Query are non-null.
                ValidateRequest(request);

                #region Debug trace input arguments
                if ((request != null) && (request.Query != null))
                {
                    Log.BrokerAgent.TraceInformation("=========>>>>> QueryManager.Get - query '{0}', {1} properties", request.QueryId, request.Query.Properties.Count);
                }
                #endregion

                // Properties to be filled 
                List<KeyValuePair<string, string>> sendProperties = new List<KeyValuePair<string, string>>();
                // The reply holds the same list object, so anything later added through
                // sendProperties appears in reply.Properties.
                reply.Properties = sendProperties;

                // The QueryId comparison is ordinal and ignores case, so "ftaquery" also selects
                // this branch. This branch skips controller data, callback registration and the
                // timestamp, so reply.Timestamp is left unset.
                if (String.Compare(request.QueryId, "FTAQuery", StringComparison.OrdinalIgnoreCase) == 0)
                {
                    #region Query FTA Query
                    FtaModel ftaModel = new FtaModel();

                    reply.Properties.Add(new KeyValuePair<string, string>("Fta Query Results", ftaModel.ToString()));
                    // Index 0 is the entry just added, because the list was empty before it.
                    Log.BrokerAgentDebug.TraceInformation("Fta data: {0}", reply.Properties[0].Value);
                    #endregion
                }
                else
                {
                    // Store controller data from the FIRST incoming request with ControllerData filled in.
                    if ((m_InformationManager.ControllerData == null) && (request.ControllerData != null))
                    {
                        // Only the first non-null ControllerData is kept; later requests never
                        // overwrite it once it is set.
                        m_InformationManager.ControllerData = request.ControllerData;
                    }

                    #region Initialize callback
                    // Registration callback - DDC's notification callback services. This is a one-time occurance.
                    if (m_InformationManager.NotificationManagerWcfServices == null && request.SinkServices != null && request.SinkServices.Any())
                    {
                        // The whole SinkServices list is stored, but only the first endpoint of
                        // the first service is traced.
                        m_InformationManager.NotificationManagerWcfServices = request.SinkServices;

                        if (request.SinkServices[0].Endpoints != null && request.SinkServices[0].Endpoints.Any())
                        {
                            Log.BrokerAgent.TraceInformation("QueryManager:Get - test - Registration Entry endpoint {0} : {1} : {2}", request.SinkServices[0].Endpoints[0].Address, request.SinkServices[0].Endpoints[0].Binding, request.SinkServices[0].Endpoints[0].Contract);
                        }
                    }
                    #endregion

                    // Timestamp for non-Launch callbacks
                    string sendTimeStamp = m_TimerFactory.Now.Ticks.ToString(CultureInfo.InvariantCulture);
                    // The timestamp is the invariant-culture decimal form of the tick count. For
                    // example, 638000000000000000 ticks gives "638000000000000000". The same
                    // string is passed to the notification setters below.
                    reply.Timestamp = sendTimeStamp;

                    #region Full or User callbacks

                    // A "test" query (compared ignoring case) gets only the timestamp and no
                    // session properties.
                    if (String.Compare(request.QueryId, "test", StringComparison.OrdinalIgnoreCase) != 0)   // Protocol test when RDS is selecting ports, services, etc.
                    {
                        // Both query branches check for null and for zero count before they
                        // enumerate.
                        IList<Guid> sessionGuids = m_InformationManager.StackManager.EnumerateSessionKeys();    // Session keys may be null

                        #region A. GenericWorkerQuery: Full (user disconnect/logout) or User (createsession) callback

                        if (String.Compare(request.QueryId, "GenericWorkerQuery", StringComparison.OrdinalIgnoreCase) == 0)
                        {
                            // Records whether a FullCapacity session was reported; it decides
                            // whether the Available fallback is appended below.
                            bool addedSession = false;

                            NotificationServiceClassCBPV1.SetGenericWorkerNotification(sendTimeStamp);         // for reliable messaging (which is unnecessary )

                            #region A. GenericWorkerQuery: 1. Enum Sessions: FullCapacity callback
                            // With no sessions, the pending-launch audit below is skipped as well,
                            // because it sits inside this block.
                            if ((sessionGuids != null)  && (sessionGuids.Count > 0))
                            {
                                try
                                {
                                    foreach (Guid sessionSessionKey in sessionGuids)
                                    {
                                        Log.BrokerAgent.TraceInformation("QueryManager.Get: GenericWorkerQuery enumerated session key{0}", sessionSessionKey);

                                        #region Query session data (user sid)
                                        AgentSessionData sessionData;
                                        // Keys whose session data comes back null are skipped.
                                        m_SessionParameterQuery.QuerySessionParameterDetails(sessionSessionKey, out sessionData);

                                        if (sessionData != null)
                                        {
                                            string bootstrapSessionGuid;
                                            bool legacySessionGuidFormat;
                                            // Reads any stored legacy id for the key.
                                            // GenericWorkerQuery creates one when none exists,
                                            // whereas UserOnlyQuery skips such sessions.
                                            QuerySessionParametersCbv1.ReadLegacySessionId(sessionSessionKey, out bootstrapSessionGuid, out legacySessionGuidFormat);

                                            if (String.IsNullOrEmpty(bootstrapSessionGuid))
                                            {
                                                bootstrapSessionGuid = QuerySessionParametersCbv1.CreateAndSaveLegacySessionId(sessionSessionKey);
                                            }

                                            Log.BrokerAgent.TraceInformation("QueryManager.Get: GenericWorkerQuery savedLaunchTimeStamp {0}, savedsessionSessionKey {1}", bootstrapSessionGuid, sessionSessionKey);

                                            if (String.IsNullOrEmpty(sessionData.UserSid))
                                            {
                                                // Fills in a missing SID by looking it up from the
                                                // session key before the SID check below.
                                                sessionData.UserSid = UserSupport.QueryUserSidForSession(sessionData.SessionKey);
                                            }
                                            #endregion

                                            // The condition reduces to this: IcaNotifyOnly is off,
                                            // or the session uses the Ica protocol.
                                            if ((!m_InformationManager.IcaNotifyOnly) || ((m_InformationManager.IcaNotifyOnly) && (sessionData.Protocol == Accessors.Protocol.Ica)))
                                            {
                                                if (!String.IsNullOrEmpty(sessionData.UserSid))
                                                {
                                                    // Adds this session's parameters under the key built
                                                    // from its legacy id, with the state FullCapacity.
                                                    QuerySessionParametersCbv1.CBPv1AddSessionParameters(QuerySessionParametersCbv1.CBPv1CreateKey(bootstrapSessionGuid), sessionData, sendProperties, Cbp1WorkerStates.FullCapacity, bootstrapSessionGuid, true);
                                                    addedSession = true;
                                                    // Because of the break, at most one session is
                                                    // reported per query, but pending launches after the
                                                    // loop are still added.
                                                    break;    // Control sessions: exit after adding the first session
                                                }
                                            }
                                        }
                                    }

                                    // Pending Launches: Add LMbootstrap keys
                                    IDictionary<Guid, LaunchManagerAuditEntry> dictionaryPendingLaunches = LaunchManager.AuditOutstandingLaunchRequests();
                                    // Each outstanding launch is reported as a dummy brokered
                                    // session in the Ignore state, keyed by the launch's
                                    // LegacySessionId.
                                    if (dictionaryPendingLaunches != null && dictionaryPendingLaunches.Count > 0)
                                    {
#region For generation of bootstrap dummy session keys for a pending launch after session create callback.
                                        foreach (KeyValuePair<Guid, LaunchManagerAuditEntry> pendingLaunch in dictionaryPendingLaunches)
                                        {
                                            AgentSessionData dummySession = new AgentSessionData();   // bootstrap dummy session
                                            dummySession.IsBrokered = true;
                                            dummySession.SessionKey = pendingLaunch.Key;
                                            // The switch reads Protocol from a freshly constructed
                                            // AgentSessionData, so the result depends on that
                                            // type's default. Ica and Rdp keep their value, and
                                            // any other value becomes Console.
                                            switch (dummySession.Protocol)
                                            {
                                                case Accessors.Protocol.Ica: dummySession.Protocol = Accessors.Protocol.Ica; break;
                                                case Accessors.Protocol.Rdp: dummySession.Protocol = Accessors.Protocol.Rdp; break;
                                                default: dummySession.Protocol = Accessors.Protocol.Console; break;
                                            }
                                            string pendingLaunchBootstrapSessionGuid = pendingLaunch.Value.LegacySessionId;

                                            // These entries never set addedSession, so a reply
                                            // holding only pending launches still gets
                                            // Workstation.State=Available appended.
                                            QuerySessionParametersCbv1.CBPv1AddSessionParameters(QuerySessionParametersCbv1.CBPv1CreateKey(pendingLaunchBootstrapSessionGuid), dummySession, sendProperties, Cbp1WorkerStates.Ignore, pendingLaunchBootstrapSessionGuid, true);
                                        }
                                    }
#endregion
                                }
                                catch (Exception exSession)
                                {
                                    // Errors during enumeration are traced and swallowed.
                                    // Properties added before the error stay in the reply, and the
                                    // Available fallback still applies.
                                    Log.BrokerAgent.TraceError("QueryManagetr Get exception {0}", exSession);
                                }
                            }

                            // Should add at least one session - otherwise broker refuses to call generic callback again
                            if (!addedSession)
                            {
                                // Example: two sessions, neither with a resolvable SID, add
                                // nothing, so the reply gets the single entry
                                // Workstation.State=Available.
                                sendProperties.Add(new KeyValuePair<string, string>("Workstation.State", Cbp1WorkerStates.Available));
                            }
                            #endregion

                            // A GenericQuery is or is equivalent to the DDC's registration request.
                            // As long as this agent does not take the initiative to re-register (only the DDC can re-register us unless we actually re-register),
                            // we are registered.
                            m_InformationManager.RegistrationManager.TransitionToHardRegistered();

                        }
                        #endregion
                        #region B. UserOnlyQuery: User (user logon) callback
                        else if (String.Compare(request.QueryId, "UserOnlyQuery", StringComparison.OrdinalIgnoreCase) == 0)
                        {
                            // Records this query's timestamp before any session data is gathered.
                            NotificationServiceClassCBPV1.SetUserOnlyQueryNotification(sendTimeStamp);                  // for reliable messaging (which is unnecessary )

                            #region For each session, call query user session parameters and call query user tokens back to controller
                            if (sessionGuids != null && sessionGuids.Count > 0)
                            {
                                // UserOnly callback for every session
                                foreach (Guid sessionKey in sessionGuids)
                                {
                                    // Empty session keys are skipped.
                                    if (sessionKey != Guid.Empty)
                                    {
                                        // and have a valid ClientSessionID (All existing sessions)
                                        string bootstrapSessionGuid;
                                        bool legacySessionGuidFormat;
                                        // Unlike the GenericWorkerQuery branch, no legacy id is
                                        // created here, so a session without one is not reported.
                                        QuerySessionParametersCbv1.ReadLegacySessionId(sessionKey, out bootstrapSessionGuid, out legacySessionGuidFormat);

                                        if (!String.IsNullOrEmpty(bootstrapSessionGuid))
                                        {
                                            Log.BrokerAgent.TraceInformation("QueryManager.Get: UserOnlyQuery savedLaunchTimeStamp {0}, savedsessionSessionKey {1}",
                                                bootstrapSessionGuid, sessionKey);

                                            string sessionSid;
                                            // A session is reported only if all three checks pass:
                                            // it has a legacy id, its key verifies, and its user
                                            // SID lookup succeeds.
                                            if (!String.IsNullOrEmpty(bootstrapSessionGuid) &&
                                                m_SessionParameterQuery.VerifySessionKey(sessionKey) &&
                                                m_SessionParameterQuery.QuerySessionUserSid(sessionKey, out sessionSid))
                                            {
                                                // The property name is the session's CBPv1 key
                                                // followed by ".UserSid".
                                                QuerySessionParametersCbv1.CBPv1ConditionallyAddDataToSend(sendProperties, QuerySessionParametersCbv1.CBPv1CreateKey(bootstrapSessionGuid), ".UserSid", sessionSid);

                                                Log.BrokerAgent.TraceInformation("QueryManager.Get: UserOnlyQuery have valid session {0}", sessionKey);

                                                // Send user sids, user tokens and session parameters
                                                List<Guid> validSessionKeys = new List<Guid> { sessionKey };
                                                // Tokens are requested one session at a time, each
                                                // with a single-element list.
                                                m_InformationManager.NotificationManager.QueryUserTokens(validSessionKeys);
                                            }
                                        }
                                    }
                                }
                            }
                            #endregion
                        }
                        #endregion
                    }
                    #endregion

                    #region Debug trace the output
                    // Traces every reply property. The FTA branch does not reach this loop.
                    foreach (var kvp in sendProperties)
                    {
                        Log.BrokerAgent.TraceInformation("          {0} : {1}", kvp.Key, kvp.Value);
                    }
                    #endregion
                }

                // Traced only on success; on an exception the catch block traces the error
                // instead.
                Log.BrokerAgent.TraceExit("QueryManager.Get");
            }
            catch (Exception e)
            {
                Log.BrokerAgent.TraceError("QueryManager.Get: Exception thrown during service action:\n{0}", e);
                // Rethrows with the original stack; the finally block still logs the exchange
                // first.
                throw;
            }
            finally
            {
                #region CBP logging
                // Runs on both success and failure. Query properties are joined with commas, and
                // reply pairs are written as key=value joined with semicolons, e.g.
                // [("A","1"),("B","2")] gives "A=1;B=2". The boolean records whether the reply had
                // any properties.
                if (CbpLogging.IsEnabled)
                {
                    CbpLogging.LogCbpGet(TracePrefix.AgentTracePrefix, m_InformationManager.ComputerSID, request.QueryId, string.Join(",", request.Query.Properties.ToArray()),
                        reply.Properties != null && reply.Properties.Count > 0,
                        reply.Properties != null ? string.Join(";", reply.Properties.Select(x => x.Key + "=" + x.Value).ToArray()) : string.Empty);
                }
                #endregion
            }

            return reply;
        }

        /// <summary>
        /// Throws a plain Exception on a null request, a null property list or any null property. A
        /// null Query is not an error; it is replaced in place on the caller's request object.
        /// </summary>
        private static void ValidateRequest(GetRequest request)
        {
            if (request == null)
            {
                Log.BrokerAgent.TraceError("QueryManager.ValidateRequest - request is null");
                throw new Exception("request is null");
            }

            if (request.Query == null)
            {
                // A missing Query is treated as an empty query, so later code can read
                // Properties.Count without a null check.
                request.Query = new QueryExpression { Properties = new List<string>() };
            }
            if (request.Query.Properties == null)
            {
                Log.BrokerAgent.TraceError("QueryManager.ValidateRequest - request's query properties is null");
                throw new Exception("Request's Query Expression's Property is null");
            }
            // One null entry rejects the whole request, while an empty property list is accepted.
            if (request.Query.Properties.Any(property => property == null))
            {
                Log.BrokerAgent.TraceError("QueryManager.ValidateRequest - request's query properties contains null");
                throw new Exception("Request's Query Expression contains Property which is null");
            }
        }

        /// <summary>
        /// CBPv1 Workstation State values. 
        /// In CBP 2.0, other state values may be specified by the worker and echoed exactly back by CBP controller.
        /// CBP 1.0 constrains the controller to take specific actions when the state is specified as one of the following values.
        /// </summary>
        private static class Cbp1WorkerStates
        {
            /// <summary>
            /// Query Reply data indicates no brokered session has been launched or is active.
            /// Note that brokered Console (VC) sessions should transition to Full or User as the VC viewer transitions.
            /// </summary>
            public const string Available = "Available";

            /// <summary>
            /// Query Reply data indicates at least one brokered session has been launched or is active.
            /// </summary>
            public const string FullCapacity = "FullCapacity";

            /// <summary>
            /// Query Reply data indicates that there are sessions but none brokered by Broker. 
            /// </summary>
            public const string Ignore = "Ignore";
        }
    }
}
