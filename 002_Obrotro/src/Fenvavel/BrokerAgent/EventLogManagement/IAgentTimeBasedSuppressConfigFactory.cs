namespace Obrotro.Fenvavel.BrokerAgent.EventLogManagement
{
    public interface IAgentTimeBasedSuppressConfigFactory
    {
        /// <summary>
        /// The returned config has setters, so its values can still change after creation.
        /// </summary>
        IAgentTimeBasedSuppressConfig CreateTimeBasedSuppressConfig(int thresholdCount, System.TimeSpan thresholdWindow, System.TimeSpan quietDuration);
    }
}
