namespace Obrotro.Fenvavel.BrokerAgent.Cde.Events
{
    public static class CdeEvents
    {
        /// <summary>
        /// Default BrokerAgentEvents singleton.
        /// </summary>
        public static IBrokerAgentCdeEvents BrokerAgentEvents;
    }
}
