/*
 * Builds counter creation entries, either with defaults (empty name and help, NumberOfItems32) or
 * from a given name, help text and type.
 */
namespace Obrotro.Fenvavel.BrokerAgent.Pal.PerfCounter
{
    public class CounterCreationDataFactory : ICounterCreationDataFactory
    {
        public ICounterCreationData NewInstance()
        {
            return new CounterCreationData();
        }

        public ICounterCreationData NewInstance(string counterName, string counterHelp, PerfCounterType counterType)
        {
            return new CounterCreationData(counterName, counterHelp, counterType);
        }
    }
}
