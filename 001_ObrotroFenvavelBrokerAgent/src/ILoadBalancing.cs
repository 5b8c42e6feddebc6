/*
 * Load balancing data for the controller, plus Pvd status. The interface is disposable.
 */
using System;
using System.Collections.Generic;
using Obrotro.Fenvavel.BrokerAgent.Accessors;
using Obrotro.Fenvavel.Protocol.Cbp;
using Obrotro.Fenvavel.Protocol.Constants;

namespace Obrotro.Fenvavel.BrokerAgent
{
    public interface ILoadBalancing : IDisposable
    {
        /// <summary>
        /// The out values give the load rule indexes, session limits, maintenance mode, and
        /// initialized and sendNow flags. SentLoadBalancingPayload takes the same four payload
        /// values back, so the values that were sent can be recorded.
        /// </summary>
        void QueryLoadBalancingPayload(out IList<LoadRuleIndex> payload,
            out int maxNumberOfSessions,
            out int concurrentLogonsTolerance,
            out RdsMaintenanceMode rdsMaintenanceMode,
            out bool initialized,
            out bool sendNow);

        void SentLoadBalancingPayload(IList<LoadRuleIndex> payload,
            int maxNumberOfSessions,
            int concurrentLogonsTolerance,
            RdsMaintenanceMode rdsMaintenanceMode);

        void UpdateThreshold(int threshold);

        void QueryPvdPayload(out PvdStatus pvdStatus,
            out int pvdPercentDone,
            out string currentPvdErrorText,
            out int pvdEstimatedTimeToCompletion);
    }
}
