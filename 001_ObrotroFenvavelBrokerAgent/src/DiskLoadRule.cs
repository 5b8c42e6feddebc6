/*
 * Computes a disk load index for load balancing from the moving average of the total physical disk
 * queue length, scaled against a group policy value. The base rule is built around that counter
 * and policy; GetLoadIndex reads the average and the policy under the shared Lock and maps them to
 * 0 to 10000, or to -1 when the policy is disabled. It then refreshes the rule configuration and
 * raises a LoadRuleChanged event when that refresh asks for reporting.
 */
namespace Obrotro.Fenvavel.BrokerAgent
{
    using System;

    using Obrotro.Fenvavel.BrokerAgent.EventLogManagement;
    using Obrotro.Fenvavel.Protocol.Constants;
    using Obrotro.Fenvavel.BrokerAgent.Cde.Events;

    /// <summary>
    ///     Implements the disk based load rule.
    /// </summary>
    internal class DiskLoadRule : LoadRule
    {
        private readonly bool m_TraceLoadBalancing;

        public DiskLoadRule(IAgentEventLogManager eventLogManager, int movingAverageInterval, int movingAverageDuration,
                            bool traceLoadBalancing)
            : base(
                LoadRuleName.Disk,
                eventLogManager,
                "PhysicalDisk",
                "Avg. Disk Queue Length",
                "_Total",
                true,
                8,
                "DiskUsage",
                movingAverageInterval,
                movingAverageDuration,
                traceLoadBalancing)
        {
            m_TraceLoadBalancing = traceLoadBalancing;
        }

        public override short GetLoadIndex(out bool loadRuleChangeTriggersReporting)
        {
            if (m_TraceLoadBalancing)
            {
                Log.LoadBalancing.TraceEntry("LoadManagement DiskLoadRule:GetLoadIndex");
            }

            short index = 0;

            lock (Lock)
            {
                if (GroupPolicySetting.IsEnabled)
                {
                    float diskQueueLength = MovingAverage.Average;
                
                    // Up to a third of the policy value the index stays 0. Above it the curve is 1
                    // - 2^(1 - 3q/V) scaled to 10000, since 0.6931472 is ln 2. With V = 8, q =
                    // 16/3 gives 5000 and q = 8 gives 7500, which is the trace's 75 percent label;
                    // larger queues approach 10000 and the Min keeps rounding from passing it.
                    if (diskQueueLength > (GroupPolicySetting.Value/3.0f))
                    {
                        index = (short) Math.Min(Math.Round((1 - Math.Exp(
                                                                  (0.6931472f*((-3*diskQueueLength/GroupPolicySetting.Value) + 1)))
                                                                    )*10000), 10000);
                    }

                    if (m_TraceLoadBalancing)
                    {
                        Log.LoadBalancing.TraceInformation(
                            "LoadManagement DiskLoadRule:GetLoadIndex  queueLength={0}, 75PercentValue={1}, index={2}",
                            diskQueueLength, GroupPolicySetting.Value, index);
                    }
                }
                else
                {
                    // -1 separates a disabled rule from an idle disk, which gets 0.
                    index = -1;
                    if (m_TraceLoadBalancing)
                    {
                        Log.LoadBalancing.TraceInformation(
                            "LoadManagement DiskLoadRule:GetLoadIndex - This load rule is disabled. Skipping index calclation.");
                    }
                }
                loadRuleChangeTriggersReporting = RefreshRuleConfiguration();
                if (loadRuleChangeTriggersReporting)
                {
                    CdeEvents.BrokerAgentEvents.LoadRuleChanged(LoadRuleName.Disk.ToString());
                }
            }

            if (m_TraceLoadBalancing)
            {
                Log.LoadBalancing.TraceExit("LoadManagement DiskLoadRule:GetLoadIndex");
            }

            return index;
        }
    }
}
