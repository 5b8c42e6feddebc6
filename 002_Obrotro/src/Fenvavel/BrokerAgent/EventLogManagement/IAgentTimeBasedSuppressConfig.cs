namespace Obrotro.Fenvavel.BrokerAgent.EventLogManagement
{
    public interface IAgentTimeBasedSuppressConfig
    {
        /// <summary>
        /// CreateTimeBasedSuppressConfig's thresholdCount, thresholdWindow and quietDuration match
        /// these by name.
        /// </summary>
        int SuppressThresholdCount { get; set; }
        System.TimeSpan ThresholdWindowDuration { get; set; }
        System.TimeSpan RemoveSuppressQuietDuration { get; set; }
    }
}
