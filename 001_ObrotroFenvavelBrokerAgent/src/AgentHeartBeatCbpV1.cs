using System;
using Obrotro.Fenvavel.Protocol.Cbp;
using Obrotro.Fenvavel.Protocol.Controller;
using System.Threading;
using Obrotro.Fenvavel.Protocol.Constants;
using Obrotro.StackControlCallback;

namespace Obrotro.Fenvavel.BrokerAgent
{
    public sealed class AgentHeartBeatCBPv1 : ICbpAgentHeartBeat
    {
        private bool m_Disposed;
        private bool m_HeartbeatRunning; // Have we started the heartbeads yet?
        private readonly object m_PingLock = new object();
        private ManualResetEvent m_TerminateHeartbeatThreadEvent;
        private Thread m_HeartBeatThread;
        private string m_ControllerName;
        private ControllerConnection<IRegistrar> m_Connection;
        private TimeSpan m_SavedHeartbeatPeriod;
        private IInformationManager m_InformationManager;
        private string m_RegistrarLocation;
        private string m_ConnectionId;
        private event EventHandler HeartbeatFailure;

        public void HeartbeatInitialize(IInformationManager informationManager, string computerSid, string registrarLocation, SessionBrokeringMode stackSessionMode,
            string controllerName, int intervalMillis, string connectionId, EventHandler heartbeatFailure, bool lhcActive, IVdaMetadata vdaMetaData)
        {
            m_InformationManager = informationManager;
            m_RegistrarLocation = registrarLocation;
            // The interval is in milliseconds; a ping reply later replaces it with half the
            // controller's period.
            m_SavedHeartbeatPeriod = new TimeSpan(0, 0, 0, 0, intervalMillis);
            HeartbeatFailure = heartbeatFailure;
            m_ConnectionId = connectionId;
            m_ControllerName = controllerName;
            // Created unsignalled; StartHeartbeat resets it so a restart after a stop can run
            // again.
            m_TerminateHeartbeatThreadEvent = new ManualResetEvent(false);
        }

        /// <summary>
        /// A new thread is started on every call, so StopHeartbeat must come first or two threads
        /// will ping.
        /// </summary>
        public void StartHeartbeat(ControllerConnection<IRegistrar> connection)
        {
            m_Connection = connection;
            m_RegistrarLocation = connection.RegistrarLocation;
            m_ControllerName = connection.ControllerName;
            m_TerminateHeartbeatThreadEvent.Reset();
            m_HeartBeatThread = new Thread(SendHeartbeatCbpV1Thread);
            m_HeartBeatThread.Name = "Hearbeat Thread CBPV1";
            m_HeartBeatThread.Start();
            // Set after the thread starts; failure is reported only once this is true.
            m_HeartbeatRunning = true;
        }

        /// <summary>
        /// Signals the thread and waits for it to end. It blocks while a ping is in progress.
        /// </summary>
        public void StopHeartbeat()
        {
            lock (m_PingLock)
            {
                if (m_TerminateHeartbeatThreadEvent != null)
                {
                    // Stop the agent housekeeping thread 
                    m_TerminateHeartbeatThreadEvent.Set();
                    if (m_HeartBeatThread != null)
                    {
                        // Must not be called from the heartbeat thread itself, or Join would wait
                        // forever.
                        m_HeartBeatThread.Join();
                        m_HeartBeatThread = null;
                    }
                }
            }
        }

        public void RdsMaintenanceModeChange()
        {
        }

        public void PvdModeChange()
        {
        }

        public void SendImmediateHeartbeat()
        {
        }

