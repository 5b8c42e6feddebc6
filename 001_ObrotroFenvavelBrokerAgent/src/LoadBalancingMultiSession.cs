/*
 * Samples CPU, memory and disk load on a timer through three rule objects, and gives the resulting
 * load indexes, two policy settings and a combined RDS maintenance mode to the Ping2 heartbeat
 * code. The heartbeat calls QueryLoadBalancingPayload before a Ping2 goes out and
 * SentLoadBalancingPayload after it. The values recorded by the second call become the baseline
 * the first call compares against when it decides whether a Ping2 should be sent early. On a
 * server OS a background thread watches three registry keys and signals the heartbeat when the
 * combined maintenance mode differs from the last one reported. Fields are shared between the
 * timer callback, that thread and the heartbeat callers under m_Lock.
 */
using Obrotro.BrokerAgent.EventLog;
using Obrotro.Fenvavel.BrokerAgent.Accessors;
using Obrotro.Fenvavel.BrokerAgent.EventLogManagement;
using Obrotro.Fenvavel.BrokerAgent.Cde.Events;
using Obrotro.Fenvavel.Protocol.Constants;
using Obrotro.Fenvavel.Protocol.Cbp;
using Obrotro.GroupPolicy.Accessors;
using Obrotro.Fenvavel.BrokerAgent.Pal.Registry;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Management;
using System.Security;
using System.Threading;
using System.Timers;

namespace Obrotro.Fenvavel.BrokerAgent
{
    /// <summary>
    /// Implements ILoadBalancing for multi-session hosts. Sampling starts inside the constructor,
    /// and the monitor thread starts there too on a server OS. The instance must be disposed to
    /// stop the timer and to signal that thread.
    /// </summary>
    public class LoadBalancingMultiSession : ILoadBalancing, IDisposable
    {
        //The values below are the sampling intervals and the moving average "windows" that the load index
        //algorithm uses for each rule.  Changing the intervals/windows changes the results that the algorithm
        // will produce.
        private const int MovingAverageInterval = 30000; //30 seconds
        /// <summary>
        /// With the 30 s sampling interval this window spans 10 samples.
        /// </summary>
        private const int CpuMovingAverageDuration = 300000; //5 minutes (CPU time slice is inherently long anyway)
        /// <summary>
        /// Spans 2 samples at the 30 s interval. It is the shortest window, and
        /// QueryLoadBalancingPayload uses it to decide when indexes count as initialized.
        /// </summary>
        private const int MemoryMovingAverageDuration = 60000; //1 minute
        /// <summary>
        /// Spans 10 samples at the 30 s interval, the same as the CPU window.
        /// </summary>
        private const int DiskMovingAverageDuration = 300000; //5 minutes

        /// <summary>
        /// WaitAny timeout in the monitor thread. Even with no key change, the thread wakes this
        /// often and re-arms its one-shot change notifications.
        /// </summary>
        private const int RdsMonitorWaitTimeout = 10000; //10 seconds
        /// <summary>
        /// Applied after a key change is seen and before the combined maintenance mode is re-read.
        /// </summary>
        private const int RdsKeyCheckDelay = 1000; //milliseconds - allows any concurrent registry modfications to complete

        /// <summary>
        /// Delay before the first sample only. DoSample switches the timer to MovingAverageInterval
        /// once that first sample is taken.
        /// </summary>
        private const int SamplerIntervalPriorToMovingAverageBeingAccurate = 1000; //milliseconds
        /// <summary>
        /// Passed to GroupPolicySetting as the default for the session-limit setting.
        /// </summary>
        private const int DefaultMaximumNumberOfSessions = 250;
        /// <summary>
        /// Passed to GroupPolicySetting as the default for the logon-tolerance setting.
        /// </summary>
        private const int DefaultConcurrentLogonsTolerance = 2;
        /// <summary>
        /// Policy key under which both GroupPolicySetting values are read.
        /// </summary>
        private const string LoadBalancingRegistryLocation = "Software\\Policies\\Obrotro\\LoadManagement";
        private const string MaxNumberOfSessionsName = "MaximumNumberOfSessions";
        private const string ConcurrentLogonsToleranceName = "ConcurrentLogonsTolerance";
        /// <summary>
        /// Parent of the test-override key. Paths built from it are opened relative to
        /// LocalMachine.
        /// </summary>
        private const string DevStationRegistryLocation = "Software\\Obrotro\\VirtualDesktopAgent";
        private const string LoadRuleIndexesKeyName = "LoadRuleIndexes";
        /// <summary>
        /// Only the presence of this value matters. Its data is never read.
        /// </summary>
        private const string LoadRuleIndexesUseValuesValue = "UseValues";
        /// <summary>
        /// The three values below each supply one test index in the range 1 to 10000.
        /// </summary>
        private const string LoadRuleIndexesCpuUsageValue = "CPUUsage";
        private const string LoadRuleIndexesMemoryUsageValue = "MemoryUsage";
        private const string LoadRuleIndexesDiskUsageValue = "DiskUsage";
        /// <summary>
        /// Prefixed to a key path when reading through the registry factory's GetValue, which takes
        /// a full path that includes the hive. OpenSubkey on LocalMachine takes a relative path
        /// instead.
        /// </summary>
        private const string LocalMachineRoot = "HKEY_LOCAL_MACHINE\\";
        /// <summary>
        /// Policy key. It is both monitored and read for RdsMaintenanceModeComputerPolicyValue.
        /// </summary>
        private const string ComputerPolicyTerminalServicesRegistryLocation = "SOFTWARE\\Policies\\Microsoft\\Windows NT\\Terminal Services";
        /// <summary>
        /// Server key. It is monitored and read for two values: the drain mode, and the same deny
        /// value used as a fallback.
        /// </summary>
        private const string RdsServerRegistryLocation = "SYSTEM\\CurrentControlSet\\Control\\Terminal Server";
        private const string WinlogonRegistryLocation = "SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion\\Winlogon";
        /// <summary>
        /// Read as a string. A value of "1" makes the combined mode Disabled before any other value
        /// is consulted.
        /// </summary>
        private const string RdsMaintenanceModeWinlogonValue = "WinStationsDisabled";
        /// <summary>
        /// Integer drain setting: 1 maps to OrphanDrain, 2 maps to DrainUntilRestart, and anything
        /// else leaves Enabled.
        /// </summary>
        private const string RdsMaintenanceModeServerValue = "TSServerDrainMode";
        /// <summary>
        /// Integer. A value of 1 yields Disabled. It is read from the policy key first and from the
        /// server key only when the policy value is absent.
        /// </summary>
        private const string RdsMaintenanceModeComputerPolicyValue = "fDenyTSConnections";

