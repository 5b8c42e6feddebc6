/*
 * Translates the agent's own session-state and connection-mode enums into their CBP protocol
 * counterparts, one value at a time. A value with no counterpart is logged as an error and
 * replaced by a fixed default rather than throwing.
 */
using Obrotro.Fenvavel.Protocol.Cbp;
using Obrotro.Fenvavel.Protocol.Constants;

namespace Obrotro.Fenvavel.BrokerAgent
{
    internal static class Agent2Cbp
    {
        /// <summary>
        /// Undefined and any value outside the enum both become Active after an error trace, so an
        /// unmapped state is reported as Active, not Disconnected.
        /// </summary>
        internal static ConnectionState AgentConnectionStateToCbpConnectionState(IcaSessionState state)
        {
            switch (state)
            {
                case IcaSessionState.Disconnected:
                    return ConnectionState.Disconnected;
                case IcaSessionState.Connected:
                    return ConnectionState.Connected;
                case IcaSessionState.Active:
                    return ConnectionState.Active;
                case IcaSessionState.Undefined:
                default:
                    Log.BrokerAgent.TraceError("Agent2Cbp.AgentConnectionStateToCbpConnectionState: Unknown enum value: {0}, Default to {1}", state, ConnectionState.Active);
                    return ConnectionState.Active;
            }
        }

        /// <summary>
        /// Undefined maps straight across with no trace. Only values outside the listed members log
        /// an error and fall back to Undefined.
        /// </summary>
        internal static ConnectionMode AgentConnectionModeToConnectionMode(AgentConnectionMode mode)
        {
            switch (mode)
            {
                case AgentConnectionMode.Undefined: return ConnectionMode.Undefined;
                case AgentConnectionMode.Brokered: return ConnectionMode.Brokered;
                case AgentConnectionMode.Unbrokered: return ConnectionMode.Unbrokered;
                case AgentConnectionMode.ThirdPartyBroker: return ConnectionMode.ThirdPartyBroker;
                case AgentConnectionMode.ThirdPartyBrokerWithLicensing: return ConnectionMode.ThirdPartyBrokerWithLicensing;
                case AgentConnectionMode.LeasedConnection: return ConnectionMode.LeasedConnection;
                case AgentConnectionMode.VdaHighAvailabilityMode: return ConnectionMode.VdaHighAvailabilityMode;
                default:
                    Log.BrokerAgent.TraceError("Agent2Cbp.AgentConnectionModeToConnectionMode: Unknown enum value: {0}, Default to {1}", mode, ConnectionMode.Undefined);
                    return ConnectionMode.Undefined;
            }
        }
    }
}
