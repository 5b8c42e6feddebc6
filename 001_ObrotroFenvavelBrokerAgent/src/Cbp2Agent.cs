/*
 * Maps a connection-mode string to AgentConnectionMode: null or empty gives Brokered, a member
 * name in any letter case gives that member, and anything it cannot parse is logged and gives
 * Undefined.
 */
using Obrotro.Fenvavel.Protocol.Cbp;
using System;

namespace Obrotro.Fenvavel.BrokerAgent
{
    internal static class Cbp2Agent
    {
        internal static AgentConnectionMode ConnectionModeToAgentConnectionMode(string connectionMode)
        {
            if (string.IsNullOrEmpty(connectionMode))
            {
                return AgentConnectionMode.Brokered;
            }
            try
            {
                // Enum.Parse also accepts numeric text such as "7", even if no member has that
                // value.
                return (AgentConnectionMode)Enum.Parse(typeof(AgentConnectionMode), connectionMode, true);
            }
            catch (Exception e)
            {
                Log.BrokerAgent.TraceError("Cbp2Agent.ConnectionModeToAgentConnectionMode: Cannot convert {0}, Exception: {1}", connectionMode, e);
            }
            return AgentConnectionMode.Undefined;
        }
    }
}
