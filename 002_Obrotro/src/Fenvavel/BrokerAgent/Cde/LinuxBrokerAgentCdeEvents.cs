/*
 * Turns each broker agent diagnostic event into one informational line on the BrokerAgent trace
 * module. Every event method passes Write its event name and two parallel arrays, field names and
 * boxed values, in the same order. Write joins them as "CDE <event>: name=value, name=value".
 * Trace is the only method that bypasses Write; it logs free text as "CDE Trace: <text>". No state
 * is kept between calls, so the methods can be called in any order.
 */
using System.Text;

namespace Obrotro.Fenvavel.BrokerAgent.Cde.Events
{
    /// <summary>
    /// The agent's diagnostic events. Linux has no event channel for them, so each becomes one line of
    /// the agent trace: "CDE Event: name=value, ...".
    /// </summary>
    public class LinuxBrokerAgentCdeEvents : IBrokerAgentCdeEvents
    {
        /// <summary>
        /// Free text skips Write, so it carries no event name and no name=value pairs. The "CDE
        /// Trace:" prefix is all that marks it.
        /// </summary>
        public void Trace(string trace)
        {
            Log.BrokerAgent.TraceInformation("CDE Trace: {0}", trace);
        }

        /// <summary>
        /// Example: CPUUsage, 80, 60 and 10 log "CDE LoadIndexUpdateThresholdExceeded:
        /// ruleName=CPUUsage, newLoadIndex=80, lastReportedLoadIndex=60,
        /// loadIndexUpdateThreshold=10". The values are reported as given and are not compared
        /// here.
        /// </summary>
        public void LoadIndexUpdateThresholdExceeded(string ruleName, int newLoadIndex, int lastReportedLoadIndex, int loadIndexUpdateThreshold)
        {
            Write("LoadIndexUpdateThresholdExceeded", new[] { "ruleName", "newLoadIndex", "lastReportedLoadIndex", "loadIndexUpdateThreshold" }, new object[] { ruleName, newLoadIndex, lastReportedLoadIndex, loadIndexUpdateThreshold });
        }

        /// <summary>
        /// A null state appends nothing, so the line ends with "lastReportedState=" and no value.
        /// </summary>
        public void WorkerStateChanged(string newState, string lastReportedState)
        {
            Write("WorkerStateChanged", new[] { "newState", "lastReportedState" }, new object[] { newState, lastReportedState });
        }

        /// <summary>
        /// A one-field event gets a single space after the colon and no comma, as in "CDE
        /// ServerFullyLoaded: ruleName=Disk".
        /// </summary>
        public void ServerFullyLoaded(string ruleName)
        {
            Write("ServerFullyLoaded", new[] { "ruleName" }, new object[] { ruleName });
        }

        public void LoadRuleChanged(string ruleName)
        {
            Write("LoadRuleChanged", new[] { "ruleName" }, new object[] { ruleName });
        }

        public void MaxNumberOfSessionsChanged(int newMax, int lastReportedMax)
        {
            Write("MaxNumberOfSessionsChanged", new[] { "newMax", "lastReportedMax" }, new object[] { newMax, lastReportedMax });
        }

        public void ConcurrentLogonsToleranceChanged(int newTolerance, int lastReportedTolerance)
        {
            Write("ConcurrentLogonsToleranceChanged", new[] { "newTolerance", "lastReportedTolerance" }, new object[] { newTolerance, lastReportedTolerance });
        }

        public void RdsMaintenanceModeChanged(string newRdsMode, string lastReportedRdsMode)
        {
            Write("RdsMaintenanceModeChanged", new[] { "newRdsMode", "lastReportedRdsMode" }, new object[] { newRdsMode, lastReportedRdsMode });
        }

        /// <summary>
        /// Bools print as True or False. For example, attemptCount 3 with no fallback ends the line
        /// with "attemptCount=3, fallbackToNonAutoListOfDdcs=False".
        /// </summary>
        public void BrokerAgentRegisterStart(string siteDiscoveryMethod, string listOfDDCs, string listOfSids, string badControllers, int attemptCount, bool fallbackToNonAutoListOfDdcs)
        {
            Write("BrokerAgentRegisterStart", new[] { "siteDiscoveryMethod", "listOfDDCs", "listOfSids", "badControllers", "attemptCount", "fallbackToNonAutoListOfDdcs" }, new object[] { siteDiscoveryMethod, listOfDDCs, listOfSids, badControllers, attemptCount, fallbackToNonAutoListOfDdcs });
        }

