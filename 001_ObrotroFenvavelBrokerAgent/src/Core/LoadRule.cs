using System;
using System.ComponentModel;
using Obrotro.BrokerAgent.EventLog;
using Obrotro.Fenvavel.BrokerAgent.EventLogManagement;
using Obrotro.Fenvavel.Protocol.Constants;

namespace Obrotro.Fenvavel.BrokerAgent
{
    /// <summary>
    /// Base of the load rules. A rule samples one performance counter into a simple moving average
    /// and turns the average into a load index from 0 to 10000 (-1 when the rule is disabled). Its
    /// policy value (enable state and full-load value) is read from
    /// Software\Policies\Obrotro\LoadManagement under the rule's policy value name.
    /// </summary>
    public abstract class LoadRule : IDisposable
    {
        private const string LoadManagementRegistryLocation = "Software\\Policies\\Obrotro\\LoadManagement";

        private static IPerfMonFactory s_PerformanceFactory = new PerfMonFactory();

        private readonly bool m_TraceLoadBalancing;
        private bool m_Disposed;

        /// <summary>
        /// Creates the counters of every rule; BrokerAgent replaces it before the rules exist when
        /// a factory is passed in.
        /// </summary>
        public static IPerfMonFactory PerformanceFactory
        {
            get { return s_PerformanceFactory; }
            set { s_PerformanceFactory = value ?? new PerfMonFactory(); }
        }

        /// <param name="name">Rule name reported to the controller</param>
        /// <param name="eventLogManager">Event log for sampling problems</param>
        /// <param name="categoryName">Performance counter category</param>
        /// <param name="counterName">Performance counter name</param>
        /// <param name="instanceName">Counter instance, null for a single-instance counter</param>
        /// <param name="enabledByDefault">Whether the rule applies while its policy is not configured</param>
        /// <param name="defaultValue">Full-load value used while the policy is not configured</param>
        /// <param name="policyValueName">Registry value holding the policy</param>
        /// <param name="movingAverageInterval">Time between samples, ms</param>
        /// <param name="movingAverageDuration">Time the moving average spans, ms</param>
        /// <param name="traceLoadBalancing">Trace sampling and index calculation</param>
        protected LoadRule(LoadRuleName name, IAgentEventLogManager eventLogManager, string categoryName, string counterName, string instanceName,
                           bool enabledByDefault, int defaultValue, string policyValueName, int movingAverageInterval, int movingAverageDuration,
                           bool traceLoadBalancing)
        {
            Name = name;
            EventLogManager = eventLogManager;
            Lock = new object();
            FirstSample = true;
            m_TraceLoadBalancing = traceLoadBalancing;

            int slots = movingAverageInterval > 0 ? Math.Max(1, movingAverageDuration / movingAverageInterval) : 1;
            MovingAverage = new SimpleMovingAverage(slots, traceLoadBalancing);
            GroupPolicySetting = new GroupPolicySetting(eventLogManager, defaultValue, !enabledByDefault, LoadManagementRegistryLocation, policyValueName, traceLoadBalancing);

            try
            {
                PerformanceCounter = instanceName == null
                    ? PerformanceFactory.Create(categoryName, counterName)
                    : PerformanceFactory.Create(categoryName, counterName, instanceName);
            }
            catch (Exception ex)
            {
                // Without a counter the rule keeps its empty average; DoSample reports the gap.
                PerformanceCounter = null;
                Log.LoadBalancing.TraceError("LoadManagement LoadRule:LoadRule - {0}: cannot open counter {1}\\{2}\\{3}: {4}", name, categoryName, counterName, instanceName, ex);
            }
        }

        public LoadRuleName Name { get; private set; }

        protected IAgentEventLogManager EventLogManager { get; private set; }

        protected object Lock { get; private set; }

        protected bool FirstSample { get; set; }

        protected IPerfMon PerformanceCounter { get; private set; }

        protected SimpleMovingAverage MovingAverage { get; private set; }

        protected GroupPolicySetting GroupPolicySetting { get; private set; }

        /// <summary>
        /// Adds the counter's next value to the moving average while the rule is enabled. A counter
        /// that fails is reported and the sample skipped.
        /// </summary>
        public virtual void DoSample()
        {
            lock (Lock)
            {
                if (!GroupPolicySetting.IsEnabled)
                {
                    return;
                }
                if (PerformanceCounter == null)
                {
                    Log.LoadBalancing.TraceError("LoadManagement LoadRule:DoSample - {0}: skipping sample, performance counter is null", Name);
                    return;
                }
                try
                {
                    float value = PerformanceFactory.NextValue(PerformanceCounter);
                    if (m_TraceLoadBalancing)
                    {
                        Log.LoadBalancing.TraceInformation("LoadManagement LoadRule:DoSample - {0}: value {1}", Name, value);
                    }
                    FirstSample = false;
                    MovingAverage.AddSample(value);
                }
                catch (Exception ex) when (ex is Win32Exception || ex is InvalidOperationException || ex is UnauthorizedAccessException)
                {
                    if (EventLogManager != null)
                    {
                        EventLogManager.DetectedWarning(EventLogGroup.LoadManagement, EventIds.UnableToQueryPerformanceCounter, PerformanceCounter.CategoryName, PerformanceCounter.CounterName, PerformanceCounter.InstanceName, ex.GetType(), ex.Message);
                    }
                    Log.LoadBalancing.TraceError("LoadManagement LoadRule:DoSample - {0}: skipping sample, NextValue threw {1}. Message='{2}'", Name, ex.GetType(), ex.Message);
                }
            }
        }

        /// <summary>
        /// The rule's index from the moving average; loadRuleChangeTriggersReporting tells whether
        /// the policy changed since the last call.
        /// </summary>
        public abstract short GetLoadIndex(out bool loadRuleChangeTriggersReporting);

        /// <summary>
        /// Reads the policy again. True when the enable state or the value changed. A rule that
        /// becomes enabled starts a fresh average, since no samples were taken while it was off.
        /// </summary>
        protected bool RefreshRuleConfiguration()
        {
            lock (Lock)
            {
                bool oldEnabled = GroupPolicySetting.IsEnabled;
                int oldValue = GroupPolicySetting.Value;
                GroupPolicySetting.Refresh();
                bool changed = oldEnabled != GroupPolicySetting.IsEnabled || oldValue != GroupPolicySetting.Value;
                if (!oldEnabled && GroupPolicySetting.IsEnabled)
                {
                    MovingAverage.Reset();
                    FirstSample = true;
                }
                if (changed && m_TraceLoadBalancing)
                {
                    Log.LoadBalancing.TraceInformation("LoadManagement LoadRule:RefreshRuleConfiguration - {0}: OldEnable={1}, NewEnabled={2}, OldValue={3}, NewValue={4}", Name, oldEnabled, GroupPolicySetting.IsEnabled, oldValue, GroupPolicySetting.Value);
                }
                return changed;
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (m_Disposed)
            {
                return;
            }
            if (disposing && PerformanceCounter != null)
            {
                PerformanceCounter.Dispose();
                PerformanceCounter = null;
            }
            m_Disposed = true;
        }
    }
}
