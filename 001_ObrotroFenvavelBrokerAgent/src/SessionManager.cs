using System;
using System.Collections.Generic;
using System.Linq;
using Obrotro.Fenvavel.Protocol.Cbp;
using Obrotro.Fenvavel.Protocol.Worker;
using Obrotro.Fenvavel.Protocol.Constants;
using System.Threading;

using Obrotro.BrokerAgent.EventLog;

using Cbp = Obrotro.Fenvavel.Protocol.Cbp;
using Worker = Obrotro.Fenvavel.Protocol.Worker;

namespace Obrotro.Fenvavel.BrokerAgent
{
    /// <summary>
    /// This class is an implementation of the Session Manager interface (ISessionManager) that handles connects and
    /// disconnects (etc.) of interactive sessions.
    /// </summary>
    public class SessionManager : ISessionManager
    {
        /// <summary>
        /// The Stack Manager
        /// </summary>
        private static IStackManager m_StackManager;

        /// <summary>
        /// The Information Manager
        /// </summary>
        private static IInformationManager m_InformationManager;
        
        /// <summary>
        /// The Monitor Manager
        /// </summary>
        private static IMonitorManager m_MonitorManager;

        /// <summary>
        /// Globally initializes the manager class (once at BrokerAgent startup).
        /// </summary>
        /// <param name="informationManager">An Information Manager from which to get infrastructure information.</param>
        public static void Initialize(IInformationManager informationManager)
        {
            // These static fields are shared by every SessionManager instance. They must be set
            // before any operation runs, or the calls below fail with NullReferenceException.
            m_StackManager = informationManager.StackManager;
            m_InformationManager = informationManager;
            m_MonitorManager = informationManager.MonitorManager;
        }

        /// <summary>
        /// Disconnect specified sessions
        /// </summary>
        /// <param name="Sessions">The session that need be disconnected</param>
        /// <returns>
        /// Available assertions on the operation completion are as follows:
        /// - Within <c>SessionList.MaximumWaitTime</c> after the return of this operation, sessions other than the sessions
        /// listed in <c>reply.Failed</c> must have been been disconnected.  The interval for which the VDA must I
        /// have been blocking may be less.  It is determined exclusively by the VDA responding to the client's controlling ICA packets.
        /// - This operation will return within slightly more than <c>SessionList.MaximumWaitTime</c>.  Thus, the fact that it returns is not (by itself) a guarantee that the sessions have been disconnected.
        /// - This operation will return a <c>null</c> for <c>reply.Failed</c> if the operation succeeded for every specified session.
        /// </returns>
        public Worker.Reply Disconnect(Cbp.SessionList sessions)
        {
            try
            {
                SessionOpReason reason;
                if (sessions == null)
                {
                    throw new ArgumentNullException("sessions");
                }

                try
                {
                    // The reason string is matched case-insensitively against SessionOpReason
                    // names. A null, unknown or malformed value falls back to Unspecified instead
                    // of failing the whole request.
                    reason = (SessionOpReason)Enum.Parse(typeof(SessionOpReason), sessions.Reason, true);
                }
                catch
                {
                    reason = SessionOpReason.Unspecified;
                }
                Log.BrokerAgent.TraceInformation("Disconnecting sessions...");
                Worker.Reply reply =ForEachSession(sessions, delegate(Guid sessionKey)
                {
                    // A negative MaximumWaitTime is passed on as TimeSpan.MaxValue, meaning no
                    // limit. Zero or a positive value becomes that many milliseconds; for example,
                    // 5000 becomes 5 seconds.
                    m_StackManager.Disconnect(sessionKey, sessions.MaximumWaitTime >= 0 ? TimeSpan.FromMilliseconds(sessions.MaximumWaitTime) : TimeSpan.MaxValue, reason);
                });

                // Emit event        
                Cde.Events.CdeEvents.BrokerAgentEvents.BrokerAgentDisconnectSessions(CreateSessionList(sessions), reply.FailedSessionKeys != null ? string.Join(",", reply.FailedSessionKeys) : "No failed sessions");
                
                return reply;
            }
            catch (Exception exception)
            {
                Log.BrokerAgent.TraceError("SessionManager.Disconnect: Exception thrown during service action:\n{0}", exception);
                throw;
            }
        }