        /// <summary>
        /// Heartbeat thread which pings controller to ensure connection is open
        /// </summary>
        private void SendHeartbeatCbpV1Thread()
        {
            // Only the terminate event is watched, so a timeout means a ping is due.
            WaitHandle[] handles = new WaitHandle[] {
                m_TerminateHeartbeatThreadEvent
            };

            bool heartbeatFailure = false;
            bool pingSent = false;
            Log.BrokerAgent.TraceEntry("SendHeartbeatCbpV1Thread");

            try
            {
                for (;;)
                {
                    // wait for a kill signal (terminate event) or a timeout.
                    int waiHandle = WaitHandle.WaitAny(handles, m_SavedHeartbeatPeriod);
                    if (waiHandle == WaitHandle.WaitTimeout)
                    {
                        bool reqDone = false;
                        try
                        {
                            Reply pingReply = null;
                            // If the channel cannot be validated no ping is sent, reqDone stays
                            // false, and the loop treats this as a rejection.
                            bool ok = m_Connection.ValidateChannel();
                            if (ok)
                            {
                                Log.BrokerAgent.TraceInformation("SendHeartbeatCbpV1Thread - Pinging Now");
                                pingReply = m_Connection.Channel.Ping(m_ConnectionId); // Note this gives us the new modified Heartbeat period to use.
                                pingSent = true;
                                if (pingReply != null)
                                {
                                    reqDone = pingReply.Result;
                                }
                            }
                            if (reqDone)
                            {
                                // Worked. 
                                // Change wait period for next time 
                                // intervalMillis is the interval in milliseconds, signed, as required by Thread.Sleep. 
                                // It can also be -1 which indicates that the thread should sleep until interrupted. 
                                m_SavedHeartbeatPeriod = new TimeSpan(0, 0, 0, 0, pingReply.HeartbeatPeriod/2);
                            }
                            else
                            {
                                // Heartbeat was rejected, this probably means controller is reporting us sick,
                                // ignore some history like LHC being initiated.  Controller will be trying to
                                // explain this condition.   We go ahead and stop so the controller can pick us
                                // us up and deal with connectivity without our interference.
                                Log.BrokerAgent.TraceError("SendHeartbeatCbpV1Thread Heartbeat to {0} rejected", m_RegistrarLocation);
                                m_InformationManager.EventLogManager.DetectedWarning(EventLogGroup.PerControllerRegistration(m_RegistrarLocation), Obrotro.BrokerAgent.EventLog.EventIds.HeartbeatRejected,
                                                                                     new object[] { m_ControllerName });
                                heartbeatFailure = true;
                                // The first rejection or exception ends the thread; nothing
                                // retries here.
                                break;
                            }
                        }
                        catch (Exception e)
                        {
                            // We failed to connect when trying to send a heartbeat
                            Log.BrokerAgent.TraceError("SendHeartbeatCbpV1Thread Ping Exception {0}", e);
                            m_InformationManager.EventLogManager.DetectedWarning(EventLogGroup.PerControllerRegistration(m_RegistrarLocation), Obrotro.BrokerAgent.EventLog.EventIds.HeartbeatFailed, new object[] {
                                                                                     m_ControllerName, e.Message, e.GetType()
                                                                                 });
                            heartbeatFailure = true;
                            break;
                        }
                        finally
                        {
                            // Logged only when a ping was actually sent, whether it succeeded or
                            // not.
                            if (pingSent && CbpLogging.IsEnabled)
                            {
                                CbpLogging.LogCbpPing(TracePrefix.AgentTracePrefix, CbpVersion.CBPv1.ToString(), m_InformationManager.ComputerSID, WorkerState.Uninitialized.ToString(), reqDone);
                            }
                        }
                    }
                    else
                    {
                        // note: the test for handle is not necessary as the type of the m_HeartbeateStopEvent event is ManualResetEvent, It won't be abandoned.
                        break;
                    }
                }
                if (!heartbeatFailure)
                {
                    Log.BrokerAgent.TraceInformation("SendHeartbeatCbpV1Thread - Terminate heartbeat thread signal received.");
                }
            }
            catch
            {
            }

            Log.BrokerAgent.TraceInformation("HeartbeatFailure - m_HeartbeatRunning {0}, heartbeatFailure {1}",
                                             m_HeartbeatRunning, heartbeatFailure);
            // Failure is raised only for a real ping failure on a running heartbeat, never on a
            // normal stop.
            if (m_HeartbeatRunning && heartbeatFailure && HeartbeatFailure != null)
            {
                //Use seperate thread to fire HeartbeatFailure event since it will cause disconnection of CXA and sometime thread will pend here before Dispose is callback.
                new Thread(HeartbeatFailureThread).Start(new object());
            }
            Log.BrokerAgent.TraceExit("SendHeartbeatCbpV1Thread");
        }

        /// <summary>
        /// Runs on its own thread so handlers that dispose this object do not wait on the heartbeat
        /// thread that is still ending.
        /// </summary>
        private void HeartbeatFailureThread(object state)
        {
            HeartbeatFailure(this, new EventArgs());
        }

        #region IDisposable Implementation

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Stops the thread before closing the event, because the thread waits on that event.
        /// </summary>
        private void Dispose(bool disposing)
        {
            Log.BrokerAgent.TraceEntry("disposing server connection {0}", m_RegistrarLocation);
            if (disposing && !m_Disposed)
            {

                // stop the heartbeat.
                // This could fail if the main thread is in the process of closing the connection,
                // but we don't really care.
                StopHeartbeat();

                // clean up events  
                if (m_TerminateHeartbeatThreadEvent != null)
                {
                    m_TerminateHeartbeatThreadEvent.Close();
                    // Nulled so a later StopHeartbeat sees null and skips the closed handle.
                    m_TerminateHeartbeatThreadEvent = null;
                }

                // Note disposing has been done.
                m_Disposed = true;
            }

            Log.BrokerAgent.TraceExit("server connection {0} disposed", m_RegistrarLocation);
        }

        #endregion // IDisposable Implementation
    }
}
