namespace Obrotro.Fenvavel.BrokerAgent.EventLogManagement
{
    public interface IAgentNTEventLog
    {
        /// <summary>
        /// Ids are typed as System.Enum, so a member of any enum can be passed.
        /// </summary>
        void LogError(System.Enum id, params object[] args);
        void LogWarning(System.Enum id, params object[] args);
        void LogInfo(System.Enum id, params object[] args);
        void RegisterEventSource(string eventLogSource);
    }
}