        /// <summary>
        /// Log off specified sessions
        /// </summary>
        /// <param name="Sessions">sessions that need be logged off</param>
        /// <returns>
        /// Available assertions on the operation completion are as follows:
        /// - Within <c>SessionList.MaximumWaitTime</c> after the return of this operation, sessions other than the sessions
        /// listed in <c>reply.Failed</c> must have been been logged off.  The interval for which the VDA must
        /// have been blocking may be less.  It is determined exclusively by the VDA responding to the client's controlling ICA packets.
        /// - This operation will return within slightly more than <c>SessionList.MaximumWaitTime</c>.  Thus, the fact that it returns is not (by itself) a guarantee that the sessions have been logged off.
        /// - This operation will return a <c>null</c> for <c>reply.Failed</c> if the operation succeeded for every specified session.
        /// </returns>
        public Worker.Reply LogOff(Cbp.SessionList sessions)
        {
            try
            {
                SessionOpReason reason;
                if (sessions == null)
                {
                    throw new ArgumentNullException("sessions");
                }

                try
                {
                    reason = (SessionOpReason)Enum.Parse(typeof(SessionOpReason), sessions.Reason, true);
                }
                catch
                {
                    reason = SessionOpReason.Unspecified;
                }
                
                Log.BrokerAgent.TraceInformation("Log Off sessions...");
                Worker.Reply reply = ForEachSession(sessions, delegate(Guid sessionKey)
                {
                    m_StackManager.LogOff(sessionKey, sessions.MaximumWaitTime >= 0 ? TimeSpan.FromMilliseconds(sessions.MaximumWaitTime) : TimeSpan.MaxValue, reason);
                });

                // Emit event        
                Cde.Events.CdeEvents.BrokerAgentEvents.BrokerAgentLogoffSessions(CreateSessionList(sessions), reply.FailedSessionKeys != null ? string.Join(",", reply.FailedSessionKeys) : "No failed sessions");

                return reply;
                
            }
            catch (Exception exception)
            {
                Log.BrokerAgent.TraceError("SessionManager.LogOff: Exception thrown during service action:\n{0}", exception);
                throw;
            }
        }

        /// <summary>
        /// Start session recording on specified sessions
        /// </summary>
        /// <param name="sessions">sessions that session recording need be started.</param>
        /// <param name="notifyUser">whether need to notify user</param>
        /// <returns>
        /// Available assertions on the operation completion are as follows:
        /// - Within <c>SessionList.MaximumWaitTime</c> after the return of this operation, sessions other than the sessions
        /// listed in <c>reply.Failed</c> must have been been started recorded.  The interval for which the VDA must
        /// have been blocking may be less.  It is determined exclusively by the VDA responding to the client's controlling ICA packets.
        /// - This operation will return within slightly more than <c>SessionList.MaximumWaitTime</c>.  Thus, the fact that it returns is not (by itself) a guarantee that the sessions have been recorded.
        /// - This operation will return a <c>null</c> for <c>reply.Failed</c> if the operation succeeded for every specified session.
        /// </returns>
        public Worker.Reply StartRecording(Cbp.SessionList sessions, bool notifyUser)
        {
            try
            {
                SessionOpReason reason;
                if (sessions == null)
                {
                    throw new ArgumentNullException("sessions");
                }

                try
                {
                    reason = (SessionOpReason)Enum.Parse(typeof(SessionOpReason), sessions.Reason, true);
                }
                catch
                {
                    reason = SessionOpReason.Unspecified;
                }

                Log.BrokerAgent.TraceInformation("StartRecording sessions...");
                Worker.Reply reply = ForEachSession(sessions, delegate(Guid sessionKey)
                {
                    m_StackManager.StartRecording(sessionKey, notifyUser, sessions.MaximumWaitTime >= 0 ? TimeSpan.FromMilliseconds(sessions.MaximumWaitTime) : TimeSpan.MaxValue, reason);
                });

                // Emit event        
                Cde.Events.CdeEvents.BrokerAgentEvents.BrokerAgentStartSessionsRecording(CreateSessionList(sessions), reply.FailedSessionKeys != null ? string.Join(",", reply.FailedSessionKeys) : "No failed sessions");

                return reply;
            }
            catch (Exception exception)
            {
                Log.BrokerAgent.TraceError("SessionManager.StartRecording: Exception thrown during service action:\n{0}", exception);
                throw;
            }
            
        }