        private readonly IAgentEventLogManager m_EventLogManager;
        /// <summary>
        /// One-shot timer (AutoReset false). DoSample restarts it each time, and Dispose stops it.
        /// </summary>
        private System.Timers.Timer m_SampleTimer = new System.Timers.Timer();
        /// <summary>
        /// Counts ticks whose three samples all completed. QueryLoadBalancingPayload uses it to
        /// derive the initialized flag.
        /// </summary>
        private ulong m_SamplesCompleted = 0;
        /// <summary>
        /// Manual reset, so once Dispose sets it the event stays signalled. It occupies slot 3 of
        /// the monitor thread's wait array.
        /// </summary>
        private readonly ManualResetEvent m_TerminateRdsMonitorThreadEvent = new ManualResetEvent(false);
        /// <summary>
        /// Stays null on a non-server OS, which tells Dispose there is no thread to signal.
        /// </summary>
        private Thread m_RdsMonitorThread = null;

        // Populate these with invalid load index values so we don't send a spurious update at the start
        private Int16 m_LastPing2CpuUsageIndex = 0;
        /// <summary>
        /// Index baseline from the last Ping2. SentLoadBalancingPayload sets these to 0 for any
        /// rule that was not reported.
        /// </summary>
        private Int16 m_LastPing2MemoryUsageIndex = 0;
        private Int16 m_LastPing2DiskIoIndex = 0;
        /// <summary>
        /// Starts at -1, so the first query sees a change for any policy value other than -1. That
        /// makes sendNow true and raises the change event.
        /// </summary>
        private int m_LastPing2MaxNumberOfSessions = -1;
        private int m_LastPing2ConcurrentLogonsTolerance = -1;
        /// <summary>
        /// Starts at Enabled, so a device that is already Enabled does not register a mode change
        /// on its first query.
        /// </summary>
        private RdsMaintenanceMode m_LastPing2RdsMaintenanceMode = RdsMaintenanceMode.Enabled;

        /// <summary>
        /// Index difference that must be strictly exceeded to force an early Ping2. Example:
        /// threshold 500, last reported 3000, new 3600 gives a difference of 600, which is greater
        /// than 500 and triggers. A new value of 3500 does not trigger.
        /// </summary>
        private int m_UpdateThreshold = 500;
        /// <summary>
        /// The three rules are created in the constructor and set to null by Dispose(true).
        /// </summary>
        private CpuLoadRule m_CpuLoadRule = null;
        private MemoryLoadRule m_MemoryLoadRule = null;
        private DiskLoadRule m_DiskLoadRule = null;
        /// <summary>
        /// Re-read through Refresh on every query, so a policy change is picked up at the next
        /// Ping2.
        /// </summary>
        private readonly GroupPolicySetting m_MaxNumberOfSessions;
        private readonly GroupPolicySetting m_ConcurrentLogonsTolerance;
        /// <summary>
        /// Guards the rules, the baselines, the threshold, the sample count and m_Disposed. Monitor
        /// locks are re-entrant, so ThresholdExceeded can take it while QueryLoadBalancingPayload
        /// already holds it.
        /// </summary>
        private readonly Object m_Lock = new Object();
        /// <summary>
        /// Decided once by DetermineTestLoadIndexStatus during construction.
        /// </summary>
        private bool m_TestLoadIndexesAccepted = false;
        /// <summary>
        /// Set under m_Lock by Dispose. DoSample checks it before restarting the timer.
        /// </summary>
        private bool m_Disposed = false;

        /// <summary>
        /// Captured once at construction and passed to every rule and policy setting. Changing it
        /// takes effect only in a new instance.
        /// </summary>
        private readonly bool m_TraceLoadBalancing;
        /// <summary>
        /// Signalled by the monitor thread when the maintenance mode differs from the last reported
        /// one.
        /// </summary>
        private readonly ICbpAgentHeartBeat m_AgentHeartbeat;
        public LoadBalancingMultiSession(ICbpAgentHeartBeat agentHeartbeat, IAgentEventLogManager eventLogManager)
        {
            Log.LoadBalancing.TraceEntry("LoadManagement LoadBalancingMultiSession:LoadBalancingMultiSession");

            m_AgentHeartbeat = agentHeartbeat;
            m_EventLogManager = eventLogManager;

            var agentParametersAccessors = PolicyUtilities.PolicySettingsFactory.CreateAgentParametersAccessors(
                                             LockSetting.No,
                                             CacheSetting.No);
            // All later trace checks in this class read this captured flag, not the accessor.
            m_TraceLoadBalancing = agentParametersAccessors.TraceLoadBalancing;

            // Policy - load balancing. User-configured.
            m_CpuLoadRule = new CpuLoadRule(m_EventLogManager, LoadBalancingMultiSession.MovingAverageInterval, LoadBalancingMultiSession.CpuMovingAverageDuration, m_TraceLoadBalancing);
            m_MemoryLoadRule = new MemoryLoadRule(m_EventLogManager, LoadBalancingMultiSession.MovingAverageInterval, LoadBalancingMultiSession.MemoryMovingAverageDuration, m_TraceLoadBalancing);
            m_DiskLoadRule = new DiskLoadRule(m_EventLogManager, LoadBalancingMultiSession.MovingAverageInterval, LoadBalancingMultiSession.DiskMovingAverageDuration, m_TraceLoadBalancing);

            // Initially, m_MaxNumberOfSessions=250 and m_ConcurrentLogonsTolerance=2
            InformationManager.g_PerformanceCounterFactory.StartCounters();    // Needs for CpuLoadRule

            // Both settings are built after the rules and before the timer starts, because the
            // first query may call Refresh on them.
            m_MaxNumberOfSessions = new GroupPolicySetting(m_EventLogManager, LoadBalancingMultiSession.DefaultMaximumNumberOfSessions, false, LoadBalancingRegistryLocation, MaxNumberOfSessionsName, m_TraceLoadBalancing);
            m_ConcurrentLogonsTolerance = new GroupPolicySetting(m_EventLogManager, LoadBalancingMultiSession.DefaultConcurrentLogonsTolerance, false, LoadBalancingRegistryLocation, ConcurrentLogonsToleranceName, m_TraceLoadBalancing);

            // The presence of the test-override marker is checked only here. Adding or removing it
            // later has no effect until a new instance is built.
            DetermineTestLoadIndexStatus();
            // The handler is attached before Start, so the first Elapsed cannot be missed.
            m_SampleTimer.Elapsed += DoSample;
            // A single firing per Start. DoSample restarts the timer, which keeps samples from
            // overlapping.
            m_SampleTimer.AutoReset = false;
            // The first sample comes 1 s after construction. The 30 s spacing starts after that.
            m_SampleTimer.Interval = LoadBalancingMultiSession.SamplerIntervalPriorToMovingAverageBeingAccurate; //in milliseconds
            m_SampleTimer.Start();

            // Only a server OS gets the registry monitor. Other OS types still read the
            // maintenance mode on every query through GetRdsMaintenanceMode.
            if (InformationManager.g_BrokerAgentOS == BrokerAgentOS.Server)
            {
                // IsBackground is left at its default of false, so the process does not exit while
                // this thread runs. Dispose signals it to stop.
                m_RdsMonitorThread = new Thread(DoRdsMonitorThread) { Name = "Rds maintenance mode monitor thread." };
                m_RdsMonitorThread.Start();
            }
            Log.LoadBalancing.TraceExit("LoadManagement LoadBalancingMultiSession:LoadBalancingMultiSession");
        }

