/*
 * Runs a background thread that periodically sends Ping2 heartbeat requests to a controller over a
 * ControllerConnection. Each request carries load-balancing values, worker and maintenance state,
 * PvD progress, VDA metadata, idle-session times, a key validation request and queued plugin
 * command messages. HeartbeatInitialize must run first to store dependencies, create the wait
 * handles and pick the single- or multi-session load routine; StartHeartbeat then launches the
 * thread, and StopHeartbeat or Dispose ends it. The thread wakes on a timeout or on events set by
 * RdsMaintenanceModeChange, PvdModeChange and SendImmediateHeartbeat, and decides whether that
 * pass must send. Replies update the ping periods, acknowledge what was sent and queue controller
 * messages for plugins. A rejected ping or an exception ends the loop and raises HeartbeatFailure
 * on a separate thread.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using Obrotro.Fenvavel.BrokerAgent.Accessors;
using Obrotro.Fenvavel.BrokerAgent.Cde.Events;
using Obrotro.Fenvavel.Protocol.Cbp;
using Obrotro.Fenvavel.Protocol.Constants;
using Obrotro.BrokerAgent.EventLog;
using Obrotro.Fenvavel.Protocol.Controller;

namespace Obrotro.Fenvavel.BrokerAgent
{
    /// <summary>
    /// Heartbeat for the CBP v1.5 protocol; an instance tracks one heartbeat thread at a time in
    /// m_HeartBeatThread.
    /// </summary>
    public sealed class AgentHeartBeatCBPv1_5 : ICbpAgentHeartBeat
    {
        /// <summary>
        /// Reason for the current pass of the heartbeat loop. Its name is passed to CDE events and
        /// CBP logging through ToString, so renaming a member changes what those logs show.
        /// </summary>
        private enum DoPing2Values
        {
            /// <summary>
            /// Only the initial value; each wake-up of the loop replaces it before it is used.
            /// </summary>
            DoNotDoPing2,
            DoPing2FirstTime,
            /// <summary>
            /// A timeout before the maximum period has passed. The pass sends nothing unless the
            /// checks inside the lock replace it with a more specific reason.
            /// </summary>
            DoPing2NotMaxPeriod,
            DoPing2MaxPeriod,
            DoRdsMaintenanceModePing2,
            DoSendUrgentCommandQueuePing2,
            DoPing2TerminateThread,
            DoPing2SendLoadRules,
            /// <summary>
            /// Set on a timeout that would otherwise be skipped, when worker availability changes
            /// or metadata is present.
            /// </summary>
            DoWorkerStatePing2,
            DoImmediatePing2,
            DoPvdStatusPing2
        }

        // Maximum number of bytes to send to the controller in command queue messages
        private const int MaxCommandQueueSendByteCount = 524288;

        /// <summary>
        /// Set only by Dispose(true), so a second Dispose call returns at once; the finalizer path
        /// never sets it.
        /// </summary>
        private bool m_Disposed;

        /// <summary>
        /// Chosen in HeartbeatInitialize by brokering mode. It supplies the load, session limits,
        /// maintenance mode and PvD values for each ping, and receives the update threshold and
        /// acknowledgements from successful replies.
        /// </summary>
        private ILoadBalancing m_LoadBalancingRoutine;

        /// <summary>
        /// Set by StartHeartbeat after the thread starts; the thread raises HeartbeatFailure at
        /// exit only when this is true.
        /// </summary>
        private bool m_HeartbeatRunning;

        /// <summary>
        /// Held by the heartbeat thread while it queries, builds and sends a ping, and by
        /// StopHeartbeat while it signals termination, so the two never overlap.
        /// </summary>
        private readonly object m_Ping2Lock = new object();
        /// <summary>
        /// Manual-reset, so it stays signalled once set. It is index 0 in the WaitAny array, and
        /// WaitAny reports the lowest signalled index, so termination wins over any other pending
        /// event.
        /// </summary>
        private ManualResetEvent m_TerminateHeartbeatThreadEvent;
        /// <summary>
        /// Auto-reset events: each wakes one wait of the thread and clears itself, so several Set
        /// calls before the thread wakes produce a single ping.
        /// </summary>
        private AutoResetEvent m_RdsMaintenanceModeChangedEvent;
        private AutoResetEvent m_PvdModeChangedEvent;
        private AutoResetEvent m_SendImmediateHeartbeat;
        /// <summary>
        /// Cleared by StopHeartbeat so that a later Stop or Dispose does not join the same thread
        /// again.
        /// </summary>
        private Thread m_HeartBeatThread;
        private string m_ControllerName;
        private ControllerConnection<IRegistrar> m_Connection;
        private string m_ComputerSID;
        private IInformationManager m_InformationManager;
        private IMonitorManager m_MonitorManager;
        private IVdaMetadata m_VdaMetaData;
        /// <summary>
        /// Supplied to HeartbeatInitialize and invoked from a separate thread after the loop ends
        /// on a rejected ping or an exception.
        /// </summary>
        private event EventHandler HeartbeatFailure;
        private string m_RegistrarLocation;
        /// <summary>
        /// Sent as WorkerId in every Ping2Request.
        /// </summary>
        private string m_ConnectionId;
        /// <summary>
        /// When true, plugin command queue messages are neither collected for the ping nor used to
        /// trigger an urgent ping.
        /// </summary>
        private bool m_LhcActive;

        /// <summary>
        /// SingleSession mode reports the worker as either available (0) or not available (1)
        /// MultiSession mode reports the worker as either ready (0) or not ready (1)
        /// RecoveryMode reports the worker as recovery mode (2)
        /// PvdInitialize reports the worker as Initializing (3)
        /// PvdFailed reports the worker as Failed (4)
        /// The worker is initialized as 1 because we don't know if the worker is up yet
        /// </summary>
        private WorkerState m_WorkerState = WorkerState.SingleSession_NotAvailable;

        /// <summary>
        /// Created only for multi-session brokering on a server OS; while null, pings carry no
        /// idle-session times.
        /// </summary>
        private ISessionMonitoring m_SessionMonitorRoutine;

        /// <summary>
        /// Initialize the heartbeat connection
        /// </summary>
        /// <param name="stackSessionMode"></param>
        /// <param name="registrarLocation"></param>
        /// <param name="informationManager"></param>
        public void HeartbeatInitialize(IInformationManager informationManager, string computerSid, string registrarLocation, SessionBrokeringMode stackSessionMode, string controllerName, int intervalMillis, string connectionId, EventHandler heartbeatFailure, bool lhcActive, IVdaMetadata vdaMetaData)
        {
            // Must run before StartHeartbeat. It creates the terminate event that StartHeartbeat
            // resets and the thread waits on, and the load-balancing routine that the thread
            // queries.
            m_ComputerSID = computerSid;
            m_InformationManager = informationManager;
            m_MonitorManager = informationManager.MonitorManager;
            m_RegistrarLocation = registrarLocation;
            m_ConnectionId = connectionId;
            HeartbeatFailure = heartbeatFailure;
            m_ControllerName = controllerName;
            m_LhcActive = lhcActive;
            m_VdaMetaData = vdaMetaData;
            // Every event starts unsignalled, so the thread's first wake-up is the 5-second
            // timeout unless a change or a stop is signalled first.
            m_TerminateHeartbeatThreadEvent = new ManualResetEvent(false);
            m_RdsMaintenanceModeChangedEvent = new AutoResetEvent(false);
            m_SendImmediateHeartbeat = new AutoResetEvent(false);
            m_PvdModeChangedEvent = new AutoResetEvent(false);

            // Multi-session mode always gets the multi-session load routine, but idle-session
            // monitoring only when the OS is Server; for any other OS value the monitor field
            // keeps its current value.
            if (stackSessionMode == SessionBrokeringMode.MultiSession)
            {
                m_LoadBalancingRoutine = new LoadBalancingMultiSession(this, m_InformationManager.EventLogManager);
                switch (InformationManager.g_BrokerAgentOS)
                {
                    case BrokerAgentOS.Server:
                        m_SessionMonitorRoutine = new SessionMonitoring(m_InformationManager.StackManager, true);
                        break;
                }
            }
            else
            {
                // Single-session mode never reports idle-session times.
                m_LoadBalancingRoutine = new LoadBalancingSingleSession(this, m_InformationManager.EventLogManager);
                m_SessionMonitorRoutine = null;
            }
        }
        
        /// <summary>
        /// Start the heartbeat connection to the specified registrar
        /// </summary>
        /// <param name="connection">healthy controller connection</param>
        public void StartHeartbeat(ControllerConnection<IRegistrar> connection)
        {
            // The thread calls ValidateChannel and then Channel.Ping2 on this connection for every
            // send. The registrar location and controller name taken from it replace the values
            // given to HeartbeatInitialize and appear in the failure warnings.
            m_Connection = connection;
            m_RegistrarLocation = connection.RegistrarLocation;
            m_ControllerName = connection.ControllerName;
            // Clears a terminate signal left by an earlier StopHeartbeat; without this the new
            // thread would get index 0 on its first wait and exit at once.
            m_TerminateHeartbeatThreadEvent.Reset();
            m_HeartBeatThread = new Thread(SendHeartbeatCbpV15Thread) { Name = "Hearbeat Thread CBPV1.5" };
            m_HeartBeatThread.Start();
            m_HeartbeatRunning = true;
        }

        /// <summary>
        /// Blocks until the heartbeat thread has exited. It must not be called from the heartbeat
        /// thread itself, since joining the current thread never returns.
        /// </summary>
        public void StopHeartbeat()
        {
            Log.BrokerAgent.TraceEntry("AgentHeartBeatCBPv1_5.StopHeartbeat");

            Thread heartBeatThread = null;
            bool stopping = false;
            // prevent ping2 during RRI
            lock (m_Ping2Lock)
            {
                // Null only after Dispose has closed the event; in that case Stop does nothing.
                if (m_TerminateHeartbeatThreadEvent != null)
                {
                    Log.BrokerAgent.TraceInformation("AgentHeartBeatCBPv1_5.StopHeartbeat: Stopping Heartbeat");
                    // The thread sees this at its next WaitAny. No ping can be running at this
                    // moment, because this code holds m_Ping2Lock.
                    m_TerminateHeartbeatThreadEvent.Set();
                    heartBeatThread = m_HeartBeatThread;
                    // Taking the reference and nulling the field under the lock means only one
                    // StopHeartbeat caller joins the thread.
                    m_HeartBeatThread = null;
                    stopping = true;
                }
            }

            // The join runs outside the lock so the thread can finish a ping it has begun.
            if (heartBeatThread != null)
            {
                heartBeatThread.Join();
            }
            if (stopping)
            {
                Log.BrokerAgent.TraceInformation("AgentHeartBeatCBPv1_5.StopHeartbeat: Heartbeat should be stopped at this point");
            }

            Log.BrokerAgent.TraceExit("AgentHeartBeatCBPv1_5.StopHeartbeat");
        }
        
        /// <summary>
        /// Windows maintenance mode for RDS machines changed
        /// </summary>
        public void RdsMaintenanceModeChange()
        {
            // Only signals the thread; the ping itself runs later on the heartbeat thread. The
            // null check makes calls after Dispose do nothing.
            Log.BrokerAgent.TraceEntry("AgentHeartBeatCBPv1_5.RdsMaintenanceModeChange");
            if (m_RdsMaintenanceModeChangedEvent != null)
            {
                m_RdsMaintenanceModeChangedEvent.Set();
            }
            Log.BrokerAgent.TraceExit("AgentHeartBeatCBPv1_5.RdsMaintenanceModeChange");
        }

        /// <summary>
        /// PvD Mode Change
        /// </summary>
        public void PvdModeChange()
        {
            // Signals index 3 of the wait, which leads to a ping with the current PvD values.
            Log.BrokerAgent.TraceEntry("AgentHeartBeatCBPv1_5.PvdModeChange");
            if (m_PvdModeChangedEvent != null)
            {
                m_PvdModeChangedEvent.Set();
            }
            Log.BrokerAgent.TraceExit("AgentHeartBeatCBPv1_5.PvdModeChange");
        }

        /// <summary>
        /// Send Immediate Heartbeat
        /// </summary>
        public void SendImmediateHeartbeat()
        {
            // Signals index 2 of the wait, which forces a ping on the next wake-up even before the
            // minimum period has passed.
            Log.BrokerAgent.TraceEntry("AgentHeartBeatCBPv1_5.SendImmediateHeartbeat");
            if (m_SendImmediateHeartbeat != null)
            {
                m_SendImmediateHeartbeat.Set();
            }
            Log.BrokerAgent.TraceExit("AgentHeartBeatCBPv1_5.SendImmediateHeartbeat");
        }

        /// <summary>
        /// Send the heartbeat to the registrar every minute
        /// </summary>
        private void SendHeartbeatCbpV15Thread()
        {
            // Each pass waits, picks a DoPing2Values reason and, unless the reason is a plain
            // timeout with nothing to report, builds and sends one Ping2Request under m_Ping2Lock.
            // The loop ends on the terminate event, a rejected or failed ping, or any exception
            // escaping the inner try.
            bool firstTime = true;
            // Only the first wait uses 5000 ms; after any wake-up, timed out or not, the timeout
            // becomes minPingPeriod.
            int sendHeartbeatTimeout = 5000; //Set first timing waitTimeout accelerate send two ping2 contackt with controller from 5 minues to 5 seconds to avoid controller session leak
            DoPing2Values doPing2 = DoPing2Values.DoNotDoPing2;
            bool doHeartbeatFailure = false;
            // Start of the max-period window. It is reset just before each send attempt, whether
            // or not the send succeeds.
            DateTime timeSinceLastPing = DateTime.UtcNow;
            // Default until the first successful reply replaces both periods with the controller's
            // values.
            TimeSpan maxPingPeriod = TimeSpan.FromMinutes(5);
            // In milliseconds, used directly as the WaitAny timeout. With the defaults, an idle
            // worker wakes every 30 s and sends on the tenth timeout after its last ping, once at
            // least 5 minutes have passed.
            int minPingPeriod = 30000;

            Log.BrokerAgent.TraceEntry("AgentHeartBeatCBPv1_5.SendHeartbeatCbpV15Thread");

            try
            {
                while (true)
                {
                    // Index order matters: 0 terminate, 1 RDS maintenance change, 2 immediate
                    // heartbeat, 3 PvD change. The switch below maps these indices, and
                    // WaitHandle.WaitTimeout is returned when none is signalled in time.
                    int waitResult = WaitHandle.WaitAny(new WaitHandle[] { m_TerminateHeartbeatThreadEvent, m_RdsMaintenanceModeChangedEvent, m_SendImmediateHeartbeat, m_PvdModeChangedEvent }, sendHeartbeatTimeout);
                    // Measured right after waking, so time spent in the wait counts toward the max
                    // period.
                    TimeSpan timeElapsedSincePreviousHeartbeat = DateTime.UtcNow.Subtract(timeSinceLastPing);

                    switch (waitResult)
                    {
                        // Handles the timeout result, which is not one of the case indices.
                        default:
                        {
                            if (waitResult == WaitHandle.WaitTimeout)
                            {
                                // The first timeout always sends, so the controller hears from the
                                // worker about 5 seconds after the thread starts.
                                if (firstTime)
                                {
                                    doPing2 = DoPing2Values.DoPing2FirstTime;
                                    Log.BrokerAgent.TraceInformation("AgentHeartBeatCBPv1_5.SendHeartbeatCbpV15Thread: Ping now. First ping.");
                                }
                                else if (timeElapsedSincePreviousHeartbeat >= maxPingPeriod)
                                {
                                    doPing2 = DoPing2Values.DoPing2MaxPeriod;
                                    Log.BrokerAgent.TraceInformation("AgentHeartBeatCBPv1_5.SendHeartbeatCbpV15Thread: Ping now. Max heartbeat exceeded.");
                                }
                                else
                                {
                                    doPing2 = DoPing2Values.DoPing2NotMaxPeriod;
                                }
                            }
                            break;
                        }
                        case 2:
                        {
                            doPing2 = DoPing2Values.DoImmediatePing2;
                            Log.BrokerAgent.TraceInformation("AgentHeartBeatCBPv1_5.SendHeartbeatCbpV15Thread: DoImmediatePing2.");
                            break;
                        }
                        case 3:
                        {
                            doPing2 = DoPing2Values.DoPvdStatusPing2;
                            Log.BrokerAgent.TraceInformation("AgentHeartBeatCBPv1_5.SendHeartbeatCbpV15Thread: DoPvdStatusPing2.");
                            break;
                        }
                        case 0:
                        {
                            doPing2 = DoPing2Values.DoPing2TerminateThread;
                            Log.BrokerAgent.TraceInformation("AgentHeartBeatCBPv1_5.SendHeartbeatCbpV15Thread: Terminate heartbeat thread signal received.");
                            break;
                        }
                        case 1:
                        {
                            doPing2 = DoPing2Values.DoRdsMaintenanceModePing2;
                            Log.BrokerAgent.TraceInformation("AgentHeartBeatCBPv1_5.SendHeartbeatCbpV15Thread: Ping now. Rds Maintenance Mode event received.");
                            break;
                        }

                    }

                    // Any wake-up, not only a timeout, ends the first-time state, so a ping
                    // triggered by an event is never flagged DoPing2FirstTime.
                    firstTime = false;
                    sendHeartbeatTimeout = minPingPeriod;

                    if (doPing2 == DoPing2Values.DoPing2TerminateThread)
                    {
                        break;
                    }

                    // Start default values
                    int maxNumberOfSessions = 0;
                    // Declared outside the try so the finally block can log them; they are only
                    // logged after a send, by which time the query has overwritten them.
                    int concurrentLogonsTolerance = 0;
                    RdsMaintenanceMode rdsMaintenanceMode = RdsMaintenanceMode.RdsMaintenanceModeDisable;
                    // Becomes true only once Channel.Ping2 has returned, so an exception thrown by
                    // Ping2 itself leaves it false and the finally block logs nothing.
                    bool doPing2Sent = false;
                    // End default values

                    try
                    {
                        // prevent ping2 during RRI
                        lock (m_Ping2Lock)
                        {
                            // Query parameters required for preparing the ping2 request.
                            IList<LoadRuleIndex> loadBalancingPayload;
                            bool sendLoadBalancingRules;

                            bool initializationComplete;
                            // Queried on every pass, even one that ends up sending nothing,
                            // because the returned flags feed the decision below.
                            m_LoadBalancingRoutine.QueryLoadBalancingPayload(out loadBalancingPayload, out maxNumberOfSessions, out concurrentLogonsTolerance, out rdsMaintenanceMode, out initializationComplete, out sendLoadBalancingRules);

                            // Query metadata to send to the controller.
                            ActualMetadata metadata = m_VdaMetaData != null ? m_VdaMetaData.QueryVdaMetaDataValues() : null;

                            // Upgrades a plain timeout to a send reason, checked in this order:
                            // urgent plugin messages (unless m_LhcActive), load rules to send, the
                            // worker becoming available, an Available worker whose initialization
                            // is reported incomplete, and any metadata. The first match wins; with
                            // none, the pass sends nothing.
                            if (doPing2 == DoPing2Values.DoPing2NotMaxPeriod)
                            {
                                if (!m_LhcActive && m_InformationManager.PluginCommandQueue.UrgentMessagesQueued)
                                {
                                    doPing2 = DoPing2Values.DoSendUrgentCommandQueuePing2;
                                    Log.BrokerAgent.TraceInformation("AgentHeartBeatCBPv1_5.SendHeartbeatCbpV15Thread: Ping now. Urgent command items queued.");
                                }
                                else if (sendLoadBalancingRules)
                                {
                                    doPing2 = DoPing2Values.DoPing2SendLoadRules;
                                    Log.BrokerAgent.TraceInformation("AgentHeartBeatCBPv1_5.SendHeartbeatCbpV15Thread: Ping now. Send load rules.");
                                }
                                else if (m_WorkerState == WorkerState.SingleSession_NotAvailable && initializationComplete)
                                {
                                    doPing2 = DoPing2Values.DoWorkerStatePing2;
                                    Log.BrokerAgent.TraceInformation("AgentHeartBeatCBPv1_5.SendHeartbeatCbpV15Thread: Ping now. Initialization complete and worker is now available.");
                                }
                                else if (!initializationComplete && m_WorkerState == WorkerState.SingleSession_Available)
                                {
                                    // The block below keeps such a worker Available rather than
                                    // moving it back.
                                    doPing2 = DoPing2Values.DoWorkerStatePing2;
                                }
                                else if (metadata != null)
                                {
                                    doPing2 = DoPing2Values.DoWorkerStatePing2;
                                }
                            }

                            // Everything below runs only when there is a reason to send. A plain
                            // timeout goes straight to the next wait and leaves timeSinceLastPing
                            // unchanged, so the max period keeps counting.
                            if (doPing2 != DoPing2Values.DoPing2NotMaxPeriod)
                            {
                                // Once Available, a worker stays Available through this step even
                                // if the routine reports initialization incomplete.
                                if (!initializationComplete && m_WorkerState == WorkerState.SingleSession_Available)
                                {
                                    initializationComplete = true;
                                }

                                //Change the WorkerState to Available for Single Session.
                                if (initializationComplete && m_WorkerState == WorkerState.SingleSession_NotAvailable)
                                {
                                    // Only the single-session NotAvailable state is promoted;
                                    // multi-session and PvD states are left as they are.
                                    m_WorkerState = WorkerState.SingleSession_Available;
                                }

                                // Get the PVD Properties and put them into the WorkerState.
                                PvdStatus pvdStatus;
                                int pvdPercentDone;
                                string pvdErrorText;
                                int pvdEstimatedTimeToCompletion;
                                // PvD values are sent in every ping, but only the Initializing and
                                // Failed statuses change m_WorkerState; other statuses leave it
                                // unchanged.
                                m_LoadBalancingRoutine.QueryPvdPayload(out pvdStatus, out pvdPercentDone, out pvdErrorText, out pvdEstimatedTimeToCompletion);

                                switch (pvdStatus)
                                {
                                    case PvdStatus.Initializing:
                                        m_WorkerState = WorkerState.PvdInitialize;
                                        Log.BrokerAgent.TraceInformation("AgentHeartBeatCBPv1_5.SendHeartbeatCbpV15Thread: PVD Initializing: Percent Done {0}, Time To Complete {1}", pvdPercentDone, pvdEstimatedTimeToCompletion);
                                        break;
                                    case PvdStatus.Failed:
                                        m_WorkerState = WorkerState.PvdFailed;
                                        Log.BrokerAgent.TraceInformation("AgentHeartBeatCBPv1_5.SendHeartbeatCbpV15Thread: PVD Failed: {0}", pvdErrorText);
                                        break;
                                }

                                IDictionary<Guid, int> sessionIdleTimeDictionary;
                                try
                                {
                                    // Idle times are gathered only when a session monitor exists
                                    // and reporting is not disabled. The argument tells the
                                    // monitor whether this is the first-time ping.
                                    if (m_SessionMonitorRoutine != null && !m_InformationManager.DisableIdleSessionReporting)
                                    {
                                        sessionIdleTimeDictionary = m_SessionMonitorRoutine.QueryIdleSessionStateTransitions(doPing2 == DoPing2Values.DoPing2FirstTime);
                                    }
                                    else
                                    {
                                        sessionIdleTimeDictionary = null;
                                    }
                                }
                                catch (Exception e)
                                {
                                    // A failed idle-time query is logged, and the ping goes out
                                    // without idle times instead of failing the heartbeat.
                                    Log.BrokerAgent.TraceError("getting SessionIdletime failed with following error {0}", e);
                                    sessionIdleTimeDictionary = null;
                                }

                                if (sessionIdleTimeDictionary != null)
                                {
                                    Log.BrokerAgent.TraceInformation("sessionIdleTimeDictionary Count = {0}", sessionIdleTimeDictionary.Count);
                                }

                                // Get all the messages.
                                Ping2Request ping2Request;
                                int commandQueueMessageSendBytesCount = 0;
                                string myLoadRuleString;

                                // The key pair that KeyRegistration registered, for the controller
                                // to check by the public key's hash; none before the first one.
                                var keyData = Utilities.KeyUtils.ReadKeyData();

                                // Worker state and RDS maintenance mode are sent as their enum
                                // names. Messages starts empty and is filled from the command
                                // queue after the request is built. The key hash is SHA-256 over
                                // the UTF-8 bytes of the stored public key string, giving 32
                                // bytes; with no stored key the field is null.
                                ping2Request = new Ping2Request
                                {
                                    WorkerId = m_ConnectionId,
                                    Load = loadBalancingPayload,
                                    MaxNumberOfSessions = maxNumberOfSessions,
                                    ConcurrentLogonsTolerance = concurrentLogonsTolerance,
                                    WorkerState = m_WorkerState.ToString(),
                                    RdsMaintenanceMode = rdsMaintenanceMode.ToString(),
                                    Messages = new List<CommandQueueMessage>(),
                                    PvdPercentDone = pvdPercentDone,
                                    PvdErrorText = pvdErrorText,
                                    PvdEstimatedTimeToCompletion = pvdEstimatedTimeToCompletion,

                                    // properties used in VDA machine inventory
                                    MachineMetaData = metadata != null ? metadata.MachineMetaData : null,
                                    SessionMetaData = metadata != null ? metadata.SessionMetaData : null,
                                    SessionIdleTimes = sessionIdleTimeDictionary,
                                    KeyValidationRequest = keyData.HasValue
                                        ? new KeyValidationRequest { InstanceId = keyData.Value.VdaInstanceId, PublicKeyHash = System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(keyData.Value.PublicKey)) }
                                        : null
                                };

                                // LHC message should not be queued in WorkCommandQueue.
                                if (!m_LhcActive)
                                {
                                    try
                                    {
                                        // Urgent messages get the whole 512 KiB budget first, and
                                        // regular messages get only what is left: 100,000 urgent
                                        // bytes leave 424,288 for regular ones. The two returned
                                        // byte counts are summed for the monitor counters.
                                        commandQueueMessageSendBytesCount = m_InformationManager.PluginCommandQueue.GetUrgentMessages(ping2Request.Messages, MaxCommandQueueSendByteCount);
                                        commandQueueMessageSendBytesCount += m_InformationManager.PluginCommandQueue.GetRegularMessages(ping2Request.Messages, (MaxCommandQueueSendByteCount - commandQueueMessageSendBytesCount));
                                    }
                                    catch (Exception e)
                                    {
                                        // A queue failure is logged, and the ping still goes out
                                        // with whatever messages were added before the failure.
                                        Log.BrokerAgent.TraceError("AgentHeartBeatCBPv1_5.SendHeartbeatCbpV15Thread: Queue message to Broker plugins failed with exception {0}", e);
                                    }

                                    // Runs even after a queue exception, and records the bytes
                                    // counted before it.
                                    m_MonitorManager.UpdateAsynchronousMessageQueueCounters(commandQueueMessageSendBytesCount, MessageDirection.MessageToBroker);
                                }

                                Log.BrokerAgent.TraceInformation("AgentHeartBeatCBPv1_5.SendHeartbeatCbpV15Thread: Ping2 WorkerState = {0}, RdsMaintenanceMode = {1}, time since last ping {2} , Command Queue Length {3}, Lhc Active {4}, Is Lhc Active and sending Command Queue Data? {5}",
                                    m_WorkerState, ping2Request.RdsMaintenanceMode, timeElapsedSincePreviousHeartbeat, commandQueueMessageSendBytesCount, m_LhcActive, (commandQueueMessageSendBytesCount > 0 && m_LhcActive));
                                
                                // Reports the send reason by its enum name.
                                CdeEvents.BrokerAgentEvents.Ping2Now(doPing2.ToString());

                                // Aggregate without a seed throws on an empty sequence, hence the
                                // count check. Two rules, one unnamed with load 20 and one named A
                                // with load 50, give "[RuleName=NULL_RULENAME,
                                // Load=20],[RuleName=A, Load=50]".
                                if (loadBalancingPayload != null && loadBalancingPayload.Count > 0)
                                {
                                    myLoadRuleString = loadBalancingPayload
                                        .Select(loadRuleIndex => "[RuleName=" + (loadRuleIndex.RuleName ?? "NULL_RULENAME") + ", Load=" + loadRuleIndex.Load + "]")
                                        .Aggregate((i, j) => i + "," + j);
                                }
                                else
                                {
                                    myLoadRuleString = "NULL_LOADRULEPAYLOAD";
                                }

                                AoTracing.AoTraceInfo("REGISTRATION Ping sent: VDA machine SID {0}, Broker IP: {1}, Load value list: {2}, States:  worker [{3}] windows maint mode [{4}], PVD data: percent done {5} estimated time left {6} error text {7}, Limits: concurrent logins {8} max sessions {9}, Message count {10}",
                                    m_InformationManager != null && m_InformationManager.ComputerSID != null ? m_InformationManager.ComputerSID : "NULL_INFORMATIONMANAGER OR NULL_COMPUTERSID",
                                    m_InformationManager != null && m_InformationManager.RegisteredDdcIp != null ? m_InformationManager.RegisteredDdcIp : "NULL_INFORMATIONMANAGER OR NULL_REGISTEREDDDCIP",
                                    myLoadRuleString,
                                    m_WorkerState.ToString(),
                                    rdsMaintenanceMode.ToString(),
                                    pvdPercentDone,
                                    pvdEstimatedTimeToCompletion,
                                    pvdErrorText ?? "NULL_PVDERRORTEXT",
                                    concurrentLogonsTolerance,
                                    maxNumberOfSessions,
                                    (ping2Request != null && ping2Request.Messages != null) ? ping2Request.Messages.Count.ToString("G", CultureInfo.InvariantCulture) : "NULL_PING2REQUEST OR NULL_MESSAGES");

                                // Reset before the send, so a channel that fails validation, or a
                                // ping that throws, still restarts the max-period window.
                                timeSinceLastPing = DateTime.UtcNow;

                                Ping2Reply ping2Reply = null;
                                // When the channel does not validate, no ping is sent, ping2Reply
                                // stays null and the pass goes to the rejection branch below.
                                if (m_Connection.ValidateChannel())
                                {
                                    ping2Reply = m_Connection.Channel.Ping2(ping2Request);
                                    doPing2Sent = true;
                                }

                                // Reports success only for a non-null reply whose Result is true.
                                CdeEvents.BrokerAgentEvents.Ping2Sent(ping2Reply != null && ping2Reply.Result);

                                if ((ping2Reply != null) && ping2Reply.Result)
                                {
                                    // MaxHeartbeatPeriod is taken as milliseconds, so 300000 gives
                                    // five minutes. MinHeartbeatPeriod is used unchanged as the
                                    // next WaitAny timeout in milliseconds.
                                    maxPingPeriod = new TimeSpan(0, 0, 0, 0, ping2Reply.MaxHeartbeatPeriod);
                                    minPingPeriod = ping2Reply.MinHeartbeatPeriod;
                                    // The threshold update and the acknowledgements below happen
                                    // only after a successful reply, so values are marked as sent
                                    // only when the controller accepted them.
                                    m_LoadBalancingRoutine.UpdateThreshold(ping2Reply.UpdateThreshold);

                                    // Acknowledge that payloads have been successfully sent.
                                    m_LoadBalancingRoutine.SentLoadBalancingPayload(loadBalancingPayload, maxNumberOfSessions, concurrentLogonsTolerance, rdsMaintenanceMode);
                                    if (m_VdaMetaData != null)
                                    {
                                        m_VdaMetaData.VdaMetaDataValuesLastSent(metadata);
                                    }

                                    Log.BrokerAgent.TraceInformation("AgentHeartBeatCBPv1_5.SendHeartbeatCbpV15Thread: Ping2 minHeartbeatPeriod = {0}, maxHeartBeatPeriod {1}", minPingPeriod, maxPingPeriod);
                                    AoTracing.AoTraceInfo("REGISTRATION Ping response: VDA machine SID {0}, Broker IP: {1}, Heartbeat period: min {2} max {3} update threshold {4}, Message count: {5}, Image out of date: {6}",
                                        m_InformationManager != null && m_InformationManager.ComputerSID != null ? m_InformationManager.ComputerSID : "NULL_INFORMATIONMANAGER OR NULL_COMPUTERSID",
                                        m_InformationManager != null && m_InformationManager.RegisteredDdcIp != null ? m_InformationManager.RegisteredDdcIp : "NULLINFORMATION_MANAGER OR NULL_REGISTEREDDDCIP",
                                        minPingPeriod,
                                        maxPingPeriod,
                                        (ping2Reply != null) ? ping2Reply.UpdateThreshold.ToString("G", CultureInfo.InvariantCulture) : "NULL_PING2REPLY",
                                        (ping2Request != null && ping2Request.Messages != null) ? ping2Request.Messages.Count.ToString("G", CultureInfo.InvariantCulture) : "NULL_PING2REQUEST OR NULL_MESSAGES",
                                        (ping2Reply != null && ping2Reply.ImageOutOfDate.HasValue) ? ping2Reply.ImageOutOfDate.ToString() : "NULL_PING2REPLY OR NULL_IMAGEOUTOFDATE");

                                    // Controller messages are handed to the plugin command queue
                                    // even when m_LhcActive is true; only outgoing messages depend
                                    // on that flag.
                                    if (ping2Reply.Messages != null)
                                    {
                                        // Queue the incoming messages.
                                        m_InformationManager.PluginCommandQueue.QueuePluginMessages(ping2Reply.Messages);

                                        // Update the monitoring counters.
                                        int messageBytesReceived = ping2Reply.Messages.Where(message => message.Payload != null).Sum(message => message.Payload.Length);
                                        // Sums Payload.Length over messages that have a payload;
                                        // lengths 10, null and 5 give 15.
                                        m_MonitorManager.UpdateAsynchronousMessageQueueCounters(messageBytesReceived, MessageDirection.MessageToPlugins);
                                    }

                                    // Use the image out of date info from the ping response message.
                                    VdaState.UpdateImageOutOfDateVdaStateInfo(ping2Reply.ImageOutOfDate);
                                }
                                else
                                {
                                    // Reached both for a null reply (channel not validated) and
                                    // for Result false; both count as a rejection.
                                    Log.BrokerAgent.TraceError("AgentHeartBeatCBPv1_5.SendHeartbeatCbpV15Thread: Heartbeat to {0} rejected", m_RegistrarLocation);
                                    AoTracing.AoTraceFailure("REGISTRATION Ping rejected: VDA machine SID: {0}, Broker IP: {1}",
                                        m_InformationManager != null && m_InformationManager.ComputerSID != null ? m_InformationManager.ComputerSID : "NULL_INFORMATIONMANAGER OR NULL_COMPUTERSID",
                                        m_InformationManager != null && m_InformationManager.RegisteredDdcIp != null ? m_InformationManager.RegisteredDdcIp : "NULL_INFORMATIONMANAGER OR NULL_REGISTEREDDDCIP");

                                    m_InformationManager.EventLogManager.DetectedWarning(EventLogGroup.PerControllerRegistration(m_RegistrarLocation),
                                        EventIds.CannotConnectToControllerHeartbeatRejected,
                                        m_ControllerName);

                                    // This break leaves the while loop, not just the lock. The
                                    // finally block still runs, and the code after the loop raises
                                    // the failure.
                                    doHeartbeatFailure = true;
                                    break;
                                }
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        // Any exception while querying, building or sending ends the loop in the
                        // same way as a rejection.
                        Log.BrokerAgent.TraceError("AgentHeartBeatCBPv1_5.SendHeartbeatCbpV15Thread: Ping2 Exception: {0}", e);
                        AoTracing.AoTraceFailure("REGISTRATION Ping exception: VDA machine SID: {0}, Broker IP: {1}, Exception: {2}:{3}",
                            m_InformationManager != null && m_InformationManager.ComputerSID != null ? m_InformationManager.ComputerSID : "NULL_INFORMATIONMANAGER OR NULL_COMPUTERSID",
                            m_InformationManager != null && m_InformationManager.RegisteredDdcIp != null ? m_InformationManager.RegisteredDdcIp : "NULL_INFORMATIONMANAGER OR NULL_REGISTEREDDDCIP",
                            e.GetType(),
                            e.Message ?? "NULL_EXCEPTIONMESSAGE");

                        m_InformationManager.EventLogManager.DetectedWarning(EventLogGroup.PerControllerRegistration(m_RegistrarLocation),
                            EventIds.CannotConnectToControllerHeartbeatException,
                            m_ControllerName, e.Message, e.GetType());

                        doHeartbeatFailure = true;
                        break;
                    }
                    finally
                    {
                        // Log DoPing2Event once Ping actually happens - successful or failed.
                        if (doPing2Sent && CbpLogging.IsEnabled)
                        {
                            // Success is logged as !doHeartbeatFailure, so a sent ping that was
                            // rejected is logged as failed. A ping is logged only after
                            // Channel.Ping2 has returned.
                            CbpLogging.LogCbpPing2(TracePrefix.AgentTracePrefix, CbpVersion.CBPv1_5.ToString(), m_ComputerSID, m_WorkerState.ToString(), doPing2.ToString(), rdsMaintenanceMode.ToString(), maxNumberOfSessions, concurrentLogonsTolerance, !doHeartbeatFailure);
                        }
                    }
                }
            }
            catch
            {
            }
            
            // Any exception outside the inner try, such as one from WaitAny, is swallowed by the
            // empty catch above and ends the thread. A failure is raised afterward only if
            // doHeartbeatFailure was already set.
            Log.BrokerAgent.TraceInformation("AgentHeartBeatCBPv1_5.SendHeartbeatCbpV15Thread: m_HeartbeatRunning {0}, heartbeatFailure {1}", m_HeartbeatRunning, doHeartbeatFailure);

            // A normal stop through the terminate event leaves doHeartbeatFailure false, so no
            // failure is raised.
            if (m_HeartbeatRunning && doHeartbeatFailure)
            {
                // Raise event to fail connection
                if (HeartbeatFailure != null)
                {
                    // start the heartbeat failure on a worker thread so that we don't block forever in the HeartbeatFailure
                    //   (this is an orphan thread, it will live until the HeartbeatFailure exits)
                    new Thread(HeartbeatFailureThread).Start(new Object());
                }
            }
            Log.BrokerAgent.TraceExit("AgentHeartBeatCBPv1_5.SendHeartbeatCbpV15Thread");
        }

        /// <summary>
        /// Runs on its own thread and ignores its state argument. The heartbeat thread ends right
        /// after starting this, so a handler that calls StopHeartbeat or Dispose can join it
        /// without waiting on itself.
        /// </summary>
        private void HeartbeatFailureThread(Object state)
        {
            HeartbeatFailure.Invoke(this, new EventArgs());
        }

        #region IDisposable Members

        /// <summary>
        /// Standard dispose pattern. The finalizer calls Dispose(false), which releases nothing
        /// here, so all cleanup depends on an explicit Dispose.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        ~AgentHeartBeatCBPv1_5()
        {
            Dispose(false);
        }

        /// <summary>
        /// StopHeartbeat runs first and nulls m_HeartBeatThread, so the join below finds no thread;
        /// what remains is closing the terminate event.
        /// </summary>
        void Dispose(bool disposing)
        {
            Log.BrokerAgent.TraceEntry("AgentHeartBeatCBPv1_5.Dispose: Enter, disposing server connection {0}", m_RegistrarLocation);
            if (m_Disposed)
            {
                return;
            }

            if (disposing)
            {
                StopHeartbeat();

                if (m_TerminateHeartbeatThreadEvent != null)
                {
                    Log.BrokerAgent.TraceInformation("AgentHeartBeatCBPv1_5.StopHeartbeat: Stopping Heartbeat");
                    m_TerminateHeartbeatThreadEvent.Set();
                    if (m_HeartBeatThread != null)
                    {
                        m_HeartBeatThread.Join();
                        m_HeartBeatThread = null;
                    }
                    // Closing and nulling the terminate event makes later StopHeartbeat calls do
                    // nothing.
                    m_TerminateHeartbeatThreadEvent.Close();
                    m_TerminateHeartbeatThreadEvent = null;
                    Log.BrokerAgent.TraceInformation("AgentHeartBeatCBPv1_5.StopHeartbeat: Heartbeat should be stopped at this point");
                }
                if (m_RdsMaintenanceModeChangedEvent != null)
                {
                    // Each change event is set, closed and nulled. The null makes
                    // RdsMaintenanceModeChange, PvdModeChange and SendImmediateHeartbeat do
                    // nothing afterwards.
                    m_RdsMaintenanceModeChangedEvent.Set();
                    m_RdsMaintenanceModeChangedEvent.Close();
                    m_RdsMaintenanceModeChangedEvent = null;
                }
                if (m_SendImmediateHeartbeat != null)
                {
                    m_SendImmediateHeartbeat.Set();
                    m_SendImmediateHeartbeat.Close();
                    m_SendImmediateHeartbeat = null;
                }
                if (m_PvdModeChangedEvent != null)
                {
                    m_PvdModeChangedEvent.Set();
                    m_PvdModeChangedEvent.Close();
                    m_PvdModeChangedEvent = null;
                }

                // Close the Load Balancing Routine
                if (m_LoadBalancingRoutine != null)
                {
                    // Disposed only after the thread has been joined, so no ping is still using
                    // the routine.
                    m_LoadBalancingRoutine.Dispose();
                }

                //Close the session Monitoring Routine for multisession and session metadata.
                if (m_SessionMonitorRoutine != null)
                {
                    m_SessionMonitorRoutine.Dispose();
                }

                // Set only in the disposing branch, so a finalizer run never marks the object
                // disposed.
                m_Disposed = true;
            }
            Log.BrokerAgent.TraceExit("AgentHeartBeatCBPv1_5.Dispose: Exit, server connection {0} disposed", m_RegistrarLocation);
        }
        #endregion
    }
}