        /// <summary>
        /// Stop session recording on specified sessions
        /// </summary>
        /// <param name="sessions">The sessions that session recording need be stopped.</param>
        /// <returns>
        /// Available assertions on the operation completion are as follows:
        /// - Within <c>SessionList.MaximumWaitTime</c> after the return of this operation, sessions other than the sessions
        /// listed in <c>reply.Failed</c> must have been been stopped record.  The interval for which the VDA must
        /// have been blocking may be less.  It is determined exclusively by the VDA responding to the client's controlling ICA packets.
        /// - This operation will return within slightly more than <c>SessionList.MaximumWaitTime</c>.  Thus, the fact that it returns is not (by itself) a guarantee that the sessions have been recorded
        /// - This operation will return a <c>null</c> for <c>reply.Failed</c> if the operation succeeded for every specified session.
        /// </returns>
        public Worker.Reply StopRecording(Cbp.SessionList sessions)
        {
            try
            {
                SessionOpReason reason;
                if (sessions == null)
                {
                    throw new ArgumentNullException("sessions");
                }

                try
                {
                    reason = (SessionOpReason)Enum.Parse(typeof(SessionOpReason), sessions.Reason, true);
                }
                catch
                {
                    reason = SessionOpReason.Unspecified;
                }

                Log.BrokerAgent.TraceInformation("StopRecording sessions...");
                Worker.Reply reply = ForEachSession(sessions, delegate(Guid sessionKey)
                {
                    m_StackManager.StopRecording(sessionKey, sessions.MaximumWaitTime >= 0 ? TimeSpan.FromMilliseconds(sessions.MaximumWaitTime) : TimeSpan.MaxValue, reason);
                });

                // Emit event        
                Cde.Events.CdeEvents.BrokerAgentEvents.BrokerAgentStopSessionsRecording(CreateSessionList(sessions), reply.FailedSessionKeys != null ? string.Join(",", reply.FailedSessionKeys) : "No failed sessions");

                return reply;
            }
            catch (Exception exception)
            {
                Log.BrokerAgent.TraceError("SessionManager.StopRecording: Exception thrown during service action:\n{0}", exception);
                throw;
            }
        }