        #region ILoadBalancing Members
        #region ILoadBalancing.QueryLoadBalancingPayload(...)

        /// <summary>
        /// Called just before the Ping2 is sent (heartbeat and trigger-initiated Ping2s)
        /// Provides the load indexes and the load trigger state to the regular and trigger-initiated Ping2 code
        /// </summary>
        /// <param name="payload">Load indexes for all of the rules used to compute the load index (can be null)</param>
        /// <param name="maxNumberOfSessions">Session limit</param>
        /// <param name="concurrentLogonsTolerance">Max logons tolerated</param>
        /// <param name="rdsMaintenanceMode">Whether RDS is in maintenance mode or not.</param>
        /// <param name="initialized">Whether indexes are considered reliable yet or not</param>
        /// <param name="sendNow">Whether the Ping should be sent because some threshold has been exceeded</param>
        public void QueryLoadBalancingPayload(out IList<LoadRuleIndex> payload, out Int32 maxNumberOfSessions,
            out Int32 concurrentLogonsTolerance, out RdsMaintenanceMode rdsMaintenanceMode, out bool initialized, out bool sendNow)
        {
            Log.LoadBalancing.TraceEntry("LoadManagement LoadBalancingMultiSession:QueryLoadBalancingPayload");

            // Stays null unless at least one rule has an index other than -1.
            payload = null;
            sendNow = false;

            // Everything below runs under the lock. This stops a sample from changing a rule
            // between the three reads, and stops SentLoadBalancingPayload from moving the baseline
            // mid-comparison.
            lock (m_Lock)
            {
                // Read fresh from the registry at each query, independent of the monitor thread.
                rdsMaintenanceMode = GetRdsMaintenanceMode();

                //Have sampling though we don't yet report - snapshot the current moving average values so we can decide whether
                //to send a Ping2 earlier than intended because the threshold has been exceeded
                Boolean cpuChangeTriggersReporting, memoryChangeTriggersReporting, diskIoChangeTriggersReporting;
                // A rule returns -1 when it has no index. The out flag reports whether that rule
                // itself wants the change sent.
                Int16 cpuLoadIndex = m_CpuLoadRule.GetLoadIndex(out cpuChangeTriggersReporting);
                Int16 memoryLoadIndex = m_MemoryLoadRule.GetLoadIndex(out memoryChangeTriggersReporting);
                Int16 diskLoadIndex = m_DiskLoadRule.GetLoadIndex(out diskIoChangeTriggersReporting);

                if (m_TraceLoadBalancing)
                {
                    Log.LoadBalancing.TraceInformation("LoadManagement LoadBalancingMultiSession:QueryLoadBalancingPayload - CPU: Index={0}, ChangeTriggersReporting={1}. Memory: Index={2}, ChangeTriggersReporting={3}. Disk: Index={4}, ChangeTriggersReporting={5}, RdsMaintenanceMode={6}", cpuLoadIndex, cpuChangeTriggersReporting.ToString(), memoryLoadIndex, memoryChangeTriggersReporting.ToString(), diskLoadIndex, diskIoChangeTriggersReporting.ToString(), rdsMaintenanceMode.ToString());
                }

                //The test load index values, if use of them is enabled, are accepted each time.
                //The registry is checked at the time the Ping2 is being constructed, not whenever the indexes are calculated.
                if (m_TestLoadIndexesAccepted)
                {
                    // Replaces a computed index only where a test value is present and between 1
                    // and 10000. Other indexes, including -1, are kept.
                    GetTestLoadIndexes(ref cpuLoadIndex, ref memoryLoadIndex, ref diskLoadIndex);
                    if (m_TraceLoadBalancing)
                    {
                        Log.LoadBalancing.TraceInformation("LoadManagement LoadBalancingMultiSession:QueryLoadBalancingPayload - Using test index values CPU={0}, Memory={1}, Disk={2}", cpuLoadIndex, memoryLoadIndex, diskLoadIndex);
                    }
                }

                //The payload stays null when no rule has an index available
                if ((cpuLoadIndex != -1) || (memoryLoadIndex != -1) || (diskLoadIndex != -1))
                {
                    // Entries are added in the order CPU, memory, disk, and only for rules with an
                    // index. The names must match the LoadRuleName strings that
                    // SentLoadBalancingPayload compares against.
                    payload = new List<LoadRuleIndex>();
                    if (cpuLoadIndex != -1)
                        payload.Add(new LoadRuleIndex { RuleName = m_CpuLoadRule.Name.ToString(), Load = cpuLoadIndex });

                    if (memoryLoadIndex != -1)
                        payload.Add(new LoadRuleIndex { RuleName = m_MemoryLoadRule.Name.ToString(), Load = memoryLoadIndex });

                    if (diskLoadIndex != -1)
                        payload.Add(new LoadRuleIndex { RuleName = m_DiskLoadRule.Name.ToString(), Load = diskLoadIndex });
                }

                //get policy values for any warnings
                m_MaxNumberOfSessions.Refresh();
                // This is the value that SentLoadBalancingPayload later receives back and records
                // as the baseline.
                maxNumberOfSessions = m_MaxNumberOfSessions.Value;
                // The event fires on every query until a Ping2 carrying the new value is recorded,
                // so several queries before a send raise it several times.
                if (maxNumberOfSessions != m_LastPing2MaxNumberOfSessions)
                    CdeEvents.BrokerAgentEvents.MaxNumberOfSessionsChanged(maxNumberOfSessions, m_LastPing2MaxNumberOfSessions);

                m_ConcurrentLogonsTolerance.Refresh();
                concurrentLogonsTolerance = m_ConcurrentLogonsTolerance.Value;
                if (concurrentLogonsTolerance != m_LastPing2ConcurrentLogonsTolerance)
                    CdeEvents.BrokerAgentEvents.ConcurrentLogonsToleranceChanged(concurrentLogonsTolerance, m_LastPing2ConcurrentLogonsTolerance);

                // True once 30000 × samples is at least 60000, which happens after 2 completed
                // samples, about 31 s after construction (a 1 s first tick plus 30 s). The CPU and
                // disk windows need 10 samples, so they may still be filling when this is true.
                initialized = ((ulong)LoadBalancingMultiSession.MovingAverageInterval * m_SamplesCompleted >= (ulong)LoadBalancingMultiSession.MemoryMovingAverageDuration);

                if (m_TraceLoadBalancing)
                {
                    Log.LoadBalancing.TraceInformation("LoadManagement LoadBalancingMultiSession:QueryLoadBalancingPayload - MaxNumberOfSessions={0}, ConcurrentLgonsTolerance={1}, Initialized={2}",
                           maxNumberOfSessions, concurrentLogonsTolerance, initialized.ToString());
                }
                // `||` short-circuits here. If any rule flag is true, ThresholdExceeded is not
                // called, so none of its threshold events are raised. If CPU exceeds the
                // threshold, the memory and disk checks and their events are skipped.
                if ((cpuChangeTriggersReporting || memoryChangeTriggersReporting || diskIoChangeTriggersReporting) ||
                     (ThresholdExceeded(m_CpuLoadRule.Name, cpuLoadIndex, m_LastPing2CpuUsageIndex) ||
                      ThresholdExceeded(m_MemoryLoadRule.Name, memoryLoadIndex, m_LastPing2MemoryUsageIndex) ||
                      ThresholdExceeded(m_DiskLoadRule.Name, diskLoadIndex, m_LastPing2DiskIoIndex))
                   || (maxNumberOfSessions != m_LastPing2MaxNumberOfSessions)

                   || (concurrentLogonsTolerance != m_LastPing2ConcurrentLogonsTolerance)

                   || (rdsMaintenanceMode != m_LastPing2RdsMaintenanceMode)
                   )
                {
                    sendNow = true;
                    Log.LoadBalancing.TraceInformation("LoadManagement LoadBalancingMultiSession:QueryLoadBalancingPayload - Ping2 should be sent now.");
                }
            }
            Log.LoadBalancing.TraceExit("LoadManagement LoadBalancingMultiSession:QueryLoadBalancingPayload");
        }
        #endregion ILoadBalancing.QueryLoadBalancingPayload(...)

