using Obrotro.StackControlCallback;

namespace Obrotro.Fenvavel.BrokerAgent
{
    public static class Agent2Stack
    {
        /// <summary>
        /// Maps a connection mode to the stack enum; Undefined and any unknown value both land on
        /// the stack's undefined mode, with no log.
        /// </summary>
        internal static CONNECTION_MODE AgentConnectionModeToStackConnectionMode(AgentConnectionMode mode)
        {
            switch (mode)
            {
                case AgentConnectionMode.Brokered: return CONNECTION_MODE.TELESERVER_MODE_BROKERED;
                case AgentConnectionMode.Unbrokered: return CONNECTION_MODE.TELESERVER_MODE_UNBROKERED;
                case AgentConnectionMode.ThirdPartyBroker: return CONNECTION_MODE.TELESERVER_MODE_THIRD_PARTY_BROKERED;
                case AgentConnectionMode.ThirdPartyBrokerWithLicensing: return CONNECTION_MODE.TELESERVER_MODE_WITH_LICENSING;
                case AgentConnectionMode.LeasedConnection: return CONNECTION_MODE.TELESERVER_MODE_LEASED_CONNECTION_BROKERED;
                case AgentConnectionMode.VdaHighAvailabilityMode: return CONNECTION_MODE.TELESERVER_MODE_HIGH_AVAILABILITY_BROKERED;
                default: return CONNECTION_MODE.TELESERVER_MODE_UNDEFINED;
            }
        }

        /// <summary>
        /// Levels 1 to 5 map in order from low to 256-bit; zero, negative or larger values fall
        /// back to the lowest level.
        /// </summary>
        internal static ENCRYPTION_LEVEL AgentEncryptionLevelToStackEncryptionLevel(int level)
        {
            switch (level)
            {
                case 1: return ENCRYPTION_LEVEL.ENCRYPTION_LEVEL_LOW;
                case 2: return ENCRYPTION_LEVEL.ENCRYPTION_LEVEL_CLIENT_COMPATIBLE;
                case 3: return ENCRYPTION_LEVEL.ENCRYPTION_LEVEL_HIGH;
                case 4: return ENCRYPTION_LEVEL.ENCRYPTION_LEVEL_128BIT;
                case 5: return ENCRYPTION_LEVEL.ENCRYPTION_LEVEL_256BIT;
                default: return ENCRYPTION_LEVEL.ENCRYPTION_LEVEL_LOW;
            }
        }
    }
}