        /// <summary>
        /// Check if session recording is on the sessions
        /// </summary>
        /// <param name="sessions">the sessions that need to be check session recording.</param>
        /// <returns>
        /// Available assertions on the operation completion are as follows:
        /// - Only check on one session, <c>Sessions.SessionKeys.Count</c> must be 1.
        /// - Within <c>SessionList.MaximumWaitTime</c> after the return of this operation, sessions other than the sessions
        /// listed in <c>reply.Failed</c> must have been been checked for session recording. The interval for which the VDA must
        /// have been blocking may be less.  It is determined exclusively by the VDA responding to the client's controlling ICA packets.
        /// - This operation will return within slightly more than <c>SessionList.MaximumWaitTime</c>.  Thus, the fact that it returns is not (by itself) a guarantee that the sessions have been checked.
        /// - This operation will return a <c>null</c> for <c>reply.Failed</c> if the operation succeeded for every specified session.
        /// </returns>
        public Fenvavel.Protocol.Worker.Reply GetRecordingStatus(Cbp.SessionList sessions)
        {
            try
            {
                if (sessions == null)
                {
                    throw new ArgumentNullException("sessions");
                }

                // Only one session can be takend as input
                if (sessions.SessionKeys.Count > 1)
                {
                    Log.BrokerAgent.TraceError("SessionManager.GetRecordingStatus: More than one session are passed to get recording status: {0}", sessions.SessionKeys.Count);
                    throw new ArgumentException("More than one session are passed to get recording status.");
                }

                SessionOpReason reason;
                try
                {
                    reason = (SessionOpReason)Enum.Parse(typeof(SessionOpReason), sessions.Reason, true);
                }
                catch
                {
                    reason = SessionOpReason.Unspecified;
                }

                Log.BrokerAgent.TraceInformation("GetRecordingStatus sessions...");
                // Unlike the other operations, this runs the action synchronously on the calling
                // thread. MaximumWaitTime is only forwarded to the stack manager, not used as a
                // join timeout.
                Worker.Reply reply = ForOneSession(sessions, delegate(Guid sessionKey, out bool recordingStatus)
                {
                    // The out parameter has to be assigned before the call so that the delegate
                    // compiles. If the stack manager throws, the reported status stays false.
                    recordingStatus = false;
                    m_StackManager.GetRecordingStatus(sessionKey, sessions.MaximumWaitTime >= 0 ? TimeSpan.FromMilliseconds(sessions.MaximumWaitTime) : TimeSpan.MaxValue, reason, out recordingStatus);
                });
                Log.BrokerAgent.TraceInformation("SessionManager.GetRecordingStatus: recording status: {0}", reply.RecordingStatus);

                // Emit event        
                Cde.Events.CdeEvents.BrokerAgentEvents.BrokerAgentGetSessionRecordingStatus(CreateSessionList(sessions), reply.FailedSessionKeys != null ? string.Join(",", reply.FailedSessionKeys) : "No failed sessions");

                return reply;
            }
            catch (Exception exception)
            {
                Log.BrokerAgent.TraceError("SessionManager.GetRecordingStatus: Exception thrown during service action:\n{0}", exception);
                throw;
            }
        }

        /// <summary>
        /// Send message to specified sessions
        /// </summary>
        /// <param name="sessions">the sessions to which the message should be sent.</param>
        /// <param name="message">the message content.</param>
        /// <returns>
        /// Available assertions on the operation completion are as follows:
        /// - Within <c>SessionList.MaximumWaitTime</c> after the return of this operation, sessions other than the sessions
        /// listed in <c>reply.Failed</c> must have been been sent a message.  The interval for which the VDA must
        /// have been blocking may be less.  It is determined exclusively by the VDA responding to the client's controlling ICA packets.
        /// - This operation will return within slightly more than <c>SessionList.MaximumWaitTime</c>.  Thus, the fact that it returns is not (by itself) a guarantee that the sessions have received the message.
        /// - This operation will return a <c>null</c> for <c>reply.Failed</c> if the operation succeeded for every specified session.
        /// </returns>
        public Worker.Reply SendMessage(Cbp.SessionList sessions, Cbp.Message message)
        {
            try
            {
                SessionOpReason reason;
                if (sessions == null)
                {
                    throw new ArgumentNullException("sessions");
                }

                if (message == null)
                {
                    throw new ArgumentNullException("message");
                }

                try
                {
                    reason = (SessionOpReason)Enum.Parse(typeof(SessionOpReason), sessions.Reason, true);
                }
                catch
                {
                    reason = SessionOpReason.Unspecified;
                }

                Log.BrokerAgent.TraceInformation("Send message '{0}' to sessions...", message.Text);

                string sessionIdList;
                if (sessions.SessionKeys != null && sessions.SessionKeys.Count > 0)
                {
                    // Session keys are converted to session ids only for the event log text. Like
                    // ForEachSession, an empty key list means all current sessions.
                    sessionIdList = string.Join(", ", sessions.SessionKeys.Select(key => InformationManager.g_SessionIdKeyConversion.SessionKeyToSessionId(key)));
                }
                else
                {
                    sessionIdList = string.Join(", ", m_InformationManager.StackManager.EnumerateSessionKeys().Select(key => InformationManager.g_SessionIdKeyConversion.SessionKeyToSessionId(key)));
                }

                // Eventlog sending a messaging to sessions
                m_InformationManager.EventLogManager.DetectedInfo(
                        "AgentStatus",
                        EventIds.SendMessageFromCDF,
                        sessionIdList,
                        message.Title,
                        message.Text);

                Worker.Reply reply = ForEachSession(sessions, delegate(Guid sessionKey)
                {
                    // BitMask used to set the icon type for message box from parameter from CDF.
                    uint style = 0x30; // MB_ICONWARNING
                    // The Windows message box icon bit defaults to the warning icon. Any style not
                    // listed below also keeps the warning icon.
                    switch (message.Style)
                    {
                        case MessageStyle.Critical:
                            style = 0x10; // MB_ICONERROR
                            break;
                        case MessageStyle.Information:
                            style = 0x40; // MB_ICONINFORMATION
                            break;
                        case MessageStyle.Question:
                            style = 0x20; // MB_ICONQUESTION
                            break;
                        case MessageStyle.Exclamation:
                            style = 0x30; // MB_ICONWARNING
                            break;
                    }
                    m_StackManager.SendMessage(sessionKey, message.Title, message.Text, style, sessions.MaximumWaitTime >= 0 ? TimeSpan.FromMilliseconds(sessions.MaximumWaitTime) : TimeSpan.MaxValue, reason);
                });

                // Emit event
                Cde.Events.CdeEvents.BrokerAgentEvents.BrokerAgentSendMessage(CreateSessionList(sessions), message.Title, message.Text, reply.FailedSessionKeys != null ? string.Join(",", reply.FailedSessionKeys) : "No failed sessions");

                return reply;
            }
            catch (Exception exception)
            {
                Log.BrokerAgent.TraceError("SessionManager.SendMessage: Exception thrown during service action:\n{0}", exception);
                throw;
            }
        }