        #region ILoadBalancing.QueryPvdPayload(...)
        /// <summary>
        /// Returns fixed values (Ready, 100, empty text, 0) and touches no state.
        /// </summary>
        public void QueryPvdPayload(out PvdStatus pvdStatus, out Int32 pvdPercentDone, out String currentPvdErrorText, out Int32 pvdEstimatedTimeToCompletion)
        {
            pvdStatus = PvdStatus.Ready;
            pvdPercentDone = 100;
            currentPvdErrorText = String.Empty;
            pvdEstimatedTimeToCompletion = 0;
        }
        #endregion ILoadBalancing.QueryPvdPayload(...)

        #region ILoadBalancing.SentLoadBalancingPayload(...)

        /// <summary>
        /// Called after a Ping2 is sent by the heartbeat or trigger-initiated Ping2 sending code.
        /// The reported load indexes are used as the baseline when sending trigger-initiated Ping2s
        /// </summary>
        /// <param name="payload">The list of load indexes reported as part of the Ping2</param>
        /// <param name="maxNumberOfSessions">The setting reported in the Ping2</param>
        /// <param name="concurrentLogonsTolerance">The setting reported in the Ping2</param>
        /// <param name="rdsMaintenanceMode">The value reported in the Ping2</param>
        public void SentLoadBalancingPayload(IList<LoadRuleIndex> payload, Int32 maxNumberOfSessions, Int32 concurrentLogonsTolerance, RdsMaintenanceMode rdsMaintenanceMode)
        {
            if (m_TraceLoadBalancing)
            {
                Log.LoadBalancing.TraceEntry("LoadManagement LoadBalancingMultiSession::SentLoadBalancingPayload - Entry. Last reported values... maxNumberOfSessions={0}, concurrentLogonsTolerance={1}, rdsMaintenanceMode={2}",
                                             maxNumberOfSessions, concurrentLogonsTolerance, rdsMaintenanceMode.ToString());
            }

            lock (m_Lock)
            {
                // These three recorded values are the baseline that the next
                // QueryLoadBalancingPayload compares against for an early send.
                m_LastPing2MaxNumberOfSessions = maxNumberOfSessions;
                m_LastPing2ConcurrentLogonsTolerance = concurrentLogonsTolerance;
                m_LastPing2RdsMaintenanceMode = rdsMaintenanceMode;
                // Reset before the payload is applied, so a rule missing from this Ping2 compares
                // from 0 next time. ThresholdExceeded also maps -1 to 0, so a missing rule and an
                // unavailable index are treated the same way.
                m_LastPing2CpuUsageIndex = m_LastPing2MemoryUsageIndex = m_LastPing2DiskIoIndex = 0;  //0 == sample unavailable

                //If variable payload is null, we haven't reported any load balancing info
                if (payload != null)
                {
                    foreach (LoadRuleIndex loadRuleIndex in payload)
                    {
                        // Matched against the enum names CPUUsage, MemoryUsage and Disk. An entry
                        // that matches none is logged as a warning and ignored, and its baseline
                        // stays 0.
                        if (loadRuleIndex.RuleName == LoadRuleName.CPUUsage.ToString())
                        {
                            m_LastPing2CpuUsageIndex = loadRuleIndex.Load;
                            Log.LoadBalancing.TraceInformation("LoadManagement LoadBalancingMultiSession:SentLoadBalancingPayload: - Last reported CPU index={0}", loadRuleIndex.Load);
                        }
                        else if (loadRuleIndex.RuleName == LoadRuleName.MemoryUsage.ToString())
                        {
                            m_LastPing2MemoryUsageIndex = loadRuleIndex.Load;
                            Log.LoadBalancing.TraceInformation("LoadManagement LoadBalancingMultiSession:SentLoadBalancingPayload - Last reported memory index={0}", loadRuleIndex.Load);
                        }
                        else if (loadRuleIndex.RuleName == LoadRuleName.Disk.ToString())
                        {
                            m_LastPing2DiskIoIndex = loadRuleIndex.Load;
                            Log.LoadBalancing.TraceInformation("LoadManagement LoadBalancingMultiSession:SentLoadBalancingPayload - Last reported disk index={0}", loadRuleIndex.Load);
                        }
                        else
                        {
                            m_EventLogManager.DetectedWarning("LoadManagement", EventIds.UnknownRuleNameReportedInSendLoadBalancingPayload, loadRuleIndex.RuleName.ToString(CultureInfo.InvariantCulture), loadRuleIndex.Load);
                            Log.LoadBalancing.TraceError("LoadManagement LoadBalancingMultiSession:SentLoadBalancingPayload - Unknown RuleName '{0}' was last reported with an index={1}", loadRuleIndex.RuleName.ToString(CultureInfo.InvariantCulture), loadRuleIndex.Load);
                        }
                    }
                }
            }
            if (m_TraceLoadBalancing)
            {
                Log.LoadBalancing.TraceExit("LoadManagement LoadBalancingMultiSession:SentLoadBalancingPayload");
            }
        }
        #endregion ILoadBalancing.SentLoadBalancingPayload(...)

