/*
 * Front end for the agent's heartbeat to the controller. It picks a CBP-version-specific
 * implementation on the first StartHeartbeat call and then forwards start, stop and immediate-send
 * requests to it. That first call fixes the implementation and its initialization: interval,
 * computer SID, brokering mode, connection id and failure handler. Later calls only stop the
 * running heartbeat and restart it on the new connection. Start and stop are serialized by locking
 * on the instance, while SendImmediateHeartbeat and Dispose take no lock.
 */
using System;
using Obrotro.Fenvavel.Protocol.Cbp;
using Obrotro.Fenvavel.Protocol.Constants;
using Obrotro.Fenvavel.Protocol.Controller;
using Obrotro.StackControlCallback;

namespace Obrotro.Fenvavel.BrokerAgent
{
    /// <summary>
    /// Responsible for sending the beat goes to the controller
    ///  the period is determined by the controller
    /// </summary>
    public sealed class AgentHeartBeat : IAgentHeartBeat
    {
        /// <summary>
        /// Handed to the implementation at initialization and asked for VDA metadata on the
        /// non-CBPv1 path. It is required, so the constructor rejects null.
        /// </summary>
        private readonly IInformationManager m_InformationManager;
        private bool m_Disposed = false;

        /// <summary>
        /// Passed to the implementation as its current delegate value during the first
        /// StartHeartbeat. Handlers must therefore be subscribed before that call; ones added later
        /// are not seen by the implementation.
        /// </summary>
        public event EventHandler HeartbeatFailure;

        internal AgentHeartBeat(IInformationManager informationManager)
        {
            Log.BrokerAgent.TraceEntry("AgentHeartBeat.AgentHeartBeat");
            if (informationManager == null) throw new ArgumentNullException("informationManager");
            m_InformationManager = informationManager;
            Log.BrokerAgent.TraceExit("AgentHeartBeat.AgentHeartBeat");
        }

        #region HeartbeatIMP
        // ===============
        // HeartbeatImp
        // ===============

        private ICbpAgentHeartBeat m_CbpAgentHeartBeat = null;
        /// <summary>
        /// Fetched only when a non-CBPv1 implementation is created and disposed by this class in
        /// Dispose. It stays null for CBPv1, which receives null for it.
        /// </summary>
        private IVdaMetadata m_VdaMetaData;
        /// <summary>
        /// Updated on every StartHeartbeat but consulted for the implementation choice only when
        /// the implementation is first created; after that it only feeds the trace in
        /// StopHeartbeat.
        /// </summary>
        private CbpVersion m_CbpVersion = CbpVersion.UnInitialized;

        public void StartHeartbeat(int intervalMillis, CbpVersion cbpVersion, SessionBrokeringMode stackSessionMode, ControllerConnection<IRegistrar> connection, string computerSid, string connectionId, bool lhcActive)
        {
            Log.BrokerAgent.TraceEntry("AgentHeartBeat.StartHeartbeat: CbpVersion:{0}", cbpVersion);
            if (connection == null) throw new ArgumentNullException("connection");

            m_CbpVersion = cbpVersion;
            lock (this)
            {
                // A repeated start reuses the existing implementation and stops its old run first,
                // so two heartbeat loops never overlap. In that case every argument except
                // connection is ignored, including intervalMillis and cbpVersion.
                if (m_CbpAgentHeartBeat != null)
                {
                    // Stop all previous sessions before we start a new one.
                    m_CbpAgentHeartBeat.StopHeartbeat();
                }
                else
                {
                    // Create heartbeat procotol implementation
                    if (m_CbpVersion == CbpVersion.CBPv1)
                    {
                        m_CbpAgentHeartBeat = new AgentHeartBeatCBPv1();
                    }
                    else
                    {
                        // CBP v1.5/2.0 compitable
                        m_CbpAgentHeartBeat = new AgentHeartBeatCBPv1_5();
                        m_VdaMetaData = m_InformationManager.VdaMetaData;
                    }
                    m_CbpAgentHeartBeat.HeartbeatInitialize(m_InformationManager, computerSid, connection.RegistrarLocation, stackSessionMode, connection.ControllerName, intervalMillis, connectionId, HeartbeatFailure, lhcActive, m_VdaMetaData);
                }
                // Runs for both a fresh and a reused implementation, giving it the connection to
                // use from now on.
                m_CbpAgentHeartBeat.StartHeartbeat(connection);
            }
            Log.BrokerAgent.TraceExit("AgentHeartBeat.StartHeartbeat");
        }

        public void StopHeartbeat()
        {
            Log.BrokerAgent.TraceEntry("AgentHeartBeat.StopHeartbeat: CbpVersion: {0}", m_CbpVersion);
            lock (this)
            {
                if (m_CbpAgentHeartBeat != null)
                    m_CbpAgentHeartBeat.StopHeartbeat();
            }
            Log.BrokerAgent.TraceExit("AgentHeartBeat.StopHeartbeat");
        }

        /// <summary>
        /// Requires a prior StartHeartbeat, because the implementation is created there; before
        /// that the field is null and this call throws.
        /// </summary>
        public void SendImmediateHeartbeat()
        {
            Log.BrokerAgent.TraceEntry("AgentHeartBeat.SendImmediateHeartbeat");
            m_CbpAgentHeartBeat.SendImmediateHeartbeat();
            Log.BrokerAgent.TraceExit("AgentHeartBeat.SendImmediateHeartbeat");
        }

        #endregion IHeartbeatImp

        #region IDisposable Implementation

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        private void Dispose(bool disposing)
        {
            Log.BrokerAgent.TraceEntry("AgentHeartBeat.Dispose");

            // Repeated Dispose calls return here, so the implementation and the metadata are
            // disposed only once.
            if (m_Disposed)
                return;

            if (disposing)
            {
                if (m_CbpAgentHeartBeat != null)
                {
                    m_CbpAgentHeartBeat.Dispose();
                    // Cleared after disposal so a later StopHeartbeat finds nothing and does
                    // nothing.
                    m_CbpAgentHeartBeat = null;
                }

                if (m_VdaMetaData != null)
                {
                    m_VdaMetaData.Dispose();
                }

                // Note disposing has been done.
                m_Disposed = true;
            }
            Log.BrokerAgent.TraceExit("AgentHeartBeat.Dispose");
        }

        #endregion // IDisposable Implementation
    }
}