        /// <summary>
        /// Restart VDA
        /// </summary>
        /// <param name="request">Get a request from a client</param>
        /// <returns>Get an empty reply to the client</returns>
        public RebootReply Reboot(RebootRequest request)
        {
            // Restart VDA service
            m_StackManager.RestartVda();

            // Emit event
            Cde.Events.CdeEvents.BrokerAgentEvents.BrokerAgentReboot(true);

            // Return empty reply to client
            return new RebootReply();
        }

        /// <summary>
        /// This interface give the controller the opportunity of controling the plugins synchronously.
        /// </summary>
        /// <param name="serviceName">The name of the service that will run the call.</param>
        /// <param name="messages">The list of messages to give the plugin.</param>
        /// <returns>The responses from the plugin, or a single failure response if the plugin manager is not initialized yet.</returns>
        public SynchronousMessageResponseList ExecuteCommands(string serviceName, SynchronousMessageList messages)
        {
            Log.BrokerAgent.TraceEntry("SessionManager.ExecuteCommands");

            if (serviceName == null)
            {
                Log.BrokerAgent.TraceError("SessionManager.ExecuteCommands: ServiceName argument null");
                throw new ArgumentNullException("serviceName");
            }

            if (messages == null)
            {
                Log.BrokerAgent.TraceError("SessionManager.ExecuteCommands: Messages argument null");
                throw new ArgumentNullException("messages");
            }

            SynchronousMessageResponseList result;

            // When the plugin manager is not yet available, the caller gets a single Failure
            // response instead of an exception. The logging and event steps below still run on
            // that response.
            if (m_InformationManager.PluginManager == null)
            {
                Log.BrokerAgent.TraceError("SessionManager.ExecuteCommands: PluginManager not initialized yet");

                result = new SynchronousMessageResponseList
                {
                    ResponseList = new List<SynchronousMessageResponse>
                    {
                        new SynchronousMessageResponse
                        {
                            Status = SuccessStatus.Fail,
                            ErrorMessage = "PluginManager not initialized"
                        }
                    }
                };
            }
            else
            {
                // Sizes are summed as long so that many large payloads cannot overflow int.
                // Messages without a compressed payload count as zero. For example, payloads of
                // 100 and 250 bytes give 350.
                long requestSize = messages.MessageList.Where(message => message.GZippedMessage != null).Sum(message => (long)message.GZippedMessage.Length);
                m_MonitorManager.UpdateSynchronousMessageQueueCounters(requestSize, MessageDirection.MessageToPlugins);
            
                result = m_InformationManager.PluginManager.CallPluginSynchronousMethod(serviceName, messages);

                long responseSize = result.ResponseList.Where(message => message.GZippedMessage != null).Sum(message => (long)message.GZippedMessage.Length);
                // The counter toward the broker receives the request size plus the response size,
                // not the response size alone. For example, a 350-byte request and a 1200-byte
                // response update it with 1550.
                m_MonitorManager.UpdateSynchronousMessageQueueCounters(requestSize + responseSize, MessageDirection.MessageToBroker);
            }

            if (CbpLogging.IsEnabled == true)
            {
                // Success here means every response reports Success. An empty response list counts
                // as success.
                bool success = result.ResponseList.All(o => o.Status == SuccessStatus.Ok);
                CbpLogging.LogCbpExecuteCommands(TracePrefix.AgentTracePrefix, m_InformationManager.ComputerSID, serviceName, success);
            }

            // raise events regarding cbpCommandExec (will record command name of the first message)
            Cde.Events.CdeEvents.BrokerAgentEvents.BrokerAgentExecuteCommands(serviceName, messages.MessageList.First().CommandName);

            Log.BrokerAgent.TraceExit("SessionManager.ExecuteCommands");

            return result;
        }

