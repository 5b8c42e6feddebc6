/*
 * Computes a 0 to 10000 memory load index from installed RAM and the moving average of the
 * "Available MBytes" counter kept by the LoadRule base. Used memory is installed RAM minus that
 * average. It is mapped linearly between a no-load floor in MB, taken from a second policy value
 * (default 768), and a full-load ceiling given as a percentage of installed RAM (default 90). Each
 * GetLoadIndex call computes the index with the current settings first, then refreshes both policy
 * values and the installed RAM under the same lock, so changes take effect on the next call. A
 * disabled rule yields -1.
 */
using System;
using System.Threading;
using Obrotro.Fenvavel.BrokerAgent.Cde.Events;
using Obrotro.Fenvavel.BrokerAgent.EventLogManagement;
using Obrotro.Fenvavel.Protocol.Constants;

namespace Obrotro.Fenvavel.BrokerAgent
{
    internal class MemoryLoadRule : LoadRule
    {
        /// <summary>
        /// Zero when the memory provider is missing, in which case the rule is also disabled.
        /// </summary>
        private ulong m_InstalledMbs;
        private const int DefaultFullLoadPercent = 90;
        private const int DefaultNoLoadMbs = 768;
        readonly bool m_TraceLoadBalancing;
        /// <summary>
        /// No-load floor in MB; the base GroupPolicySetting holds the full-load percentage.
        /// </summary>
        private readonly GroupPolicySetting m_ExtendedGroupPolicySetting;

        public MemoryLoadRule(IAgentEventLogManager eventLogManager, int movingAverageInterval, int movingAverageDuration, bool traceLoadBalancing)
            : base(LoadRuleName.MemoryUsage, eventLogManager, "Memory", "Available MBytes", null, true, DefaultFullLoadPercent, "MemoryUsage", movingAverageInterval, movingAverageDuration, traceLoadBalancing)
        {
            m_ExtendedGroupPolicySetting = new GroupPolicySetting(eventLogManager, DefaultNoLoadMbs, false, "Software\\Policies\\Obrotro\\LoadManagement", "MemoryUsageBaseLoad", traceLoadBalancing);
            m_TraceLoadBalancing = traceLoadBalancing;

            // Reads RAM once at construction, so the first GetLoadIndex has a value to work with.
            RefreshInstalledRamMbs();
        }

        public override short GetLoadIndex(out bool loadRuleChangeTriggersReporting)
        {
            if (m_TraceLoadBalancing)
            {
                Log.LoadBalancing.TraceEntry("LoadManagement MemoryLoadRule:GetLoadIndex");
            }

            short loadIndex;

            // RefreshExtendedRuleConfiguration takes this lock again from inside it, which works
            // because C# locks are re-entrant on the same thread.
            lock (Lock)
            {
                if (GroupPolicySetting.IsEnabled)
                {
                    float movingAverage = MovingAverage.Average;
                    float noLoadMbs = m_ExtendedGroupPolicySetting.Value;
                    // The average is treated as available MB. If it exceeds installed RAM the
                    // difference goes negative and is clamped to 0 below.
                    float usedMbs = m_InstalledMbs - movingAverage;
                    if (0 > usedMbs)
                    {
                        usedMbs = 0;

                        if (m_TraceLoadBalancing)
                        {
                            Log.LoadBalancing.TraceInformation("LoadManagement MemoryLoadRule:GetLoadIndex - InstalledMbs={0}, movingAverage={1}. Calculated usedMbs={2}.  Setting usedMbs to 0",
                                m_InstalledMbs, movingAverage, usedMbs);
                        }
                    }

                    float fullLoadMbs;
                    // Values of 100 or more are treated as 100%, so the ceiling never exceeds
                    // installed RAM.
                    if (GroupPolicySetting.Value < 100)
                    {
                        // calculate the full load value in terms of megs installed
                        fullLoadMbs = GroupPolicySetting.Value * (float)m_InstalledMbs / 100;

                        if (m_TraceLoadBalancing)
                        {
                            Log.LoadBalancing.TraceInformation("LoadManagement MemoryLoadRule:GetLoadIndex - FullLoadValue is {0}%.  fullLoadMbs calculated as {1}", GroupPolicySetting.Value, fullLoadMbs);
                        }
                    }
                    else
                    {
                        fullLoadMbs = m_InstalledMbs;

                        if (m_TraceLoadBalancing)
                        {
                            Log.LoadBalancing.TraceInformation("LoadManagement MemoryLoadRule:GetLoadIndex - FullLoadValue is {0}%.  Setting fullLoadMbs to {1}", GroupPolicySetting.Value, m_InstalledMbs);
                        }
                    }
                    // A floor at or above the ceiling leaves no range to interpolate, so the index
                    // is 0 whatever the usage; this check also keeps the division below from using
                    // a zero or negative span.
                    if (noLoadMbs >= fullLoadMbs)
                    {
                        loadIndex = 0;
                        Log.LoadBalancing.TraceInformation("LoadManagement MemoryLoadRule:GetLoadIndex - noLoadMbs of {0} is greater than or equal to fullLoadMbs of {1}. Setting index to {2}",
                            noLoadMbs, fullLoadMbs, loadIndex);
                    }
                    else if (usedMbs <= noLoadMbs)
                    {
                        loadIndex = 0;
                        Log.LoadBalancing.TraceInformation("LoadManagement MemoryLoadRule:GetLoadIndex - usedMbs of {0} is less than or equal to noLoadMbs of {1}. Setting index to {2}",
                            usedMbs, noLoadMbs, loadIndex);
                    }
                    else if (usedMbs >= fullLoadMbs)
                    {
                        loadIndex = 10000;
                        Log.LoadBalancing.TraceInformation("LoadManagement MemoryLoadRule:GetLoadIndex - usedMbs of {0} is greater than or equal to fullLoadMbs of {1}. Setting index to {2}",
                            usedMbs, fullLoadMbs, loadIndex);
                    }
                    else
                    {
                        // Example: 8192 MB installed and 4096 MB available, with 90% and a 768 MB
                        // floor, give used 4096 and a ceiling of 7372.8. Then 10000 × 3328 /
                        // 6604.8 ≈ 5038.8, which rounds to 5039. The result stays within 0 to
                        // 10000, so it fits a short.
                        loadIndex = (short)Math.Round(10000 * (usedMbs - noLoadMbs) / (fullLoadMbs - noLoadMbs));
                        Log.LoadBalancing.TraceInformation("LoadManagement MemoryLoadRule:GetLoadIndex  usedMbs={0}, noLoadMbs={1}, fullLoadMbs={2}. index calculated as {3}",
                            usedMbs, noLoadMbs, fullLoadMbs, loadIndex);
                    }
                    // Raised for exactly 10000, including when the interpolation rounds up to it.
                    if (10000 == loadIndex)
                    {
                        CdeEvents.BrokerAgentEvents.ServerFullyLoaded(LoadRuleName.MemoryUsage.ToString());
                    }
                }
                else
                {
                    // -1 marks a disabled rule.
                    loadIndex = -1;
                    if (m_TraceLoadBalancing)
                    {
                        Log.LoadBalancing.TraceInformation("LoadManagement MemoryLoadRule:GetLoadIndex - This load rule is disabled. Skipping index calculation.");
                    }
                }

                // Runs after the index is computed, so a changed percentage or enablement is used
                // from the next call on.
                loadRuleChangeTriggersReporting = RefreshRuleConfiguration();
                // Short-circuit: the floor setting is refreshed only while the main setting is
                // enabled after its own refresh.
                if ((GroupPolicySetting.IsEnabled) && (RefreshExtendedRuleConfiguration()))
                {
                    loadRuleChangeTriggersReporting = true;
                }

                if (loadRuleChangeTriggersReporting)
                {
                    CdeEvents.BrokerAgentEvents.LoadRuleChanged(LoadRuleName.MemoryUsage.ToString());
                }

                // Re-reads installed RAM on every call; if the provider is gone, this disables the
                // rule.
                RefreshInstalledRamMbs();
            }
    
            if (m_TraceLoadBalancing)
            {
                Log.LoadBalancing.TraceExit("LoadManagement MemoryLoadRule:GetLoadIndex");
            }
    
            return loadIndex;
        }

