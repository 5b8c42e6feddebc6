/*
 * Supplies the single-session load-balancing answers and, on client operating systems, watches the
 * PVD status registry key on a dedicated thread. The load payload query returns fixed values, and
 * the sent and threshold callbacks do nothing, so the only live behavior is the PVD path. On each
 * pass the thread re-arms a MonitoredRegistryKey and waits on its change event together with a
 * terminate event. On a change it reads the PVD values through QueryPvdPayload and tells the agent
 * heartbeat. Dispose sets the terminate event, which is the only way the loop ends apart from an
 * exception.
 */
using Obrotro.Diagnostics.Tracing;
using System;
using System.Collections.Generic;
using System.Security;
using System.Threading;
using Obrotro.Fenvavel.Protocol.Constants;
using Obrotro.Fenvavel.Protocol.Cbp;
using Obrotro.Fenvavel.BrokerAgent.Cde.Events;
using Obrotro.Fenvavel.BrokerAgent.EventLogManagement;
using Obrotro.BrokerAgent.EventLog;
using Obrotro.Fenvavel.BrokerAgent.Accessors;
using Obrotro.GroupPolicy.Accessors;

namespace Obrotro.Fenvavel.BrokerAgent
{
    public class LoadBalancingSingleSession : ILoadBalancing, IDisposable
    {
        /// <summary>
        /// Stays null on non-client operating systems, and Dispose uses that to skip signalling.
        /// </summary>
        private Thread m_PvdMonitorThread;
        /// <summary>
        /// Manual-reset, so once it is set it stays signalled and every later WaitAny in the loop
        /// returns index 1.
        /// </summary>
        private readonly ManualResetEvent m_TerminatePvdMonitorThreadEvent = new ManualResetEvent(false);
        private readonly IAgentEventLogManager m_EventLogManager;

        private bool m_Disposed;
        /// <summary>
        /// Milliseconds. A timeout just loops back to Monitor(), which retries opening the key if
        /// it did not exist yet, so a missing key is polled every 10 seconds.
        /// </summary>
        private const int PvdMonitorWaitTimeout = 10000;
        private readonly ICbpAgentHeartBeat m_AgentHeartbeat;

        public LoadBalancingSingleSession(ICbpAgentHeartBeat agentHeartbeat, IAgentEventLogManager eventLogManager)
        {
            Log.BrokerAgent.TraceInformation("LoadBalancingSingleSession");
            m_EventLogManager = eventLogManager;
            m_AgentHeartbeat = agentHeartbeat;

            //start PVD monitoring thread for client OS machines only, as PVD is only available there.
            if (InformationManager.g_BrokerAgentOS == BrokerAgentOS.Client)
            {
                Log.BrokerAgent.TraceInformation("LoadBalancingSingleSession: Starting PVD Monitor Thread");
                // A new Thread is a foreground thread by default, so it keeps running until
                // Dispose sets the terminate event.
                m_PvdMonitorThread = new Thread(DoPvdMonitorThread) { Name = "PVD Monitor Thread." };
                m_PvdMonitorThread.Start();
            }
        }

        /// <summary>
        /// Returns constants only: payload is null and sendNow is false, so this implementation
        /// never forces an immediate load report.
        /// </summary>
        public void QueryLoadBalancingPayload(out IList<LoadRuleIndex> payload, out int maxNumberOfSessions, out int concurrentLogonsTolerance, out RdsMaintenanceMode rdsMaintenanceMode, out bool initialized, out bool sendNow)
        {
            payload = null;
            maxNumberOfSessions = -1;       // not used for single session
            concurrentLogonsTolerance = 2;  // not used for single session
            sendNow = false;                // we're never in a state where we need to send load index immediately
            rdsMaintenanceMode = RdsMaintenanceMode.Undefined; // not used for single session
            initialized = true;             // not used for single session, always set to true
        }

        /// <summary>
        /// Return PVD Status payload.
        /// </summary>
        /// <param name="pvdStatus">PVD status</param>
        /// <param name="pvdPercentDone">Percentage of Pvd done</param>
        public void QueryPvdPayload(out PvdStatus pvdStatus, out int pvdPercentDone, out string currentPvdErrorText, out int pvdEstimatedTimeToCompletion)
        {
            // Opened with no lock and no cache, so each call reads the current values; the using
            // block disposes the accessor right after the four reads.
            using (var vdaParameters = PolicyUtilities.PolicySettingsFactory.CreateVdaParametersAccessors(LockSetting.No, CacheSetting.No))
            {
                pvdStatus = vdaParameters.PvdStatus;
                pvdPercentDone = vdaParameters.PvdPercentDone;
                currentPvdErrorText = vdaParameters.PvdErrorText;
                pvdEstimatedTimeToCompletion = vdaParameters.PvdEstimatedTimeToCompletion;
            }
        }