        /// <summary>
        /// This interface will trigger Delivery Agent to re-register.
        /// </summary>
        /// <param name="request">Re-Register Now Request</param>
        /// <returns>Response</returns>
        public ReRegisterNowReply ReRegisterNow(ReRegisterNowRequest request)
        {
            Log.BrokerAgent.TraceEntry("SessionManager.ReRegisterNow");

            // The reason text is passed along with true and Int32.MaxValue. Their meaning is
            // defined by ReRegisterWithAnyDdc.
            m_InformationManager.RegistrationManager.ReRegisterWithAnyDdc("Broker directed Re-Register Now.", true, Int32.MaxValue);

            Log.BrokerAgent.TraceExit("SessionManager.ReRegisterNow");

            return new ReRegisterNowReply();
        }       

        /// <summary>
        /// A helper routine for <c>Disconnect</c>, <c>LogOff</c>, <c>StartRecording</c>, <c>StopRecording</c>, <c>SendMessage</c>  operations.
        /// </summary>
        /// <param name="Sessions">the session list that need be invoke actor</param>
        /// <param name="actor">an SessionManagement Operation received from client</param>
        /// <returns>A list of sessions were failed to execute the actor operation.</returns>
        private static Obrotro.Fenvavel.Protocol.Worker.Reply ForEachSession(Obrotro.Fenvavel.Protocol.Cbp.SessionList sessions, SessionManagementAction actor)
        {
            Queue<Guid> sessionQueue;

            // An empty or null key list means the action applies to every session the stack
            // manager currently enumerates.
            if (sessions.SessionKeys == null || sessions.SessionKeys.Count == 0)
            {
                sessionQueue = new Queue<Guid>(m_StackManager.EnumerateSessionKeys());
            }
            else
            {
                sessionQueue = new Queue<Guid>(sessions.SessionKeys);
            }

            List<Guid> failedList = new List<Guid>();
            
            Dictionary<Guid, string> failedListWithReason = new Dictionary<Guid, string>();

            // All sessions run one after another on a single background thread, so the caller can
            // bound its wait by MaximumWaitTime. The queue doubles as the lock object and as the
            // record of what has not finished. Both the worker and the caller touch it only under
            // this lock.
            Thread sessionManagementThread = new Thread(() =>
            {
                Guid sessionKey;
                lock (sessionQueue)
                {
                    if (sessionQueue.Count == 0)
                    {
                        return;
                    }

                    // The head key is only peeked here, not dequeued, so it stays counted as
                    // pending. If the join times out while the action is still running, the caller
                    // sees that session as unprocessed and reports it as a Timeout.
                    sessionKey = sessionQueue.Peek();
                }

                while (true)
                {
                    bool sessionOpFailure = false;

                    SessionOpFailure failureReason = 0;

                    // An empty Guid is never passed to the action. It is counted as failed, and
                    // its reason stays at the zero value of SessionOpFailure.
                    if (sessionKey != Guid.Empty)
                    {
                        try
                        {
                            actor(sessionKey);
                        }
                        catch (Exception exception)
                        {
                            Log.BrokerAgent.TraceError("SessionManager.ForEachSession: Caught exception during session manager action on session {0}: {1}", sessionKey, exception);
                            sessionOpFailure = true;

                            if (exception is SessionOperationNotPermitedException)
                            {
                                failureReason = SessionOpFailure.NotAllowed;
                            }
                            else if (exception is SessionNotFoundException)
                            {
                                failureReason = SessionOpFailure.NoSuchSession;
                            }
                            else
                            {
                                failureReason = SessionOpFailure.Unknown;
                            }
                        }
                    }
                    else
                    {
                        sessionOpFailure = true;
                    }

                    lock (sessionQueue)
                    {
                        // This count check matters when the caller clears the queue after a
                        // timeout. In that case the worker must not record the session it just
                        // finished, because the caller has already added it as a Timeout. Adding
                        // the same key twice to the dictionary would throw.
                        if (sessionQueue.Count > 0)
                        {
                            if (sessionOpFailure)
                            {
                                failedList.Add(sessionKey);
                                // A key listed twice in the request keeps the reason of its
                                // last failure.
                                failedListWithReason[sessionKey] = failureReason.ToString();
                            }
                            sessionQueue.Dequeue();
                        }//if Sessions has item
                        if (sessionQueue.Count == 0)
                        {
                            break;
                        }
                        else
                        {
                            sessionKey = sessionQueue.Peek();
                        }
                    }
                }// Loop until done
            });

            sessionManagementThread.Start();
            if (sessions.MaximumWaitTime != 0)
            {
                // A negative wait joins with -1, which blocks until the worker thread ends; a
                // positive value waits that many milliseconds. Zero skips the join entirely, so
                // the caller gets back a reply built while the worker may still be running.
                sessionManagementThread.Join(sessions.MaximumWaitTime < 0 ? -1 : sessions.MaximumWaitTime);
            }// Otherwise, there are no guarantees that the request is processed (sent to the stack) and so, no guarantees about failure.

            Obrotro.Fenvavel.Protocol.Worker.Reply reply = new Obrotro.Fenvavel.Protocol.Worker.Reply();

            lock (sessionQueue)
            {
                // With a non-zero wait, whatever is still queued after the join is reported as a
                // Timeout failure and the queue is cleared. Clearing it under the lock makes the
                // worker see an empty queue at its next lock, so it stops without dequeuing or
                // recording anything more. With a zero wait, nothing is cleared, and the reply
                // only lists failures the worker had already recorded.
                if (sessions.MaximumWaitTime != 0)
                {
                 // All the remaining sessions on the list is considered failed
                    failedList.AddRange(sessionQueue);
                    foreach (Guid sessionKey in sessionQueue)
                    {
                        failedListWithReason[sessionKey] = SessionOpFailure.Timeout.ToString();
                    }       
                    sessionQueue.Clear();
                }

                // The lists are copied so the reply does not share collections with the worker
                // thread. That thread may still be running when the wait was zero.
                reply.FailedSessionKeys = new List<Guid>(failedList);
                reply.FailedSessionKeysWithReason = new Dictionary<Guid, string>(failedListWithReason);

                reply.Failed = new List<string>();
                foreach (var fs in failedList)
                    reply.Failed.Add(fs.ToString());
            }

            return reply;
        }

