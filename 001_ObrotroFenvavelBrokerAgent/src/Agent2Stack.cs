/*
 * Maps agent connection modes and numeric encryption levels onto the stack-control enums, with no
 * logging. Every value outside the known members becomes the stack's undefined mode or its basic
 * encryption level.
 */
using Obrotro.StackControlCallback;

namespace Obrotro.Fenvavel.BrokerAgent
{
    public static class Agent2Stack
    {
        /// <summary>
        /// Undefined and any unknown value both reach the default branch and yield UNDEFINED.
        /// Unlike the CBP mapping in Agent2Cbp, no error is traced.
        /// </summary>
        internal static CONNECTION_MODE AgentConnectionModeToStackConnectionMode(AgentConnectionMode mode)
        {
            switch (mode)
            {
                case AgentConnectionMode.Brokered: return CONNECTION_MODE.BROKERED;
                case AgentConnectionMode.Unbrokered: return CONNECTION_MODE.UNBROKERED;
                case AgentConnectionMode.ThirdPartyBroker: return CONNECTION_MODE.THIRD_PARTY_BROKER;
                case AgentConnectionMode.ThirdPartyBrokerWithLicensing: return CONNECTION_MODE.THIRD_PARTY_BROKER_WITH_LICENSING;
                case AgentConnectionMode.LeasedConnection: return CONNECTION_MODE.LEASED_CONNECTION;
                case AgentConnectionMode.VdaHighAvailabilityMode: return CONNECTION_MODE.VDA_HIGH_AVAILABILITY_MODE;
                default: return CONNECTION_MODE.UNDEFINED;
            }
        }

        /// <summary>
        /// Levels 1 to 5 map in order onto the stack levels 1 to 5 (basic to RC5 128-bit); zero,
        /// negative or larger values fall back to the lowest level.
        /// </summary>
        internal static ENCRYPTION_LEVEL AgentEncryptionLevelToStackEncryptionLevel(int level)
        {
            switch (level)
            {
                case 1: return ENCRYPTION_LEVEL.ENCRYPTION_LEVEL_BASIC;
                case 2: return ENCRYPTION_LEVEL.ENCRYPTION_LEVEL_RC5LOGIN;
                case 3: return ENCRYPTION_LEVEL.ENCRYPTION_LEVEL_RC540;
                case 4: return ENCRYPTION_LEVEL.ENCRYPTION_LEVEL_RC556;
                case 5: return ENCRYPTION_LEVEL.ENCRYPTION_LEVEL_RC5128;
                default: return ENCRYPTION_LEVEL.ENCRYPTION_LEVEL_BASIC;
            }
        }
    }
}
