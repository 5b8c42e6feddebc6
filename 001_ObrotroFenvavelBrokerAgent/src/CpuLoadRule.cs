/*
 * Turns total processor usage into a load index from 0 to 10000, or -1 when the rule is disabled.
 * DoSample reads the processor counter and can subtract the CPU time spent by processes the helper
 * selects for a policy-set priority class, then feeds the result into the base class moving
 * average. GetLoadIndex scales that average against the configured full-load value, then refreshes
 * both policy settings to decide whether a change must be reported. Both public methods run under
 * the shared Lock, and sampling with exclusion enabled sleeps about one second while holding it.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Threading;

using Obrotro.BrokerAgent.EventLog;
using Obrotro.Fenvavel.BrokerAgent.Cde.Events;
using Obrotro.Fenvavel.BrokerAgent.EventLogManagement;
using Obrotro.Fenvavel.Protocol.Constants;

namespace Obrotro.Fenvavel.BrokerAgent
{
    /// <summary>
    /// This load rule calculates a load index based on processor performance counter information.
    /// </summary>
    internal class CpuLoadRule : LoadRule
    {
        #region Fields
        /// <summary>
        /// Passed to the base constructor as the default; when GroupPolicySetting.Value is 90, an
        /// average of 45% gives index 5000.
        /// </summary>
        private const int DefaultFullLoadPercent = 90;
        /// <summary>
        /// Default priority for the exclusion policy, later converted to a ProcessPriorityClass by
        /// ConvertWin32BasePriorityToProcessPriority.
        /// </summary>
        private const int DefaultPriorityThreshold = (int)Win32PriorityClass.NORMAL_PRIORITY_CLASS;

        private readonly bool m_TraceLoadBalancing;
        private readonly GroupPolicySetting m_ExtendedGroupPolicySetting;
        /// <summary>
        /// Read once at construction; it scales the tick budget in GetCpuUsageToExclude.
        /// </summary>
        private readonly int m_CpuCount = Environment.ProcessorCount;
        #endregion

        #region Public Methods

        public CpuLoadRule(IAgentEventLogManager eventLogManager, int movingAverageInterval, int movingAverageDuration, bool traceLoadBalancing)
            : base(LoadRuleName.CPUUsage, eventLogManager, "Processor", "% Processor Time", "_Total", true, DefaultFullLoadPercent, "CPUUsage", movingAverageInterval, movingAverageDuration, traceLoadBalancing)
        {
            // A second policy setting, separate from the base rule's GroupPolicySetting, holding
            // the priority class whose process CPU time is subtracted from each sample.
            m_ExtendedGroupPolicySetting = new GroupPolicySetting(eventLogManager, DefaultPriorityThreshold, false, "Software\\Policies\\Obrotro\\LoadManagement", "CpuUsageExcludedProcessPriority", traceLoadBalancing);
            m_TraceLoadBalancing = traceLoadBalancing;
        }

        #endregion

        #region Public Methods Specific To LoadRule
        /// <summary>
        /// Perform the sampling of data.
        /// </summary>
        public override void DoSample()
        {
            if (m_TraceLoadBalancing)
            {
                Log.LoadBalancing.TraceEntry("LoadManagement CpuLoadRule:DoSample");
            }

            lock (Lock)
            {
                // A disabled rule adds nothing to the moving average.
                if (GroupPolicySetting.IsEnabled)
                {
                    if (PerformanceCounter != null)
                    {
                        try
                        {
                            //if this is the first time around, toss the value. The two time through always return 0
                            if (FirstSample)
                            {
                                Log.LoadBalancing.TraceInformation("LoadManagement CpuLoadRule:DoSample - Ignoring first sample");
                                PerformanceFactory.NextValue(PerformanceCounter);
                                // FirstSample is cleared only after the discarding read succeeds,
                                // so a throw there repeats the discard on the next call.
                                FirstSample = false;

                                //If there is only one CPU present we need to increase the sleep to allow the first reading to calculate
                                //otherwise we run the risk of getting a 0 back the second time around
                                Thread.Sleep(1000);
                            }

                            //get the percentage of CPU being consumed
                            var value = PerformanceFactory.NextValue(PerformanceCounter);
                            Log.LoadBalancing.TraceInformation("LoadManagement CpuLoadRule:DoSample - Current CPU Usage = {0}", value);

                            // Example: if the counter reads 70 and the excluded processes used 25,
                            // the sample is 45; if they used 80, the sample is clamped to 0 rather
                            // than going negative. Computing the exclusion adds another one-second
                            // sleep inside the lock.
                            if (m_ExtendedGroupPolicySetting.IsEnabled)
                            {
                                float cpuUsageToExclude = GetCpuUsageToExclude(m_ExtendedGroupPolicySetting.Value);
                                value = (value > cpuUsageToExclude) ? value - cpuUsageToExclude : 0;
                            }

                            MovingAverage.AddSample(value);
                        }
                        catch (Win32Exception w32ex)
                        {
                            // Each of these three exception types drops just this sample after a
                            // warning event and a trace; any other exception leaves the method,
                            // and the lock statement releases the lock.
                            EventLogManager.DetectedWarning("LoadManagement", EventIds.UnableToQueryPerformanceCounter, PerformanceCounter.CategoryName, PerformanceCounter.CounterName, PerformanceCounter.InstanceName, w32ex.GetType(), w32ex.Message);
                            Log.LoadBalancing.TraceError("LoadManagement CpuLoadRule:DoSample - Skipping sample. PerformanceCounter.NextValue threw {0}. Message='{1}'", w32ex.GetType(), w32ex.Message);
                        }
                        catch (InvalidOperationException invalidOperationException)
                        {
                            EventLogManager.DetectedWarning("LoadManagement", EventIds.UnableToQueryPerformanceCounter, PerformanceCounter.CategoryName, PerformanceCounter.CounterName, PerformanceCounter.InstanceName, invalidOperationException.GetType(), invalidOperationException.Message);
                            Log.LoadBalancing.TraceError("LoadManagement CpuLoadRule:DoSample - Skipping sample. PerformanceCounter.NextValue threw {0}. Message='{1}'", invalidOperationException.GetType(), invalidOperationException.Message);
                        }
                        catch (UnauthorizedAccessException unauthorizedException)
                        {
                            EventLogManager.DetectedWarning("LoadManagement", EventIds.UnableToQueryPerformanceCounter, PerformanceCounter.CategoryName, PerformanceCounter.CounterName, PerformanceCounter.InstanceName, unauthorizedException.GetType(), unauthorizedException.Message);
                            Log.LoadBalancing.TraceError("LoadManagement CpuLoadRule:DoSample - Skipping sample. PerformanceCounter.NextValue threw {0}. Message='{1}'", unauthorizedException.GetType(), unauthorizedException.Message);
                        }
                    }
                    else
                    {
                        Log.LoadBalancing.TraceError("LoadManagement CpuLoadRule:DoSample - Skipping sample. Performance counter is null");
                    }
                }
            }

            if (m_TraceLoadBalancing)
            {
                Log.LoadBalancing.TraceExit("LoadManagement CpuLoadRule:DoSample");
            }
        }

        /// <summary>
        /// Returns the load index based on collected samples.
        /// </summary>
        /// <returns>Load index</returns>
        public override short GetLoadIndex(out bool loadRuleChangeTriggersReporting)
        {
            if (m_TraceLoadBalancing)
            {
                Log.LoadBalancing.TraceEntry("LoadManagement CpuLoadRule:GetLoadIndex");
            }

            short loadIndex;
            lock (Lock)
            {
                //if the load rule is enabled, get the load index, otherwise set it to -1
                if (GroupPolicySetting.IsEnabled)
                {
                    // A zero or negative full-load value cannot serve as a divisor here, so the
                    // index is forced to 0 instead.
                    if (GroupPolicySetting.Value > 0)
                    {
                        var averageValue = MovingAverage.Average;
                        // Example: an average of 45 against a value of 90 gives 0.5 × 10000 =
                        // 5000; an average of 99 gives 11000, which Math.Min caps at 10000,
                        // raising the fully-loaded event below.
                        loadIndex = (short)(Math.Min(Math.Round((averageValue / GroupPolicySetting.Value) * 10000), 10000));
                        Log.LoadBalancing.TraceInformation("LoadManagement CpuLoadRule:GetLoadIndex - MovingAverage={0}, maxValue={1}, index={2}", averageValue, GroupPolicySetting.Value, loadIndex);

                        if (10000 == loadIndex)
                        {
                            CdeEvents.BrokerAgentEvents.ServerFullyLoaded(LoadRuleName.CPUUsage.ToString());
                        }
                    }
                    else
                    {
                        loadIndex = 0;
                        Log.LoadBalancing.TraceInformation("LoadManagement CpuLoadRule:GetLoadIndex - This load has an invalid value of {0}. Setting index to {1}.", GroupPolicySetting.Value, loadIndex);
                    }
                }
                else
                {
                    // -1 marks the rule as disabled, distinct from 0 for an invalid full-load
                    // value.
                    loadIndex = -1;
                    Log.LoadBalancing.TraceInformation("LoadManagement CpuLoadRule:GetLoadIndex - This load rule is disabled. Skipping index calculation.");
                }

                //refresh the configuration and check if it changed - will result in loadindex being sent to the controller
                loadRuleChangeTriggersReporting = RefreshRuleConfiguration();

                // The index above was computed with the settings in force before these refreshes,
                // so a change takes effect on the next call. The extended setting is refreshed
                // only while the main rule is enabled, which is checked after the main rule's own
                // refresh.
                if (GroupPolicySetting.IsEnabled && RefreshExtendedRuleConfiguration())
                {
                    //refresh the extended configuration and check if it changed - will result in loadindex being sent to the controller
                    loadRuleChangeTriggersReporting = true;
                }

                // A change reported by either refresh raises one LoadRuleChanged event per call.
                if (loadRuleChangeTriggersReporting)
                {
                    CdeEvents.BrokerAgentEvents.LoadRuleChanged(LoadRuleName.CPUUsage.ToString());
                }
            }

            if (m_TraceLoadBalancing)
            {
                Log.LoadBalancing.TraceExit("LoadManagement CpuLoadRule:GetLoadIndex");
            }

            return loadIndex;
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Reports a change only when the exclusion setting was enabled before the refresh and is
        /// now disabled or has a different value; turning it on from disabled does not report. The
        /// C# lock is reentrant, so taking Lock again inside GetLoadIndex does not block.
        /// </summary>
        private bool RefreshExtendedRuleConfiguration()
        {
            bool loadRuleChangeTriggersReporting = false;

            lock (Lock)
            {
                var oldValue = m_ExtendedGroupPolicySetting.Value;
                var oldEnable = m_ExtendedGroupPolicySetting.IsEnabled;

                m_ExtendedGroupPolicySetting.Refresh();

                if (oldEnable)
                {
                    if ((!m_ExtendedGroupPolicySetting.IsEnabled) || (oldValue != m_ExtendedGroupPolicySetting.Value))
                    {
                        loadRuleChangeTriggersReporting = true;

                        if (m_TraceLoadBalancing)
                        {
                            Log.LoadBalancing.TraceInformation("LoadManagement CpuLoadRule:RefreshExtendedRuleConfiguration - Reportable configuration change. OldEnable={0}, NewEnabled={1}, OldValue={2}, NewValue={3}", oldEnable, m_ExtendedGroupPolicySetting.IsEnabled, oldValue, m_ExtendedGroupPolicySetting.Value);
                        }
                    }
                }
            }

            return loadRuleChangeTriggersReporting;
        }

        /// <summary>
        /// Measures the share of all processors used by the selected processes over about one
        /// second. Two snapshots taken one second apart are matched by UniqueId, and the summed
        /// processor-time difference is divided by the processor count times the elapsed wall-clock
        /// ticks.
        /// </summary>
        private float GetCpuUsageToExclude(int priorityThreshold)
        {
            ProcessPriorityClass processPriority = ConvertWin32BasePriorityToProcessPriority(priorityThreshold);

            DateTime t1 = DateTime.UtcNow;

            IEnumerable<SystemProcessInformationHelper.ProcessTimes> firstSpid = SystemProcessInformationHelper.GetProcessTimes(processPriority);

            // The sleep sets the measurement window, but the actual elapsed time from t1 to t2 is
            // what enters the calculation, not a fixed one second.
            Thread.Sleep(1000);

            DateTime t2 = DateTime.UtcNow;

            IEnumerable<SystemProcessInformationHelper.ProcessTimes> secondSpid = SystemProcessInformationHelper.GetProcessTimes(processPriority);

            Dictionary<string, long> firstProcessTimes = new Dictionary<string, long>();
            foreach (SystemProcessInformationHelper.ProcessTimes processTimes in firstSpid)
            {
                // If UniqueId repeats, the indexer keeps the last entry instead of throwing as Add
                // would.
                firstProcessTimes[processTimes.UniqueId] = processTimes.ProcessorTime;
            }

            long ticksConsumed = 0;
            foreach (SystemProcessInformationHelper.ProcessTimes processTimes in secondSpid)
            {
                if (firstProcessTimes.ContainsKey(processTimes.UniqueId))
                {
                    ticksConsumed += processTimes.ProcessorTime - firstProcessTimes[processTimes.UniqueId];
                }
                else
                {
                    // A process absent from the first snapshot is counted with its whole processor
                    // time; processes absent from the second snapshot contribute nothing.
                    ticksConsumed += processTimes.ProcessorTime;
                }
            }

            float cpuUsage;

            if (ticksConsumed > 0)
            {
                // Example: 4 processors and 1.0 s elapsed (10,000,000 DateTime ticks) give
                // 40,000,000 available ticks, and 10,000,000 consumed gives 25%. ProcessorTime is
                // treated as being in the same unit as DateTime ticks.
                long ticksAvailable = m_CpuCount * (t2.Ticks - t1.Ticks);

                if (ticksConsumed < ticksAvailable)
                {
                    cpuUsage = (((float)ticksConsumed / (float)ticksAvailable) * 100);
                }
                else
                {
                    // Consumption at or above the budget, which whole-time counting of newly seen
                    // processes can cause, is capped at 100.
                    cpuUsage = 100;
                }

                Log.LoadBalancing.TraceInformation("LoadManagement CpuLoadRule:GetCpuUsageToExclude - Ticks consumed={0}, Ticks available={1}", ticksConsumed, ticksAvailable);
            }
            else
            {
                // No consumption, or a negative net total, means nothing is excluded.
                cpuUsage = 0;
            }

            Log.LoadBalancing.TraceInformation("LoadManagement CpuLoadRule:GetCpuUsageToExclude - CPU Usage of {0} attributable to processes below a base priority level of {1} (matching ProcessPriorityClass is '{2}')", cpuUsage, priorityThreshold, processPriority.ToString());
            return cpuUsage;
        }

        /// <summary>
        /// Maps a Win32 priority class constant from policy to the matching ProcessPriorityClass.
        /// Any other value falls back to Idle with a trace message, so a bad policy value still
        /// yields a usable class.
        /// </summary>
        private static ProcessPriorityClass ConvertWin32BasePriorityToProcessPriority(int basePriority)
        {
            ProcessPriorityClass processPriority;

            switch (basePriority)
            {
                case (int)Win32PriorityClass.HIGH_PRIORITY_CLASS:
                    processPriority = ProcessPriorityClass.High;
                    break;

                case (int)Win32PriorityClass.ABOVE_NORMAL_PRIORITY_CLASS:
                    processPriority = ProcessPriorityClass.AboveNormal;
                    break;

                case (int)Win32PriorityClass.NORMAL_PRIORITY_CLASS:
                    processPriority = ProcessPriorityClass.Normal;
                    break;

                case (int)Win32PriorityClass.BELOW_NORMAL_PRIORITY_CLASS:
                    processPriority = ProcessPriorityClass.BelowNormal;
                    break;

                case (int)Win32PriorityClass.IDLE_PRIORITY_CLASS:
                    processPriority = ProcessPriorityClass.Idle;
                    break;

                case (int)Win32PriorityClass.REALTIME_PRIORITY_CLASS:
                    processPriority = ProcessPriorityClass.RealTime;
                    break;

                default:
                    processPriority = ProcessPriorityClass.Idle;
                    Log.LoadBalancing.TraceInformation("LoadManagement CpuLoadRule:ConvertWin32BasePriorityToProcessPriority - Base priority has an invalid value of {0}. Converting to 'ProcessPriorityClass.Idle'.", basePriority);
                    break;
            }

            return processPriority;
        }

        #endregion
    }
}