        public void BrokerAgentRegisterSuccess(string registeredDdc)
        {
            Write("BrokerAgentRegisterSuccess", new[] { "registeredDdc" }, new object[] { registeredDdc });
        }

        public void BrokerAgentRegisterFailure(int failureCount)
        {
            Write("BrokerAgentRegisterFailure", new[] { "failureCount" }, new object[] { failureCount });
        }

        public void BrokerAgentDeRegister(string reason)
        {
            Write("BrokerAgentDeRegister", new[] { "reason" }, new object[] { reason });
        }

        /// <summary>
        /// The only field is a bool, so the line is either "brokerSupportsCbp1_5=True" or
        /// "brokerSupportsCbp1_5=False".
        /// </summary>
        public void BrokerAgentProbe(bool brokerSupportsCbp1_5)
        {
            Write("BrokerAgentProbe", new[] { "brokerSupportsCbp1_5" }, new object[] { brokerSupportsCbp1_5 });
        }

        public void Ping2Now(string ping2Reason)
        {
            Write("Ping2Now", new[] { "ping2Reason" }, new object[] { ping2Reason });
        }

        public void Ping2Sent(bool success)
        {
            Write("Ping2Sent", new[] { "success" }, new object[] { success });
        }

        public void BrokerAgentValidate(string ticket, string launchRef, string sessionKey, string validationResult)
        {
            // Names and values are paired by index, so both arrays must list the fields in the
            // same order. Swapping entries on one side mislabels the values without any error.
            Write("BrokerAgentValidate", new[] { "ticket", "launchRef", "sessionKey", "validationResult" }, new object[] { ticket, launchRef, sessionKey, validationResult });
        }

        public void BrokerAgentValidateApp(string browserName, string result)
        {
            Write("BrokerAgentValidateApp", new[] { "browserName", "result" }, new object[] { browserName, result });
        }

        public void BrokerAgentGetIcons(int numberOfIconsToFetch, int numberOfIconsFetched)
        {
            Write("BrokerAgentGetIcons", new[] { "numberOfIconsToFetch", "numberOfIconsFetched" }, new object[] { numberOfIconsToFetch, numberOfIconsFetched });
        }

        public void BrokerAgentGetResourceDetails(string browserName, bool result)
        {
            Write("BrokerAgentGetResourceDetails", new[] { "browserName", "result" }, new object[] { browserName, result });
        }

        /// <summary>
        /// With seven fields this is the second-longest line, after BrokerAgentPrepareSession's
        /// eight. sequenceNumber is a long and prints in full.
        /// </summary>
        public void BrokerAgentLogon(string sessionKey, long sequenceNumber, bool isBrokered, string displayUserName, string clientName, bool logonComplete, bool result)
        {
            Write("BrokerAgentLogon", new[] { "sessionKey", "sequenceNumber", "isBrokered", "displayUserName", "clientName", "logonComplete", "result" }, new object[] { sessionKey, sequenceNumber, isBrokered, displayUserName, clientName, logonComplete, result });
        }

        public void BrokerAgentLogonComplete(string sessionKey, long sequenceNumber, bool result)
        {
            Write("BrokerAgentLogonComplete", new[] { "sessionKey", "sequenceNumber", "result" }, new object[] { sessionKey, sequenceNumber, result });
        }

        public void BrokerAgentUserNotify(string sessionKey, long sequenceNumber, bool logonComplete, string userSid, bool result)
        {
            Write("BrokerAgentUserNotify", new[] { "sessionKey", "sequenceNumber", "logonComplete", "userSid", "result" }, new object[] { sessionKey, sequenceNumber, logonComplete, userSid, result });
        }

        public void BrokerAgentReconnect(string sessionKey, long sequenceNumber, bool isBrokered, string clientName, bool result)
        {
            Write("BrokerAgentReconnect", new[] { "sessionKey", "sequenceNumber", "isBrokered", "clientName", "result" }, new object[] { sessionKey, sequenceNumber, isBrokered, clientName, result });
        }