        /// <summary>
        /// Determines and sets each configuration value for this load evaluator which uses policy to specify the value.
        /// </summary>
        /// <returns>True if loadRule has a value change that requires reporting.</returns>
        private bool RefreshExtendedRuleConfiguration()
        {
            if (m_TraceLoadBalancing)
            {
                Log.LoadBalancing.TraceEntry("LoadManagement MemoryLoadRule:RefreshExtendedRuleConfiguration");
            }
            bool changeTriggersReporting = false;

            lock (Lock)
            {
                int oldValue = m_ExtendedGroupPolicySetting.Value;
                bool oldEnabled = m_ExtendedGroupPolicySetting.IsEnabled;

                m_ExtendedGroupPolicySetting.Refresh();
                // Only a setting that was enabled before the refresh can report. Turning it off or
                // changing its value reports, while going from disabled to enabled does not.
                if (oldEnabled)
                {
                    if ((!m_ExtendedGroupPolicySetting.IsEnabled) || (oldValue != m_ExtendedGroupPolicySetting.Value))
                    {
                        changeTriggersReporting = true;
                        if (m_TraceLoadBalancing)
                        {
                            Log.LoadBalancing.TraceInformation("LoadManagement MemoryLoadRule:RefreshExtendedRuleConfiguration - Reportable configuration change. OldEnable={0}, NewEnabled={1}, OldValue={2}, NewValue={3}",
                                                            oldEnabled, m_ExtendedGroupPolicySetting.IsEnabled, oldValue, m_ExtendedGroupPolicySetting.Value);
                        }
                    }
                }

            }

            if (m_TraceLoadBalancing)
            {
                Log.LoadBalancing.TraceEntryExit("LoadManagement MemoryLoadRule:RefreshExtendedRuleConfiguration");
            }
            return changeTriggersReporting;
        }

        /// <summary>
        /// Refreshes the installed RAM in MB. If it cannot be determined, the load rule is disabled.
        /// </summary>
        private void RefreshInstalledRamMbs()
        {
            // Without the provider the rule is switched off, and GetLoadIndex takes the -1 branch
            // while the setting stays disabled.
            if (null != InformationManager.g_MemoryUsage)
            {
                m_InstalledMbs = InformationManager.g_MemoryUsage.GetTotalMemoryInMb();
            }
            else
            {
                m_InstalledMbs = 0;                
                GroupPolicySetting.IsEnabled = false;
                Log.LoadBalancing.TraceError("LoadManagement MemoryLoadRule:RefreshInstalledRamMbs  Cannot get installed memory.");
            }
        }
    }
}