        #region ILoadBalancing.UpdateThreshold
        /// <summary>
        /// Takes effect at the next comparison. No range is checked: 0 makes any difference
        /// trigger, and a negative value makes every comparison trigger, because an absolute
        /// difference is never below 0.
        /// </summary>
        public void UpdateThreshold(Int32 threshold)
        {
            lock (m_Lock)
            {
                m_UpdateThreshold = threshold;
                if (m_TraceLoadBalancing)
                {
                    Log.LoadBalancing.TraceInformation("LoadManagement LoadBalancingMultiSession:UpdateThreshold - New UpdateThreshold value of {0}", threshold);
                }
            }
        }
        #endregion ILoadBalancing.UpdateThreshold
        #endregion ILoadBalancing Members

        /// <summary>
        /// Sets m_TestLoadIndexesAccepted when the UseValues value exists under the override key. A
        /// missing key or a failed read leaves it false, and the failure is traced.
        /// </summary>
        private void DetermineTestLoadIndexStatus()
        {
            if (m_TraceLoadBalancing)
            {
                Log.LoadBalancing.TraceEntry("LoadManagement LoadBalancingMultiSession:DetermineTestLoadIndexStatus");
            }
            string registryLocation = DevStationRegistryLocation + '\\' + LoadRuleIndexesKeyName;
            // The key is opened read-only and disposed by the using block. A null result means the
            // key does not exist.
            using (IRegistryKey loadRuleIndexesKey = InformationManager.g_RegistryFactory.NewInstance().LocalMachine.OpenSubkey(registryLocation, false))
            {
                if (loadRuleIndexesKey != null)
                {
                    try
                    {
                        if (loadRuleIndexesKey.GetValue(LoadRuleIndexesUseValuesValue) != null)
                        {
                            // Locked even though this runs only from the constructor, so the flag
                            // is written under the same lock that QueryLoadBalancingPayload reads
                            // it under.
                            lock (m_Lock)
                            {
                                m_TestLoadIndexesAccepted = true;
                                if (m_TraceLoadBalancing)
                                {
                                    Log.LoadBalancing.TraceInformation("LoadManagement LoadBalancingMultiSession:DetermineTestLoadIndexStatus  If present, test load indexes will be used.");
                                }
                            }
                        }
                    }
                    catch (SecurityException exception)
                    {
                        Log.LoadBalancing.TraceError("LoadManagement LoadBalancingMultiSession:DetermineTestLoadIndexStatus - {0} on RegistryKey.GetValue for {1}\\{2} [{3}]. Error message='{4}'", exception.GetType(), DevStationRegistryLocation, LoadRuleIndexesKeyName, LoadRuleIndexesUseValuesValue, exception.Message);
                    }
                    catch (ObjectDisposedException exception)
                    {
                        Log.LoadBalancing.TraceError("LoadManagement LoadBalancingMultiSession:DetermineTestLoadIndexStatus - {0} on RegistryKey.GetValue for {1}\\{2} [{3}]. Error message='{4}'", exception.GetType(), DevStationRegistryLocation, LoadRuleIndexesKeyName, LoadRuleIndexesUseValuesValue, exception.Message);
                    }
                    catch (IOException exception)
                    {
                        Log.LoadBalancing.TraceError("LoadManagement LoadBalancingMultiSession:DetermineTestLoadIndexStatus - {0} on RegistryKey.GetValue for {1}\\{2} [{3}]. Error message='{4}'", exception.GetType(), DevStationRegistryLocation, LoadRuleIndexesKeyName, LoadRuleIndexesUseValuesValue, exception.Message);
                    }
                    catch (UnauthorizedAccessException exception)
                    {
                        Log.LoadBalancing.TraceError("LoadManagement LoadBalancingMultiSession:DetermineTestLoadIndexStatus - {0} on RegistryKey.GetValue for {1}\\{2} [{3}]. Error message='{4}'", exception.GetType(), DevStationRegistryLocation, LoadRuleIndexesKeyName, LoadRuleIndexesUseValuesValue, exception.Message);
                    }
                }
            }
            if (m_TraceLoadBalancing)
            {
                Log.LoadBalancing.TraceExit("LoadManagement LoadBalancingMultiSession:DetermineTestLoadIndexStatus");
            }
        }

        //This method is called while initializing the payload to checks the registry to see what, if any test load indexes should be used
        //Uses the optionally-configured test load index values in the payload if the registry keys are present
        private void GetTestLoadIndexes(ref Int16 cpuLoadRuleIndex, ref Int16 memoryLoadRuleIndex, ref Int16 diskLoadRuleIndex)
        {
            if (m_TraceLoadBalancing)
            {
                Log.LoadBalancing.TraceEntry("LoadManagement LoadBalancingMultiSession:GetTestLoadIndexes");
            }
            string registryLocation = DevStationRegistryLocation + '\\' + LoadRuleIndexesKeyName;
            using (IRegistryKey loadRuleIndexesKey = InformationManager.g_RegistryFactory.NewInstance().LocalMachine.OpenSubkey(registryLocation, false))
            {
                if (loadRuleIndexesKey != null)
                {
                    try
                    {
                        // Each value is optional and read independently. A missing value leaves
                        // the caller's index as it was.
                        Object rawValue = loadRuleIndexesKey.GetValue(LoadRuleIndexesCpuUsageValue);
                        if (rawValue != null)
                        {
                            // The unboxing cast expects the registry value to be stored as an int.
                            int proposedLoadIndex = (int)rawValue;
                            // Accepts 1 to 10000. For example, 7500 is used, while 0 or 12000 is
                            // traced and ignored. Because -1 is rejected, test mode cannot mark a
                            // rule as unavailable.
                            if ((proposedLoadIndex > 0) && (proposedLoadIndex < 10001))
                                cpuLoadRuleIndex = (Int16)proposedLoadIndex;
                            else if (m_TraceLoadBalancing)
                            {
                                Log.LoadBalancing.TraceInformation("LoadManagement LoadBalancingMultiSession:GetTestLoadIndexes - Invalid test CPUUsage value of {0} will be ignored.", proposedLoadIndex);
                            }
                        }

                        rawValue = loadRuleIndexesKey.GetValue(LoadRuleIndexesMemoryUsageValue);
                        if (rawValue != null)
                        {
                            int proposedLoadIndex = (int)rawValue;
                            if ((proposedLoadIndex > 0) && (proposedLoadIndex < 10001))
                                memoryLoadRuleIndex = (Int16)proposedLoadIndex;
                            else if (m_TraceLoadBalancing)
                            {
                                Log.LoadBalancing.TraceInformation("LoadManagement LoadBalancingMultiSession:GetTestLoadIndexes - Invalid test MemoryUsage value of {0} will be ignored.", proposedLoadIndex);
                            }
                        }

                        rawValue = loadRuleIndexesKey.GetValue(LoadRuleIndexesDiskUsageValue);
                        if (rawValue != null)
                        {
                            int proposedLoadIndex = (int)rawValue;
                            if ((proposedLoadIndex > 0) && (proposedLoadIndex < 10001))
                                diskLoadRuleIndex = (Int16)proposedLoadIndex;
                            else if (m_TraceLoadBalancing)
                            {
                                Log.LoadBalancing.TraceInformation("LoadManagement LoadBalancingMultiSession:GetTestLoadIndexes - Invalid test DiskUsage value of {0} will be ignored.", proposedLoadIndex);
                            }
                        }
                    }
                    catch (SecurityException exception)
                    {
                        Log.LoadBalancing.TraceError("LoadManagement LoadBalancingMultiSession:GetTestLoadIndexes - {0} on RegistryKey.GetValue for {1}\\{2}. Message string='{3}'", exception.GetType(), DevStationRegistryLocation, LoadRuleIndexesKeyName, exception.Message);
                    }
                    catch (ObjectDisposedException exception)
                    {
                        Log.LoadBalancing.TraceError("LoadManagement LoadBalancingMultiSession:GetTestLoadIndexes - {0} on RegistryKey.GetValue for {1}\\{2}. Message string='{3}'", exception.GetType(), DevStationRegistryLocation, LoadRuleIndexesKeyName, exception.Message);
                    }
                    catch (IOException exception)
                    {
                        Log.LoadBalancing.TraceError("LoadManagement LoadBalancingMultiSession:GetTestLoadIndexes - {0} on RegistryKey.GetValue for {1}\\{2}. Message string='{3}'", exception.GetType(), DevStationRegistryLocation, LoadRuleIndexesKeyName, exception.Message);
                    }
                    catch (UnauthorizedAccessException exception)
                    {
                        Log.LoadBalancing.TraceError("LoadManagement LoadBalancingMultiSession:GetTestLoadIndexes - {0} on RegistryKey.GetValue for {1}\\{2}. Message string='{3}'", exception.GetType(), DevStationRegistryLocation, LoadRuleIndexesKeyName, exception.Message);
                    }
                }
            }
            if (m_TraceLoadBalancing)
            {
                Log.LoadBalancing.TraceExit("LoadManagement LoadBalancingMultiSession:GetTestLoadIndexes");
            }
        }