        public void BrokerAgentDisconnect(string sessionKey, long sequenceNumber, bool result)
        {
            Write("BrokerAgentDisconnect", new[] { "sessionKey", "sequenceNumber", "result" }, new object[] { sessionKey, sequenceNumber, result });
        }

        public void BrokerAgentPrelogoff(string sessionKey, long sequenceNumber, bool result)
        {
            Write("BrokerAgentPrelogoff", new[] { "sessionKey", "sequenceNumber", "result" }, new object[] { sessionKey, sequenceNumber, result });
        }

        public void BrokerAgentTerminate(string sessionKey, long sequenceNumber, string terminateReason, bool result)
        {
            Write("BrokerAgentTerminate", new[] { "sessionKey", "sequenceNumber", "terminateReason", "result" }, new object[] { sessionKey, sequenceNumber, terminateReason, result });
        }

        public void BrokerAgentAppChange(string sessionKey, long sequenceNumber, string appState, bool result)
        {
            Write("BrokerAgentAppChange", new[] { "sessionKey", "sequenceNumber", "appState", "result" }, new object[] { sessionKey, sequenceNumber, appState, result });
        }

        public void BrokerAgentNotify(string queryId)
        {
            Write("BrokerAgentNotify", new[] { "queryId" }, new object[] { queryId });
        }

        /// <summary>
        /// sessionsReturned and result are caller strings, while numberOfRdsCalsReturned is an int
        /// count. All three print as given.
        /// </summary>
        public void BrokerAgentQueryAllSessions(string sessionsReturned, int numberOfRdsCalsReturned, long sequenceNumber, string result)
        {
            Write("BrokerAgentQueryAllSessions", new[] { "sessionsReturned", "numberOfRdsCalsReturned", "sequenceNumber", "result" }, new object[] { sessionsReturned, numberOfRdsCalsReturned, sequenceNumber, result });
        }

        public void BrokerAgentQueryUsers(string userSessionsRequested, string result)
        {
            Write("BrokerAgentQueryUsers", new[] { "userSessionsRequested", "result" }, new object[] { userSessionsRequested, result });
        }

        /// <summary>
        /// Only the count is logged, not the items, so an empty result shows as
        /// "numberOfFtasReturned=0".
        /// </summary>
        public void BrokerAgentQueryAllFtas(int numberOfFtasReturned)
        {
            Write("BrokerAgentQueryAllFtas", new[] { "numberOfFtasReturned" }, new object[] { numberOfFtasReturned });
        }

        public void BrokerAgentQueryAllStartMenuShortcuts(int numberOfShortcutsReturned)
        {
            Write("BrokerAgentQueryAllStartMenuShortcuts", new[] { "numberOfShortcutsReturned" }, new object[] { numberOfShortcutsReturned });
        }

        public void BrokerAgentQueryStartMenuShortcutIcon(string shortcutPath, bool iconReturned)
        {
            Write("BrokerAgentQueryStartMenuShortcutIcon", new[] { "shortcutPath", "iconReturned" }, new object[] { shortcutPath, iconReturned });
        }

        /// <summary>
        /// Events with no fields pass empty arrays, so Write's loop never runs and the line is just
        /// "CDE BrokerAgentTest:". BrokerAgentCancelSession and BrokerAgentReRegisterNow behave the
        /// same way.
        /// </summary>
        public void BrokerAgentTest()
        {
            Write("BrokerAgentTest", new string[0], new object[0]);
        }

        /// <summary>
        /// result is a string here, so it prints as the caller's text rather than as True or False.
        /// </summary>
        public void BrokerAgentPrepareSession(string sessionKey, bool isReconnect, string launchToken, string brokeringToken, string userName, string domainName, bool isAnonymous, string result)
        {
            Write("BrokerAgentPrepareSession", new[] { "sessionKey", "isReconnect", "launchToken", "brokeringToken", "userName", "domainName", "isAnonymous", "result" }, new object[] { sessionKey, isReconnect, launchToken, brokeringToken, userName, domainName, isAnonymous, result });
        }

        public void BrokerAgentCancelSession()
        {
            Write("BrokerAgentCancelSession", new string[0], new object[0]);
        }