        /// <summary>
        /// A helper routine for <c>GetRecordingStatus</c> operation.
        /// GetRecordingStatus takes only one session as input. 
        /// </summary>
        /// <param name="Sessions">the session that need be invoke actor</param>
        /// <param name="actor">an SessionManagement Operation received from client</param>
        /// <returns>A list of sessions were failed to execute the actor operation.</returns>
        private static Fenvavel.Protocol.Worker.Reply ForOneSession(Obrotro.Fenvavel.Protocol.Cbp.SessionList sessions, SessionManagementActionWithReturn actor)
        {
            Fenvavel.Protocol.Worker.Reply reply = new Fenvavel.Protocol.Worker.Reply();
            if (sessions.SessionKeys == null)
            {
                Log.BrokerAgent.TraceError("SessionManager.ForOneSession: session list in Null.");
                throw new ArgumentNullException("sessions");
            }

            if (sessions.SessionKeys.Count != 1)
            {
                Log.BrokerAgent.TraceError("SessionManager.ForOneSession: session count not equal to 1.");
                throw new ArgumentException("SessionManager.ForOneSession: session count not equal to 1.");
            }

            List<Guid> failedList = new List<Guid>();
            Dictionary<Guid, string> failedListWithReason = new Dictionary<Guid, string>();
            bool sessionOpFailure = false;
            SessionOpFailure failureReason = 0;
            bool recordingStatus = false;


            Guid sessionKey = sessions.SessionKeys[0];

            try
            {
                // An empty Guid is reported as failed with the zero-value reason, and the
                // recording status stays false.
                if (sessionKey != Guid.Empty)
                {
                    try
                    {
                        actor(sessionKey, out recordingStatus);
                        Log.BrokerAgent.TraceInformation("SessionManager.ForOneSession: recording status on session {0}: {1}", sessionKey, recordingStatus);
                    }
                    catch (Exception exception)
                    {
                        Log.BrokerAgent.TraceError("SessionManager.ForOneSession: Caught exception during session manager action on session {0}: {1}", sessionKey, exception);
                        sessionOpFailure = true;

                        if (exception is SessionOperationNotPermitedException)
                        {
                            failureReason = SessionOpFailure.NotAllowed;
                        }
                        else if (exception is SessionNotFoundException)
                        {
                            failureReason = SessionOpFailure.NoSuchSession;
                        }
                        else
                        {
                            failureReason = SessionOpFailure.Unknown;
                        }
                    }
                }
                else
                {
                    sessionOpFailure = true;
                }

                if (sessionOpFailure)
                {
                    failedList.Add(sessionKey);
                    failedListWithReason.Add(sessionKey, failureReason.ToString());
                }
                Log.BrokerAgent.TraceInformation("SessionManager.ForOneSession: Insert recording status on session {0} into list: {1}", sessionKey, recordingStatus);

                reply.FailedSessionKeys = new List<Guid>(failedList);
                reply.FailedSessionKeysWithReason = new Dictionary<Guid, string>(failedListWithReason);

                // Failed is left empty here even when the session failed. The failure only appears
                // in FailedSessionKeys and FailedSessionKeysWithReason.
                reply.Failed = new List<string>();
                reply.RecordingStatus = recordingStatus;
                Log.BrokerAgent.TraceInformation("SessionManager.ForOneSession: get recording status: {0}", reply.RecordingStatus);
                Log.BrokerAgent.TraceExit("SessionManager.ForOneSession");
                
                return reply;

            }
            catch (Exception exception)
            {
                Log.BrokerAgent.TraceError("SessionManager.ForOnesession: Exception thrown during service action:\n{0}", exception);
                throw;
            }
        }

        private delegate void SessionManagementAction(Guid sessionKey);

        private delegate void SessionManagementActionWithReturn(Guid sessionKey, out bool result);

        /// <summary>
        /// Convert session list to a string separated by comma.
        /// </summary>
        /// <param name="sessions">the sessoin list input by CDF</param>
        /// <returns>the sessionList string</returns>
        private static string CreateSessionList(Obrotro.Fenvavel.Protocol.Cbp.SessionList sessions)
        {
            string sessionList;

            if (sessions == null)
            {
                sessionList = string.Empty;
            }
            else if (sessions.SessionKeys != null && sessions.SessionKeys.Count > 0)
            {
                // Session keys take priority over Sessions. When neither has items, the event
                // receives an empty string.
                sessionList = string.Join(",", sessions.SessionKeys);
            }
            else if (sessions.Sessions != null && sessions.Sessions.Count > 0)
            {
                sessionList = string.Join(",", sessions.Sessions);
            }
            else
            {
                sessionList = string.Empty;
            }

            return sessionList;
        }
    }
}