        /// <summary>
        /// Timer callback, run on a thread-pool thread. It takes m_Lock, so a sample cannot
        /// interleave with a query, with SentLoadBalancingPayload or with Dispose.
        /// </summary>
        private void DoSample(Object sender, ElapsedEventArgs e)
        {
            if (m_TraceLoadBalancing)
            {
                Log.LoadBalancing.TraceEntry("LoadManagement LoadBalancingMultiSession:DoSample");
            }
            //Executed every 30-sec by the load sampling timer - we should be okay with arbitrary time between calls
            lock (m_Lock)
            {
                if (m_TraceLoadBalancing)
                {
                    Log.LoadBalancing.TraceInformation("LoadManagement LoadBalancingMultiSession:DoSample - Sample #{0}", m_SamplesCompleted);
                }
                try
                {
                    // The rules are sampled in a fixed order. If one throws, the rules after it
                    // are skipped for this tick.
                    m_CpuLoadRule.DoSample();
                    m_MemoryLoadRule.DoSample();
                    m_DiskLoadRule.DoSample();
                }
                finally
                {
                    // AutoReset is false, so the timer fires once per Start. Restarting here, after
                    // the samples are taken and under the lock, means samples never overlap and the 30
                    // second gap runs from the end of one sample. If a rule's DoSample throws, the
                    // timer is still restarted so that sampling continues.
                    if (!m_Disposed)
                    {
                        // The first tick used the 1 s interval. Every later tick uses the 30 s
                        // interval the rules were constructed with.
                        m_SampleTimer.Interval = LoadBalancingMultiSession.MovingAverageInterval; //in milliseconds
                        m_SampleTimer.Start();
                    }
                }
                // Reached only when all three samples succeed, so a failing tick does not move the
                // initialized flag forward.
                m_SamplesCompleted++;
            }
            if (m_TraceLoadBalancing)
            {
                Log.LoadBalancing.TraceExit("LoadManagement LoadBalancingMultiSession:DoSample");
            }
        }