        public void SentLoadBalancingPayload(IList<LoadRuleIndex> payload, int maxNumberOfSessions, int concurrentLogonsTolerance, RdsMaintenanceMode rdsMaintenanceMode)
        {
            // no-op
        }

        public void UpdateThreshold(int threshold)
        {
            // no-op
        }

        /// <summary>
        /// Monitors key that holds PVD information. 
        /// If state of PVD is changed then notify to agent heart beat. 
        /// </summary>
        private void DoPvdMonitorThread()
        {
            Log.LoadBalancing.TraceEntry("LoadManagement LoadBalancingSingleSession:DoPvdMonitorThread");

            // Holds a registry key that can be monitored for changes.
            MonitoredRegistryKey monitoredKey = null;
            // Indicates the thread is exiting.
            bool monitorExiting = false;

            // Any exception ends the loop without being rethrown; the finally block still disposes
            // the monitored key.
            try
            {
                monitoredKey = new MonitoredRegistryKey(m_EventLogManager, InformationManager.g_RegistryFactory.NewInstance().LocalMachine, "Software\\Obrotro\\VirtualDesktopAgent\\PvdStatus");
                // Order matters: WaitAny returns the lowest signalled index, so a pending change
                // (0) is handled before termination (1) when both are set.
                var waitHandles = new WaitHandle[] { monitoredKey.ChangeEvent, m_TerminatePvdMonitorThreadEvent };

                do
                {
                    // Runs on every pass. After EventReceived cleared the flag it registers for
                    // the next change, and if the key is not open it retries opening it; when
                    // already registered it does nothing.
                    monitoredKey.Monitor();

                    int waitResult = WaitHandle.WaitAny(waitHandles, PvdMonitorWaitTimeout);

                    switch (waitResult)
                    {
                        case 0:     // Monitored registry key changed.
                            {
                                //Get PVD status information.
                                PvdStatus pvdStatus;
                                int pvdPercentDone;
                                string pvdErrorText;
                                int pvdEstimatedTimeToCompletion;
                                // The values are read only for the trace below; the heartbeat is
                                // told just that the mode changed.
                                QueryPvdPayload(out pvdStatus, out pvdPercentDone, out pvdErrorText, out pvdEstimatedTimeToCompletion);

                                Log.BrokerAgent.TraceInformation("LoadManagement LoadBalancingSingleSession:DoPvdMonitorThread - PvdStatus={0}, PvdPercentDone={1}, PvdErrorText {2}, PvdEstimatedTimeToCompletion {3} .",
                                    pvdStatus, pvdPercentDone, pvdErrorText, pvdEstimatedTimeToCompletion);

                                //Notify agent heart beat that PVD status has changed.
                                m_AgentHeartbeat.PvdModeChange();

                                //Reset the notification so it would repeatedly fire.
                                monitoredKey.EventReceived();

                                break;
                            }
                        case 1:     // Terminate event.
                            Log.BrokerAgent.TraceInformation("LoadManagement LoadBalancingSingleSession:DoPvdMonitorThread - terminate monitor thread.");
                            monitorExiting = true;
                            break;

                        case WaitHandle.WaitTimeout:
                            break;

                        default:
                            // Reached for any result other than the two indexes and the timeout,
                            // such as an abandoned-handle result; the loop keeps running after the
                            // warning.
                            Log.BrokerAgent.TraceInformation("LoadManagement LoadBalancingSingleSession:DoPvdMonitorThread - unexpected reason for WaitAny exit.  waitResult = {0}.", waitResult);
                            m_EventLogManager.DetectedWarning("LoadManagement", EventIds.FailedToMonitorRegistryUnhandled, waitResult);
                            break;
                    }
                } while (!monitorExiting);
            }
            catch
            {
            }
            finally
            {

                if (monitoredKey != null)
                {
                    monitoredKey.Dispose();
                }
            }
            Log.LoadBalancing.TraceExit("LoadManagement LoadBalancingSingleSession:DoPvdMonitorThread");
        }

        ~LoadBalancingSingleSession()
        {
            Dispose(false);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// The finalizer and Dispose do the same work here, because the disposing flag is not
        /// checked.
        /// </summary>
        private void Dispose(bool disposing)
        {
            if (!m_Disposed)
            {
                // Close down the PVD monitor thread.
                if (m_PvdMonitorThread != null)
                {
                    // Setting the event makes the monitor thread's WaitAny return 1 so it leaves
                    // its loop.
                    m_TerminatePvdMonitorThreadEvent.Set();
                    m_TerminatePvdMonitorThreadEvent.Close();
                    m_PvdMonitorThread = null;
                }
                
                // Once this is set, later calls do nothing.
                m_Disposed = true;
            }
        }
    }
}