        public void BrokerAgentSet(string listOfDDCs, string listOfSids, string desktopCatalogName, string desktopGroupName, string result)
        {
            Write("BrokerAgentSet", new[] { "listOfDDCs", "listOfSids", "desktopCatalogName", "desktopGroupName", "result" }, new object[] { listOfDDCs, listOfSids, desktopCatalogName, desktopGroupName, result });
        }

        /// <summary>
        /// Each session list arrives as one preformatted string. Values are not quoted or escaped,
        /// so a ", " inside a list cannot be told apart from Write's field separator.
        /// </summary>
        public void BrokerAgentDisconnectSessions(string disconnectedSessions, string failedSessions)
        {
            Write("BrokerAgentDisconnectSessions", new[] { "disconnectedSessions", "failedSessions" }, new object[] { disconnectedSessions, failedSessions });
        }

        public void BrokerAgentLogoffSessions(string logoffedSessions, string failedSessions)
        {
            Write("BrokerAgentLogoffSessions", new[] { "logoffedSessions", "failedSessions" }, new object[] { logoffedSessions, failedSessions });
        }

        public void BrokerAgentSendMessage(string sessionsToSendMessagesTo, string messageTitle, string messageContent, string failedSessions)
        {
            Write("BrokerAgentSendMessage", new[] { "sessionsToSendMessagesTo", "messageTitle", "messageContent", "failedSessions" }, new object[] { sessionsToSendMessagesTo, messageTitle, messageContent, failedSessions });
        }

        /// <summary>
        /// Only the outcome is logged: result=True or result=False, with no detail.
        /// </summary>
        public void BrokerAgentReboot(bool result)
        {
            Write("BrokerAgentReboot", new[] { "result" }, new object[] { result });
        }

        public void BrokerAgentExecuteCommands(string serviceName, string messages)
        {
            Write("BrokerAgentExecuteCommands", new[] { "serviceName", "messages" }, new object[] { serviceName, messages });
        }

        public void BrokerAgentReRegisterNow()
        {
            Write("BrokerAgentReRegisterNow", new string[0], new object[0]);
        }

        /// <summary>
        /// The three session-recording events share one shape: a string of affected sessions
        /// followed by failedSessions.
        /// </summary>
        public void BrokerAgentStartSessionsRecording(string startSessionsRecorded, string failedSessions)
        {
            Write("BrokerAgentStartSessionsRecording", new[] { "startSessionsRecorded", "failedSessions" }, new object[] { startSessionsRecorded, failedSessions });
        }

        public void BrokerAgentStopSessionsRecording(string stopSessionsRecorded, string failedSessions)
        {
            Write("BrokerAgentStopSessionsRecording", new[] { "stopSessionsRecorded", "failedSessions" }, new object[] { stopSessionsRecorded, failedSessions });
        }

        public void BrokerAgentGetSessionRecordingStatus(string sessionRecordingStatus, string failedSessions)
        {
            Write("BrokerAgentGetSessionRecordingStatus", new[] { "sessionRecordingStatus", "failedSessions" }, new object[] { sessionRecordingStatus, failedSessions });
        }

        /// <summary>
        /// values must hold at least as many items as names, or values[i] throws
        /// IndexOutOfRangeException; extra values are ignored. A null value appends nothing after
        /// its equals sign.
        /// </summary>
        private static void Write(string name, string[] names, object[] values)
        {
            var line = new StringBuilder("CDE ").Append(name).Append(':');
            for (int i = 0; i < names.Length; i++)
            {
                // Trace for BrokerAgentDisconnect("k1", 5, true): i=0 adds " sessionKey=k1", i=1
                // adds ", sequenceNumber=5", and i=2 adds ", result=True". The line becomes "CDE
                // BrokerAgentDisconnect: sessionKey=k1, sequenceNumber=5, result=True".
                line.Append(i == 0 ? " " : ", ").Append(names[i]).Append('=').Append(values[i]);
            }
            // The finished line is the argument of a fixed "{0}" format, so braces inside any
            // value stay literal and are not parsed as format items.
            Log.BrokerAgent.TraceInformation("{0}", line.ToString());
        }
    }
}