        /// <summary>
        /// This thread monitors various registry keys that govern the RDS maintenance mode for the device.
        /// If the key values change, and the new overall maintenance mode is different from the last value used
        /// in the ping sent to the controller, the heartbeat thread is signaled to send a Ping2 to the controller
        /// with the updated value.
        /// It also serves to SERIALIZE changes to registry keys related to maintenance mode; If something changes concurrently
        /// with the value change being detected in this thread, rather than having multiple threads interleaved in processing,
        /// the concurrent changes will be detected after this processing is complete.
        /// </summary>
        private void DoRdsMonitorThread()
        {
            if (m_TraceLoadBalancing)
            {
                Log.LoadBalancing.TraceEntry("LoadManagement LoadBalancingMultiSession:DoRdsMonitorThread");
            }

            // Declared outside the try, so the finally block can dispose whichever keys were
            // created before a failure.
            MonitoredRegistryKey computerPolicyRegistryKey = null;
            MonitoredRegistryKey serverRegistryKey = null;
            MonitoredRegistryKey winlogonRegistryKey = null;
            bool shouldTerminate = false;

            try
            {
                //would normally put something like this in try / finally, but CA2000 doesn't recognize IDisposable as disposabled when using try / finally
                computerPolicyRegistryKey = new MonitoredRegistryKey(m_EventLogManager, InformationManager.g_RegistryFactory.NewInstance().LocalMachine, ComputerPolicyTerminalServicesRegistryLocation);
                serverRegistryKey = new MonitoredRegistryKey(m_EventLogManager, InformationManager.g_RegistryFactory.NewInstance().LocalMachine, RdsServerRegistryLocation);
                winlogonRegistryKey = new MonitoredRegistryKey(m_EventLogManager, InformationManager.g_RegistryFactory.NewInstance().LocalMachine, WinlogonRegistryLocation);

                // The array order defines the switch cases below: 0 is policy, 1 is server, 2 is
                // Winlogon, 3 is terminate. Reordering the array requires reordering the cases.
                WaitHandle[] waitHandleArray  = new WaitHandle[4];
                waitHandleArray[0] = computerPolicyRegistryKey.ChangeEvent;
                waitHandleArray[1] = serverRegistryKey.ChangeEvent;
                waitHandleArray[2] = winlogonRegistryKey.ChangeEvent;
                waitHandleArray[3] = m_TerminateRdsMonitorThreadEvent;

                do
                {
                    //change events are one-shot
                    computerPolicyRegistryKey.Monitor(false);
                    serverRegistryKey.Monitor(false);
                    winlogonRegistryKey.Monitor(false);

                    // WaitAny returns the lowest signalled index. If a key change and termination
                    // are both signalled, the key change is handled first. Termination is seen on
                    // the next pass because the manual-reset event stays set.
                    int reason = WaitHandle.WaitAny(waitHandleArray, RdsMonitorWaitTimeout);
                    switch (reason)
                    {
                        case 0: //ComputerPolicyRegistryKey changed
                            {
                                if (m_TraceLoadBalancing)
                                {
                                    Log.LoadBalancing.TraceInformation("LoadManagement LoadBalancingMultiSession:DoRdsMonitorThread - Key '{0}' has changed.", ComputerPolicyTerminalServicesRegistryLocation);
                                }
                                // Handled separately from the mode check below, which applies to
                                // all three key cases.
                                computerPolicyRegistryKey.EventReceived(); //reopen registry key
                                break;
                            }

                        case 1: //ServerRegistryKey changed
                            {
                                if (m_TraceLoadBalancing)
                                {
                                    Log.LoadBalancing.TraceInformation("LoadManagement LoadBalancingMultiSession:DoRdsMonitorThread - Key '{0}' has changed.", RdsServerRegistryLocation);
                                }
                                serverRegistryKey.EventReceived();  //reopen registry key
                                break;
                            }

                        case 2: //WinlogonRegistryKey changed
                            {
                                if (m_TraceLoadBalancing)
                                {
                                    Log.LoadBalancing.TraceInformation("LoadManagement LoadBalancingMultiSession:DoRdsMonitorThread - Key '{0}' has changed.", WinlogonRegistryLocation);
                                }
                                winlogonRegistryKey.EventReceived();  //reopen registry key
                                break;
                            }

                        case 3: //the m_TerminateRDSMonitorThreadEvent event is set, meaning it's time to stop monitoring the registry
                            {
                                if (m_TraceLoadBalancing)
                                {
                                    Log.LoadBalancing.TraceInformation("LoadManagement LoadBalancingMultiSession:DoRdsMonitorThread - TerminateRdsMonitorThreadEvent received.");
                                }
                                // The loop ends after this pass, and the maintenance mode is not
                                // re-read.
                                shouldTerminate = true;
                                break;
                            }

                        // No key changed within 10 s. The loop re-arms the monitors and waits
                        // again without reading any values.
                        case WaitHandle.WaitTimeout:  //wait timeout has expired - re-loop to keep monitoring
                            {
                                if (m_TraceLoadBalancing)
                                {
                                    Log.LoadBalancing.TraceInformation("LoadManagement LoadBalancingMultiSession:DoRdsMonitorThread - no change detected within '{0}' milliseconds of last check.", LoadBalancingMultiSession.RdsMonitorWaitTimeout);
                                }
                                break;
                            }

                        default: //should never get here
                            {
                                Log.LoadBalancing.TraceInformation("LoadManagement LoadBalancingMultiSession:DoRdsMonitorThread - unexpected reason for WaitAny exit.  Value={0}.", reason);
                                m_EventLogManager.DetectedWarning("LoadManagement", EventIds.UnknownReasonWhileWaitingForRegistryNotification, reason);
                            break;
                            }
                    }

                    // Any one of the three key changes leads to re-reading the combined mode, not
                    // just the changed value.
                    if ((reason == 0) || (reason == 1) || (reason == 2))
                    {
                        //We've seen occasional problems with inconsistent values if the key change is detected too
                        //quickly - allow a little delay until all settings are written, then refetch the combined RDS maintenance mode
                        Thread.Sleep(LoadBalancingMultiSession.RdsKeyCheckDelay);
                        // The sleep and the registry reads happen outside m_Lock, so heartbeat
                        // callers are not blocked during the delay.
                        RdsMaintenanceMode currentRdsMaintenanceMode = GetRdsMaintenanceMode();
                        Console.WriteLine(currentRdsMaintenanceMode.ToString());
                        // Compared with the last reported mode, not the last observed one. A mode
                        // that changes again before a Ping2 is recorded signals the heartbeat
                        // again, and a change back to the reported mode signals nothing.
                        lock (m_Lock)
                        {
                            if (currentRdsMaintenanceMode != m_LastPing2RdsMaintenanceMode)
                            {
                                Log.LoadBalancing.TraceInformation("LoadManagement LoadBalancingMultiSession:DoRdsMonitorThread - previous RdsMode={0}, new mode={1}.", m_LastPing2RdsMaintenanceMode.ToString(), currentRdsMaintenanceMode.ToString());
                                CdeEvents.BrokerAgentEvents.RdsMaintenanceModeChanged(currentRdsMaintenanceMode.ToString(), m_LastPing2RdsMaintenanceMode.ToString());
                                // Only notifies the heartbeat. The baseline moves when
                                // SentLoadBalancingPayload records the mode that was actually
                                // sent.
                                m_AgentHeartbeat.RdsMaintenanceModeChange();
                            }
                        }
                    }
                }
                while (shouldTerminate == false);
            }
            catch
            { 
                 /* Nothing to do - we've tried and registry monitoring just isn't available */ 
            }
            finally
            {
                // Disposes whichever keys were created, even if building a later key threw and the
                // generic catch absorbed the exception.
                if (computerPolicyRegistryKey != null)
                {
                    computerPolicyRegistryKey.Dispose();
                }
                if (serverRegistryKey != null)
                {
                    serverRegistryKey.Dispose();
                }
                if (winlogonRegistryKey != null)
                {
                    winlogonRegistryKey.Dispose();
                }
            }

            if (m_TraceLoadBalancing)
            {
                Log.LoadBalancing.TraceExit("LoadManagement LoadBalancingMultiSession:DoRdsMonitorThread");
            }
        }

        /// <summary>
        /// Returns true, and raises the threshold event, when the absolute index change is strictly
        /// greater than m_UpdateThreshold. Example: threshold 500, old -1 (treated as 0), new 400
        /// gives 400, which is false. A new value of 600 gives true.
        /// </summary>
        private Boolean ThresholdExceeded(LoadRuleName ruleName, Int16 newIndexValue, Int16 oldIndexValue)
        {
            Boolean result = false;

            //adjust for "not available" condition
            if (newIndexValue == -1) newIndexValue = 0;
            if (oldIndexValue == -1) oldIndexValue = 0;

            // Re-entered while QueryLoadBalancingPayload already holds m_Lock. This is allowed
            // because Monitor locks are re-entrant.
            lock (m_Lock)
            {
                if (m_TraceLoadBalancing)
                {
                    Log.LoadBalancing.TraceInformation("LoadManagement LoadBalancingMultiSession:ThresholdExceeded - Rule={0}, new index value={1}, last reported index value ={2}, update threshold={3}", ruleName.ToString(), newIndexValue, oldIndexValue, m_UpdateThreshold);
                }
                // Subtracting two Int16 values produces an int, so the difference of values up to
                // 10000 cannot overflow.
                if (((int)Math.Abs(oldIndexValue - newIndexValue)) > m_UpdateThreshold)
                {
                    result = true;
                    Log.LoadBalancing.TraceInformation("LoadManagement LoadBalancingMultiSession:ThresholdExceeded - {0} threshold is exceeded", ruleName.ToString());
                    CdeEvents.BrokerAgentEvents.LoadIndexUpdateThresholdExceeded(ruleName.ToString(), newIndexValue, oldIndexValue, m_UpdateThreshold);
                }
            }
            return result;
        }

        /// <summary>
        /// Returns the more restrictive of the system-level and computer-level maintenance mode values.
        /// </summary>
        /// <returns></returns>
        private RdsMaintenanceMode GetRdsMaintenanceMode()
        {
            // Checked first. A Winlogon string of "1" yields Disabled whatever the other values
            // are.
            Object registryValue = InformationManager.g_RegistryFactory.NewInstance().GetValue(LocalMachineRoot + WinlogonRegistryLocation, RdsMaintenanceModeWinlogonValue, null);
            if (registryValue != null)
            {
                if (m_TraceLoadBalancing)
                {
                    Log.LoadBalancing.TraceInformation("LoadManagement LoadBalancingMultiSession:GetRdsMaintenanceMode - Key '{0}', valuename '{1}' is {2}", LocalMachineRoot + WinlogonRegistryLocation, RdsMaintenanceModeWinlogonValue, registryValue.ToString());
                }
                if (((string)registryValue) == "1")
                {
                    return RdsMaintenanceMode.Disabled;
                }
            }

            // Drain mode from the server key, used as the result whenever no deny value forces
            // Disabled.
            RdsMaintenanceMode sysRdsMaintentanceMode = RdsMaintenanceMode.Enabled;
            registryValue = InformationManager.g_RegistryFactory.NewInstance().GetValue(LocalMachineRoot + RdsServerRegistryLocation, RdsMaintenanceModeServerValue, null);
            if (registryValue != null)
            {
                if (m_TraceLoadBalancing)
                {
                    Log.LoadBalancing.TraceInformation("LoadManagement LoadBalancingMultiSession:GetRdsMaintenanceMode - Key '{0}', valuename '{1}' is {2}", LocalMachineRoot + RdsServerRegistryLocation, RdsMaintenanceModeServerValue, registryValue.ToString());
                }
                if ((int)registryValue == 1)
                {
                    sysRdsMaintentanceMode = RdsMaintenanceMode.OrphanDrain;
                }
                if ((int)registryValue == 2)
                {
                    sysRdsMaintentanceMode = RdsMaintenanceMode.DrainUntilRestart;
                }
            }
            // The policy deny value takes precedence. When it is present and not 1, the result is
            // the drain mode, and the server key's deny value is never read.
            registryValue = InformationManager.g_RegistryFactory.NewInstance().GetValue(LocalMachineRoot + ComputerPolicyTerminalServicesRegistryLocation, RdsMaintenanceModeComputerPolicyValue, null);
            if (registryValue != null)
            {
                if (m_TraceLoadBalancing)
                {
                    Log.LoadBalancing.TraceInformation("LoadManagement LoadBalancingMultiSession:GetRdsMaintenanceMode - Key '{0}', valuename '{1}' is {2}", LocalMachineRoot + ComputerPolicyTerminalServicesRegistryLocation, RdsMaintenanceModeComputerPolicyValue, registryValue.ToString());
                }
                if ((int)registryValue == 1)
                {
                    return RdsMaintenanceMode.Disabled;
                }
                else
                {
                    if (sysRdsMaintentanceMode != RdsMaintenanceMode.Enabled)
                    {
                        return sysRdsMaintentanceMode;
                    }
                    return RdsMaintenanceMode.Enabled;
                }
            }
            // Fallback used only when the policy value is absent. Example: drain 1 with server
            // deny 1 gives Disabled. Drain 2 with server deny 0 gives DrainUntilRestart.
            registryValue = InformationManager.g_RegistryFactory.NewInstance().GetValue(LocalMachineRoot + RdsServerRegistryLocation, RdsMaintenanceModeComputerPolicyValue, null);
            if (registryValue != null)
            {
                if (m_TraceLoadBalancing)
                {
                    Log.LoadBalancing.TraceInformation("LoadManagement LoadBalancingMultiSession:GetRdsMaintenanceMode - Key '{0}', valuename '{1}' is {2}", LocalMachineRoot + RdsServerRegistryLocation, RdsMaintenanceModeComputerPolicyValue, registryValue.ToString());
                }
                if ((int)registryValue == 1)
                {
                    return RdsMaintenanceMode.Disabled;
                }
                if (sysRdsMaintentanceMode != RdsMaintenanceMode.Enabled)
                {
                    return sysRdsMaintentanceMode;
                }
            }
            // Either branch here returns the drain mode, which is Enabled when the server drain
            // value is absent or is neither 1 nor 2.
            if (sysRdsMaintentanceMode == RdsMaintenanceMode.Enabled)
            {
                return RdsMaintenanceMode.Enabled;
            }
            return sysRdsMaintentanceMode;
        }

        /// <summary>
        /// Finalizer path. It stops the timer and signals the monitor thread, but leaves the rules
        /// and the timer object undisposed.
        /// </summary>
        ~LoadBalancingMultiSession()
        {
            Dispose(false);
        }

        #region IDisposable implementation
#pragma warning disable S2953 
        /// <summary>
        /// SuppressFinalize stops the finalizer from running the cleanup a second time.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
#pragma warning restore S2953 

        /// <summary>
        /// Idempotent: m_Disposed is checked and set under m_Lock, so a second call does nothing.
        /// </summary>
        private void Dispose(bool disposing)
        {
            lock (m_Lock)
            {
                if (m_Disposed == false)
                {
                    if (m_SampleTimer != null)
                    {
                        // Stopped under the lock. A DoSample that is waiting for the lock will
                        // then see m_Disposed and will not restart the timer.
                        m_SampleTimer.Stop();
                    }
                    if (m_RdsMonitorThread != null)
                    {
                        // Setting the event wakes WaitAny at index 3 so the loop exits. The thread
                        // is not joined and finishes on its own.
                        m_TerminateRdsMonitorThreadEvent.Set();       //trigger mechanism should cause monitoring thread to fall out
                        m_TerminateRdsMonitorThreadEvent.Close();     //release Windows handle

                        m_RdsMonitorThread = null;
                    }
                    
                    // Only an explicit Dispose releases the rules and the timer. The finalizer
                    // path skips this block.
                    if (disposing)
                    {
                        if (m_CpuLoadRule != null)
                        {
                            m_CpuLoadRule.Dispose(); 
                            m_CpuLoadRule = null;
                        }

                        if (m_MemoryLoadRule != null)
                        {
                            m_MemoryLoadRule.Dispose(); 
                            m_MemoryLoadRule = null;
                        }

                        if (m_DiskLoadRule != null)
                        {
                            m_DiskLoadRule.Dispose(); 
                            m_DiskLoadRule = null;
                        }

                        if (m_SampleTimer != null)
                        {
                            m_SampleTimer.Dispose(); 
                            m_SampleTimer = null;
                        }
                    }
                    // Set last, inside the lock, so concurrent callers either see the full cleanup
                    // or none of it.
                    m_Disposed = true;
                }
            }
        }
        #endregion IDisposable impleentation
    }
}
